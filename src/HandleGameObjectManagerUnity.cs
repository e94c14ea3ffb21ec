/*
 * Gives the library a Unity game object manager and holds the local player's wrapper. The
 * constructor binds a GameObjectManagerUnity to the same controller, so its serialization can read
 * the controller's hit queue and health. The parameterless form leaves the manager without a
 * controller. Report logs the player wrapper, then every entry of the manager's object,
 * network-object and in-network-object collections and its name-to-id map.
 */
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3;
using System.Net.Sockets;

public class HandleGameObjectManagerUnity : HandleGameObjectManager {

    private GameObjectManagerUnity gom = null;
    private GameObjectWrapperUnity playerChar = null;
    private MainCntrl mainCntrl = null;

    public HandleGameObjectManagerUnity(MainCntrl mc) {
        mainCntrl = mc;
        gom = new GameObjectManagerUnity(mc);
    }

    public HandleGameObjectManagerUnity() {
        gom = new GameObjectManagerUnity();
    }

    public GameObjectManager GetGameObjectManager() {
        return gom;
    }

    /// <summary>
    /// Both player getters return the same field, and this one is typed for the library interface.
    /// </summary>
    public GameObjectWrapper GetPlayerChar() {
        return playerChar;
    }

    public GameObjectWrapperUnity GetPlayerCharUnity() {
        return playerChar;
    }

    public void SetPlayerChar(GameObjectWrapperUnity inGowu) {
        playerChar = inGowu;
    }

    public MainCntrl GetMainCntrl() {
        return mainCntrl;
    }

    /// <summary>
    /// Changes only this handler's reference, not the manager's, so a manager created without a
    /// controller still skips hits and death records.
    /// </summary>
    public void SetMainCntrl(MainCntrl mc) {
        mainCntrl = mc;
    }

    public void Report() {

        GameObjectWrapper pc = null;
        int i = 0;

        pc = GetPlayerChar();
        if (pc != null) {
            Utils.wr("PlayerChar: Set");
            Utils.wr("PlayerChar PlayerId: " + pc.GetPlayerId() + " Id: " + pc.GetId() + " PlayerId: " + pc.GetPlayerId() + " X: " + pc.GetX() + " Y: " + pc.GetY() + " Z: " + pc.GetZ());
        } else {
            Utils.wr("PlayerChar: Not Set");
        }

        if (gom != null) {

            Utils.wr("---GameObjectCount: " + gom.GetGameObjects().Count);
            // The index restarts at 1 for each collection, so Idx is a position within that list
            // only.
            i = 1;
            foreach (GameObjectWrapper gow in gom.GetGameObjects().Values) {
                Utils.wr("GameObject Idx: " + i + " Id: " + gow.GetId() + " PlayerId: " + gow.GetPlayerId() + " X: " + gow.GetX() + " Y: " + gow.GetY() + " Z: " + gow.GetZ());
                i += 1;
            }
            Utils.wr("");

            Utils.wr("---NetworkGameObjectCount: " + gom.GetNetworkGameObjects().Count);
            i = 1;
            foreach (GameObjectWrapper gow in gom.GetNetworkGameObjects().Values) {
                Utils.wr("NetworkGameObject Idx: " + i + " Id: " + gow.GetId() + " PlayerId: " + gow.GetPlayerId() + " X: " + gow.GetX() + " Y: " + gow.GetY() + " Z: " + gow.GetZ());
                i += 1;
            }
            Utils.wr("");

            Utils.wr("---InNetworkGameObjectCount: " + gom.GetInNetworkGameObjects().Count);
            i = 1;
            foreach (GameObjectWrapper gow in gom.GetInNetworkGameObjects().Values) {
                Utils.wr("InNetworkGameObject Idx: " + i + " Id: " + gow.GetId() + " PlayerId: " + gow.GetPlayerId() + " X: " + gow.GetX() + " Y: " + gow.GetY() + " Z: " + gow.GetZ());
                i += 1;
            }
            Utils.wr("");

            Utils.wr("---NameToObjectIdCount: " + gom.GetNameToGameObjectId().Count);
            i = 1;
            foreach (string strKey in gom.GetNameToGameObjectId().Keys) {
                // Each key is looked up again to print its object id.
                Utils.wr("NameToObjectId Idx: " + i + " Name: " + strKey + " Value: " + gom.GetNameToGameObjectId()[strKey]);
                i += 1;
            }
            Utils.wr("");

        }
    }

    public GameObjectWrapper GetEmptyGameObjectWrapper() {
        // Returns the base default wrapper, not the Unity subclass, so objects created this way
        // carry no Unity references.
        return new GameObjectWrapperDefault();
    }

}
