/*
 * Drives one client's game: ChangeState switches the visible menu and starts or stops the network
 * client, and the Add methods place the arena, the player and bullets in the scene and register
 * them with the object manager. Update runs once a frame: it first runs the method messages that
 * scripts and the network thread queued through AddMessage, then, in game, handles death and hits,
 * copies positions into the network wrappers and mirrors the other players' objects. The object
 * manager's maps and bulletHits are changed under a lock on the manager, and the message list
 * under a lock on itself, because other threads reach them too.
 */
using System.Collections.Generic;
using com.elbedex.Eds3;
using com.elbedex.Eds3.unity;
using UnityEngine;

/// <summary>
/// The game's controller: shows the menu of each game state, adds the arena, the player and the
/// bullets, runs the messages that the scripts and the network thread queue, and shows the other
/// players' objects.
/// </summary>
public class MainCntrl : MonoBehaviour {

    public enum GameState {
        STATE_READY_TO_LAUNCH_MENU,
        STATE_MENU_NEW_GAME,
        STATE_DUN_GEN_SEED,
        STATE_READY_FOR_GAME,
        STATE_IN_GAME,
        STATE_GAME_OVER,
        STATE_SERVER_CONNECTION_PROBLEM
    }

    // Type ids of the wrapped objects; hit records are 4 and death records 5.
    public const int TYPE_PLAYER_CHAR = 1;
    public const int TYPE_BULLET = 2;
    public const int FULL_HEALTH = 100;
    public static float DEFAULT_FLOOR = 0f;

    public string eds3Host = Constants.DEFAULT_EDS3_HOST;
    public int eds3Port = Constants.DEFAULT_EDS3_PORT;

    public MenuNewGame menuNewGame = null;
    public MenuConnecting menuConnecting = null;
    public MenuHUD menuHUD = null;
    public MenuGameOver menuGameOver = null;
    public MenuNetworkError menuNetworkError = null;
    public CameraShake cameraShake = null;
    public GameObject arenaPrefab = null;
    public GameObject playerCharPrefab = null;
    public GameObject bulletPrefab = null;

    public GameState gameStateCurrent = GameState.STATE_READY_TO_LAUNCH_MENU;
    public bool running = false;
    public bool pauseGameAction = false;
    public bool isDead = false;
    public bool isHit = false;
    public int health = FULL_HEALTH;
    public long timeOfDeath = 0;
    public int playerId = -1;
    public int clientId = -1;
    public int serverVersion = -1;
    public int clientVersion = -1;
    public int dunGenSeed = 0;
    public int bulletsFired = 0;
    public GameObjectWrapperUnity playerCharGowu = null;
    public GameObject arena = null;
    public HandleGameObjectManagerUnity handleGom = null;

    private HandleEds3ClientCommUnity handleComm = null;
    private HandleGameObjectWrapperSerializationUnity handleSerialization = null;
    private HandleDebugOutUnity handleDebugOut = null;
    private Eds3Client eds3Client = null;
    private List<MethodMessageWrapper> messages = new List<MethodMessageWrapper>();
    private List<Hit> bulletHits = new List<Hit>();
    // The other players' shown objects by their wrapper id, and the ids destroyed here.
    private Dictionary<int, GameObject> others = new Dictionary<int, GameObject>();
    private HashSet<int> othersDestroyed = new HashSet<int>();

    /// <summary>
    /// Reads handleGom on every use, so it works only after Start has created it; every lock(gom)
    /// here locks the manager object this returns.
    /// </summary>
    private GameObjectManager gom {
        get { return handleGom.GetGameObjectManager(); }
    }

    /// <summary>
    /// The menus get their controller before any menu is shown, and the handlers are made before
    /// ChangeState, because ChangeState(STATE_MENU_NEW_GAME) runs ClearScene, which uses gom.
    /// </summary>
    void Start() {
        menuNewGame.SetMainCntrl(this);
        menuConnecting.SetMainCntrl(this);
        menuHUD.SetMainCntrl(this);
        menuGameOver.SetMainCntrl(this);
        menuNetworkError.SetMainCntrl(this);

        handleGom = new HandleGameObjectManagerUnity(this);
        handleComm = new HandleEds3ClientCommUnity(this);
        handleSerialization = new HandleGameObjectWrapperSerializationUnity();
        handleSerialization.SetMainCntrl(this);
        handleDebugOut = new HandleDebugOutUnity();

        running = true;
        ChangeState(GameState.STATE_MENU_NEW_GAME);
    }

    void Update() {
        List<MethodMessageWrapper> batch;
        // The queue is copied and emptied under the lock, and the copy runs outside it, so other
        // threads can keep adding while messages run; anything added meanwhile runs next frame,
        // and messages already copied still run even if StopClient empties the queue.
        lock (messages) {
            batch = new List<MethodMessageWrapper>(messages);
            messages.Clear();
        }
        foreach (MethodMessageWrapper mmw in batch) {
            object[] args = mmw.args ?? new object[0];
            // The overload is found from the arguments' runtime types, so every argument must be
            // non-null; a boxed int picks ChangeState(int), a boxed GameState picks
            // ChangeState(GameState).
            GetType().GetMethod(mmw.name, System.Array.ConvertAll(args, a => a.GetType())).Invoke(this, args);
        }

        if (gameStateCurrent == GameState.STATE_IN_GAME) {
            // Returns before the positions are copied, so a dead player's objects are not updated
            // on the frame the game ends.
            if (isDead) {
                EndGame();
                ChangeState(GameState.STATE_GAME_OVER);
                return;
            }
            if (isHit) {
                isHit = false;
                cameraShake.Shake();
            }
            // Copies each network object's current transform position into its wrapper, so what
            // gets serialized for the server is this frame's position.
            foreach (GameObjectWrapper gow in gom.GetNetworkGameObjects().Values) {
                GameObjectWrapperUnity gowu = (GameObjectWrapperUnity)gow;
                Vector3 p = gowu.GetGO().transform.position;
                gowu.SetX(p.x);
                gowu.SetY(p.y);
                gowu.SetZ(p.z);
            }
            ShowOthers();
        }
    }

    /// <summary>
    /// The network thread calls it too.
    /// </summary>
    public void AddMessage(MethodMessageWrapper mmw) {
        lock (messages) {
            messages.Add(mmw);
        }
    }

    /// <summary>
    /// Lets a message carry the state as an int: 4 casts to STATE_IN_GAME and 1 to
    /// STATE_MENU_NEW_GAME, by the enum's order.
    /// </summary>
    public void ChangeState(int state) {
        ChangeState((GameState)state);
    }

    /// <summary>
    /// Shows the one menu of the state. The main menu, game over and a connection problem stop the
    /// client; the main menu also clears the scene for the next game.
    /// </summary>
    public void ChangeState(GameState state) {
        Utils.wr("ChangeState: " + gameStateCurrent + " -> " + state);
        // The client is stopped before ClearScene so it is gone before the objects it sends are
        // destroyed.
        if (state == GameState.STATE_MENU_NEW_GAME || state == GameState.STATE_GAME_OVER || state == GameState.STATE_SERVER_CONNECTION_PROBLEM) {
            StopClient();
        }
        if (state == GameState.STATE_MENU_NEW_GAME) {
            ClearScene();
        }
        gameStateCurrent = state;
        // Exactly one menu is active for each state except STATE_IN_GAME, which shows only the
        // HUD.
        menuNewGame.gameObject.SetActive(state == GameState.STATE_MENU_NEW_GAME || state == GameState.STATE_READY_TO_LAUNCH_MENU);
        menuConnecting.gameObject.SetActive(state == GameState.STATE_DUN_GEN_SEED || state == GameState.STATE_READY_FOR_GAME);
        menuHUD.gameObject.SetActive(state == GameState.STATE_IN_GAME);
        menuGameOver.gameObject.SetActive(state == GameState.STATE_GAME_OVER);
        menuNetworkError.gameObject.SetActive(state == GameState.STATE_SERVER_CONNECTION_PROBLEM);

        if (state == GameState.STATE_DUN_GEN_SEED) {
            if (Utils.NETWORKING_ON) {
                // With networking, the state moves on only by later calls to ChangeState, for
                // example from queued messages.
                eds3Client = new Eds3Client(eds3Host, eds3Port, handleComm, handleGom, handleSerialization, handleDebugOut);
                eds3Client.Start(Eds3Client.Eds3ClientMode.SECURE_OBJECT);
            } else {
                dunGenSeed = new System.Random().Next();
                AddArenaToScene();
                AddPlayerCharToScene();
                // Offline, the nested call moves the state straight from STATE_DUN_GEN_SEED to
                // STATE_IN_GAME, so the connecting menu is shown only within this call.
                ChangeState(GameState.STATE_IN_GAME);
            }
        }
    }

    public void ChangeStateMainMenu() {
        // ChangeState also calls StopClient, which then finds no client and does nothing; EndGame
        // is needed here for Report.
        EndGame();
        ChangeState(GameState.STATE_MENU_NEW_GAME);
    }

    private void EndGame() {
        StopClient();
        handleGom.Report();
    }

    private void StopClient() {
        // Does nothing unless a client is running; queued messages are dropped only when one is
        // stopped, so messages from it do not run in the next state.
        if (eds3Client != null) {
            eds3Client.SafeStop();
            eds3Client = null;
            lock (messages) {
                messages.Clear();
            }
        }
    }

    private void ClearScene() {
        lock (gom) {
            // Every registered wrapper's GameObject is destroyed, both this client's and the
            // received bullets that ShowOthers registered.
            foreach (GameObjectWrapper gow in gom.GetGameObjects().Values) {
                Destroy(((GameObjectWrapperUnity)gow).GetGO());
            }
            gom.GetGameObjects().Clear();
            gom.GetNetworkGameObjects().Clear();
            gom.GetNameToGameObjectId().Clear();
            // The in-network map is replaced, not cleared, as the network thread also replaces it.
            gom.SetInNetworkGameObjects(new Dictionary<int, GameObjectWrapper>());
            // Cleared under the gom lock, as AppendBulletHit adds to it under the same lock.
            bulletHits.Clear();
        }
        foreach (GameObject go in others.Values) {
            Destroy(go);
        }
        others.Clear();
        // Ids destroyed here are remembered only until this point, so a new game can show them
        // again.
        othersDestroyed.Clear();
        if (arena != null) {
            Destroy(arena);
        }
        arena = null;
        handleGom.SetPlayerChar(null);
        playerCharGowu = null;
        health = FULL_HEALTH;
        isDead = false;
        isHit = false;
        pauseGameAction = false;
        bulletsFired = 0;
    }

    public void AddArenaToScene() {
        Utils.wr("AddArenaToScene seed: " + dunGenSeed);
        arena = (GameObject)Instantiate(arenaPrefab);
        // Each Destroyer in the arena, such as the walls, needs the controller.
        foreach (Destroyer d in arena.GetComponentsInChildren<Destroyer>()) {
            d.SetMainCntrl(this);
        }
    }

    public void AddPlayerCharToScene() {
        GameObject player = (GameObject)Instantiate(playerCharPrefab);
        PlayerController pc = player.GetComponent<PlayerController>();
        pc.isPlayerChar = true;
        pc.SetMainCntrl(this);
        Gun gun = player.GetComponentInChildren<Gun>();
        gun.isPlayerChar = true;
        gun.SetMainCntrl(this);
        gun.playerId = playerId;
        gun.useNetworkMode = Utils.NETWORKING_ON;

        // The player's wrapper is a network object owned by playerId, so its position is sent with
        // the others.
        GameObjectWrapperUnity gowu = new GameObjectWrapperUnity(player, true, playerId);
        gowu.SetMode(1);
        gowu.SetTypeId(TYPE_PLAYER_CHAR);
        gowu.SetGun(gun);
        player.name = "PlayerChar_" + gowu.GetId();
        Register(gowu, player.name, true);
        // Set before the manager's, which the client waits for before sending objects.
        playerCharGowu = gowu;
        handleGom.SetPlayerChar(gowu);
        Utils.wr("AddPlayerCharToScene PlayerId: " + playerId + " Id: " + gowu.GetId());
    }

    /// <summary>
    /// Passes every argument on to AddBulletToScene unchanged.
    /// </summary>
    public void AddBulletToSceneNetwork(GameObject prefab, GameObject bullet, bool network, int pId, GameObjectMarkerUnity gomu, int id) {
        AddBulletToScene(prefab, bullet, network, pId, gomu, id);
    }

    public void AddBulletToScene(GameObject prefab, GameObject bullet, bool network, int pId, GameObjectMarkerUnity gomu, int id) {
        // A wall can destroy a bullet fired close to it before this message runs.
        if (bullet == null) {
            return;
        }
        // network is true for this client's bullets, which are then sent; ShowOthers passes false
        // for received bullets, which are tracked here but not sent back.
        GameObjectWrapperUnity gowu = new GameObjectWrapperUnity(bullet, network, pId);
        gowu.SetTypeId(TYPE_BULLET);
        gowu.SetRigidbody(bullet.GetComponent<Rigidbody>());
        bullet.name = "Bullet_" + gowu.GetId();
        // The marker keeps the wrapper and name so RemoveDestroyedObjectFromScene can unregister
        // the bullet later.
        gomu.gowu = gowu;
        gomu.objName = bullet.name;
        Register(gowu, bullet.name, network);
        Utils.wr("Bullet " + gowu.GetId() + " of PlayerId " + pId + " at " + bullet.transform.position);
    }

    private void Register(GameObjectWrapperUnity gowu, string objName, bool network) {
        // Assigning by index replaces an entry with the same id or name instead of throwing.
        lock (gom) {
            gom.GetGameObjects()[gowu.GetId()] = gowu;
            if (network) {
                gom.GetNetworkGameObjects()[gowu.GetId()] = gowu;
            }
            gom.GetNameToGameObjectId()[objName] = gowu.GetId();
        }
    }

    public void RemoveDestroyedObjectFromScene(GameObject go) {
        GameObjectMarkerUnity gomu = go.GetComponent<GameObjectMarkerUnity>();
        // Objects without a marker or wrapper, such as the other players' placeholder characters,
        // have nothing registered to remove.
        if (gomu != null && gomu.gowu != null) {
            lock (gom) {
                gom.GetGameObjects().Remove(gomu.gowu.GetId());
                gom.GetNetworkGameObjects().Remove(gomu.gowu.GetId());
                gom.GetNameToGameObjectId().Remove(gomu.objName);
            }
        }
        // A destroyed mirror of another player's object is remembered so ShowOthers does not
        // create it again while its id still arrives; the break is needed because the dictionary
        // was just changed and the enumeration cannot go on.
        foreach (KeyValuePair<int, GameObject> other in others) {
            if (ReferenceEquals(other.Value, go)) {
                othersDestroyed.Add(other.Key);
                others.Remove(other.Key);
                break;
            }
        }
    }

    /// <summary>
    /// Shows the other players' characters and bullets where they were received, and removes those
    /// that no longer come. A character is a placeholder; a bullet is registered as ours are.
    /// </summary>
    private void ShowOthers() {
        // The map is read once, so the whole frame works on one received set even if the network
        // thread replaces it meanwhile.
        Dictionary<int, GameObjectWrapper> inNet = gom.GetInNetworkGameObjects();
        foreach (GameObjectWrapper gow in inNet.Values) {
            if ((gow.GetTypeId() != TYPE_PLAYER_CHAR && gow.GetTypeId() != TYPE_BULLET) || othersDestroyed.Contains(gow.GetId())) {
                continue;
            }
            GameObject go;
            // Example: on the first frame that id 2000003 arrives as a bullet, it has no entry
            // yet, so a bullet is instantiated, positioned and registered; on later frames only
            // its position is updated.
            bool isNew = !others.TryGetValue(gow.GetId(), out go);
            if (isNew) {
                go = gow.GetTypeId() == TYPE_PLAYER_CHAR ? new GameObject("OtherPlayerChar_" + gow.GetPlayerId()) : (GameObject)Instantiate(bulletPrefab);
                others[gow.GetId()] = go;
            }
            go.transform.position = new Vector3(gow.GetX(), gow.GetY(), gow.GetZ());
            if (isNew && gow.GetTypeId() == TYPE_BULLET) {
                AddBulletToScene(bulletPrefab, go, false, gow.GetPlayerId(), go.AddComponent<GameObjectMarkerUnity>(), gow.GetId());
            }
        }
        // Loops over a copy of the keys because RemoveDestroyedObjectFromScene removes from
        // others; an id missing from the received map is destroyed and added to othersDestroyed,
        // so it is not shown again before the next ClearScene.
        foreach (int id in new List<int>(others.Keys)) {
            if (!inNet.ContainsKey(id)) {
                Destroy(others[id]);
                RemoveDestroyedObjectFromScene(others[id]);
            }
        }
    }

    /// <summary>
    /// Returns the live list, not a copy; AppendBulletHit and ClearScene change it under the gom
    /// lock.
    /// </summary>
    public List<Hit> GetBulletHits() {
        return bulletHits;
    }

    public void AppendBulletHit(Hit h) {
        lock (gom) {
            bulletHits.Add(h);
        }
    }

    /// <summary>
    /// Runs on the network thread as the hit is sent.
    /// </summary>
    public void ReportHit(Hit h) {
        // Only hits on this client's player lower health; hits this client scores on others are
        // ignored here.
        if (h.playerIdShot == playerId) {
            health -= Hit.ONE_HIT_DAMAGE;
            Utils.wr("Hit by PlayerId: " + h.playerIdShooting + ", health: " + health);
        }
    }
}
