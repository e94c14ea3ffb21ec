/*
 * Trigger volume that deletes any object tagged Projectile on contact. When a controller is set,
 * it also logs the bullet's wrapper id and name from its marker and asks the controller to drop
 * the object from the scene. Without a controller it only destroys the object.
 */
using UnityEngine;

public class Destroyer : MonoBehaviour {

    private MainCntrl mainCntrl = null;

    public MainCntrl GetMainCntrl() {
        return mainCntrl;
    }

    public void SetMainCntrl(MainCntrl mc) {
        mainCntrl = mc;
    }

    // Use this for initialization
    void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

    void OnTriggerEnter(Collider other) {
        if (other != null) {
            if (mainCntrl != null) {
                if (other.gameObject.tag == "Projectile") {
                    // The marker is read before Destroy so its wrapper and name are still
                    // available for the log.
                    GameObjectMarkerUnity gomu = other.gameObject.GetComponent<GameObjectMarkerUnity>();

                    Destroy(other.gameObject);

                    if (gomu != null && gomu.gowu != null) {
                        Utils.wr("Removing object from scene: " + gomu.gowu.GetId() + ", " + gomu.objName);
                    }

                    // Unity destroys the object only at the end of the frame, so the reference is
                    // still valid when handed to the controller here.
                    mainCntrl.RemoveDestroyedObjectFromScene(other.gameObject);
                }
            } else {
                if (other.gameObject.tag == "Projectile") {
                    Destroy(other.gameObject);
                }
            }
        }
    }
}
