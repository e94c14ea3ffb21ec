/*
 * Fires bullets for the player character when K or Fire1 is released during a live, unpaused,
 * in-game state. A SprenIncrement is started on a shot when not already started and stopped on
 * release. In network mode the shot is delayed through Invoke; otherwise FireBullet(-1) runs at
 * once. FireBullet(int) spawns and launches the bullet, attaches a marker, and queues a message so
 * the controller registers it either locally or for the network.
 */
using UnityEngine;

public class Gun : MonoBehaviour {

    public GameObject bulletPrefab = null;
    public int bulletSpeed = 350;
    public GameObject bulletLauncher = null;
    public Transform bulletLauncherTransform = null;
    public bool isPlayerChar =  false;
    private SprenIncrement sprenShoot = null;
    private int prevIndex = 0;
    private MainCntrl mainCntrl = null;
    public int bulletsFired = 0;
    public AudioSource gunShot = null;
    public bool useNetworkMode = true;
    public int playerId = -1;

    public MainCntrl GetMainCntrl() {
        return mainCntrl;
    }

    public void SetMainCntrl(MainCntrl mc) {
        mainCntrl = mc;
    }

    // Use this for initialization
    void Start () {
        sprenShoot = new SprenIncrement();
        sprenShoot.incEverySec = 0.3f;

        bulletsFired = 0;
    }

    // Update is called once per frame
    void Update () {
		if (isPlayerChar) {
            if (mainCntrl != null) {
                if (mainCntrl.isDead == false && mainCntrl.pauseGameAction == false && mainCntrl.running == true
                && mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME) {
                    if (Input.GetKeyUp(KeyCode.K) || Input.GetButtonUp("Fire1")) {
                        // This start check runs before the stop check below, so a single release
                        // starts the timer, fires, and stops the timer again in the same frame.
                        if (sprenShoot.started == false) {
                            sprenShoot.StartTime(0f);
                            prevIndex = sprenShoot.index;
                            FireBullet();
                        }
                    }

                    if (Input.GetKeyUp(KeyCode.K) || Input.GetButtonUp("Fire1")) {
                        if (sprenShoot.started == true) {
                            sprenShoot.Stop();
                        }
                    }
                }
            }
        }
	}

    public void FireBullet() {
        if (useNetworkMode == true) {
            //Delay this a bit to allow a string of actions to be sent together (more efficient that way)
            Utils.wr("Calling fire bullet in: " + 0.06f + " ms.");
            // Invoke takes its delay in seconds and looks up the method by name, so renaming
            // FireBulletCaller breaks the delayed shot without a compile error.
            Invoke("FireBulletCaller", 0.06f);
        } else {
            FireBullet(-1);
        }
    }

    private void FireBulletCaller() {
        FireBullet(-1);
    }

    public void FireBullet(int id) {
        if (mainCntrl != null) {
            // The state is checked again because a delayed call can run after the game was paused
            // or the player died.
            if (mainCntrl.isDead == false && mainCntrl.pauseGameAction == false && mainCntrl.running == true
            && mainCntrl.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME) {
                if (bulletPrefab != null && bulletLauncherTransform != null) {
                    bulletsFired += 1;
                    // Keeps the controller's count in step with this gun's count.
                    mainCntrl.bulletsFired = bulletsFired;
                    GameObject bullet = (GameObject)Instantiate(bulletPrefab);
                    // Spawns 5 units ahead along the parent's forward axis, so the gun object must
                    // have a parent.
                    bullet.transform.position = bulletLauncherTransform.position + (this.gameObject.transform.parent.forward * 5f);
                    // Example: with bulletSpeed 350 the velocity is 350 along forward plus one
                    // unit each along right and up.
                    bullet.GetComponent<Rigidbody>().velocity = (this.gameObject.transform.parent.forward * bulletSpeed) + this.gameObject.transform.parent.right + this.gameObject.transform.parent.up;
                    GameObjectMarkerUnity gomu = bullet.AddComponent<GameObjectMarkerUnity>();

                    MethodMessageWrapper mmw = null;
                    if (useNetworkMode == true) {
                        Utils.wr("Sending message: AddBulletToSceneNetwork");
                        // Network mode sends the controller's playerId as owner, while local mode
                        // below sends this gun's own playerId field.
                        mmw = new MethodMessageWrapper("AddBulletToSceneNetwork", new object[] { bulletPrefab, bullet, true, mainCntrl.playerId, gomu, id });
                    } else {
                        Utils.wr("Sending message: AddBulletToScene");
                        mmw = new MethodMessageWrapper("AddBulletToScene", new object[] { bulletPrefab, bullet, false, playerId, gomu, id });
                    }

                    // The bullet already exists in the scene, but registering it is left to the
                    // controller's message queue.
                    mainCntrl.AddMessage(mmw);
                }
            }
        }
    }

}
