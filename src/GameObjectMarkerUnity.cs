/*
 * Tag component linking a scene object to its wrapper and name.
 */
using UnityEngine;

public class GameObjectMarkerUnity : MonoBehaviour {

    public GameObjectWrapperUnity gowu = null;
    public string objName = "";

}
