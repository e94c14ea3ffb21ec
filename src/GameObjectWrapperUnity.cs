/*
 * Adds Unity-side references to the base wrapper: the source object, a spawned instance, its
 * rigidbody and a gun, each a plain field with getter and setter.
 */
using UnityEngine;

public class GameObjectWrapperUnity : com.elbedex.Eds3.unity.GameObjectWrapperDefault
{

    private GameObject go;
    private GameObject instance;
    private Rigidbody rigidbody;
    private Gun gun;

    public GameObjectWrapperUnity(GameObject inGo, bool isNet) : base(isNet) {
        // isNet goes both to the base constructor and through the setter, whereas the
        // three-argument constructor relies on the base alone.
        this.SetIsNetworkObject(isNet);
        this.go = inGo;
    }

    public GameObjectWrapperUnity(GameObject inGo, bool isNet, int pId) : base(isNet, pId) {
        this.go = inGo;
    }

    /// <summary>
    /// Used for hit and death records, which set only ids, mode and type.
    /// </summary>
    public GameObjectWrapperUnity() : base() {
        // Parameterless constructor
    }

    public GameObjectWrapperUnity(com.elbedex.Eds3.unity.GameObjectWrapper gow) : base(gow) {
        // Copy constructor
    }

    public Gun GetGun() {
        return gun;
    }

    public void SetGun(Gun g) {
        gun = g;
    }

    /// <summary>
    /// Empty override, so no attributes are filled in from the Unity objects.
    /// </summary>
    public override void PopulateAttrs() {
    }

    public GameObject GetGO() {
        return go;
    }

    public void SetGO(GameObject inGo) {
        this.go = inGo;
    }

    public GameObject GetInstance() {
        return instance;
    }

    public void SetInstance(GameObject inInst) {
        this.instance = inInst;
    }

    public Rigidbody GetRigidbody() {
        return rigidbody;
    }

    public void SetRigidbody(Rigidbody rBody) {
        this.rigidbody = rBody;
    }
}
