/*
 * Receives callbacks from the network client and turns them into messages queued on the
 * controller, which then changes game state or adds scene objects. The message wrappers are built
 * once in the constructor and reused, and the shared state-change message has its argument
 * overwritten before each queueing. After a mode result is handled, the client is switched to the
 * mode it suggested. Network errors that arrive less than a threshold apart are counted, and past
 * a limit the connection-problem state is requested.
 */
using com.elbedex.Eds3;
using com.elbedex.Eds3.unity;
using System.Net.Sockets;

public class HandleEds3ClientCommUnity : HandleEds3ClientComm {

    public static int MAX_NETWORK_ERRORS = 10;
    public static long MAX_ERROR_THRESHOLD = 1000;

    private MainCntrl mainCntrl = null;
    private MethodMessageWrapper mmwAddArena = null;
    private MethodMessageWrapper mmwAddPlayerChar = null;

    private MethodMessageWrapper mmwNetworkError = null;
    private MethodMessageWrapper mmwChangeState = null;

    private int networkErrorCount = 0;
    private long networkErrorLast = -1;
    private long networkErrorCurrent = -1;

    /// <summary>
    /// Without a controller, mode results only advance the client's mode, and errors are counted
    /// but never reported.
    /// </summary>
    public HandleEds3ClientCommUnity():base() {
        this.mmwAddArena = new MethodMessageWrapper("AddArenaToScene");
        this.mmwAddPlayerChar = new MethodMessageWrapper("AddPlayerCharToScene");
        // ChangeState receives the game state as an int.
        this.mmwNetworkError = new MethodMessageWrapper("ChangeState", new object[] { (int)MainCntrl.GameState.STATE_SERVER_CONNECTION_PROBLEM });
        // Its starting argument is replaced before each use in HandleCurrentModeResult.
        this.mmwChangeState = new MethodMessageWrapper("ChangeState", new object[] { (int)MainCntrl.GameState.STATE_READY_TO_LAUNCH_MENU });
    }

    public HandleEds3ClientCommUnity(MainCntrl inMain) : base() {
        this.mmwAddArena = new MethodMessageWrapper("AddArenaToScene");
        this.mmwAddPlayerChar = new MethodMessageWrapper("AddPlayerCharToScene");
        this.mmwNetworkError = new MethodMessageWrapper("ChangeState", new object[] { (int)MainCntrl.GameState.STATE_SERVER_CONNECTION_PROBLEM });
        this.mmwChangeState = new MethodMessageWrapper("ChangeState", new object[] { (int)MainCntrl.GameState.STATE_READY_TO_LAUNCH_MENU });

        this.mainCntrl = inMain;
    }

    public void HandleDeserializeGameObjectWrapper(int objsLen, int spawnId, byte[] dataIn, int offset, int objsCnt, Eds3Client eds3client, GameObjectWrapper gow) {
    }

    public void HandleCurrentModeResult(bool error, Eds3Client eds3client, Eds3Client.Eds3ClientMode mode, Eds3Client.Eds3ClientMode prevMode, Eds3Client.Eds3ClientMode suggMode) {
        if (mainCntrl != null) {
            if (mode == Eds3Client.Eds3ClientMode.SECURE_OBJECT) {
                // Copies the client's dunGenSeed before asking for the ready-for-game state.
                mainCntrl.dunGenSeed = eds3client.GetDunGenSeed();

                mmwChangeState.args[0] = (int)MainCntrl.GameState.STATE_READY_FOR_GAME;
                mainCntrl.AddMessage(mmwChangeState);
            } else if (mode == Eds3Client.Eds3ClientMode.CONNECT) {
                // Ids and versions are stored first, then arena, player character and in-game
                // state are queued in that order.
                mainCntrl.playerId = eds3client.GetSpawnId();
                mainCntrl.clientId = eds3client.GetClientId();
                mainCntrl.serverVersion = eds3client.GetServerVersion();
                mainCntrl.clientVersion = eds3client.GetVersion();

                mainCntrl.AddMessage(mmwAddArena);
                mainCntrl.AddMessage(mmwAddPlayerChar);

                mmwChangeState.args[0] = (int)MainCntrl.GameState.STATE_IN_GAME;
                mainCntrl.AddMessage(mmwChangeState);
            } else if (mode == Eds3Client.Eds3ClientMode.NETWORK_GAME_OBJECTS) {

                // playerCharGowu is used without a null check, so it must already be set when
                // network objects arrive. Only mode 1 is reset to 0.
                if (mainCntrl.playerCharGowu.GetMode() == 1) {
                    mainCntrl.playerCharGowu.SetMode(0);
                }

                // In-game is queued only when not already current, so repeated network updates do
                // not re-queue it.
                if (mainCntrl.gameStateCurrent != MainCntrl.GameState.STATE_IN_GAME) {
                    mmwChangeState.args[0] = (int)MainCntrl.GameState.STATE_IN_GAME;
                    mainCntrl.AddMessage(mmwChangeState);
                }

            }
        }

        // Runs even without a controller, so the client always moves to its suggested mode.
        eds3client.SetMode(suggMode);
    }

    public void HandleSafeStopComplete() {
        Utils.wr("HandleSafeStopComplete");
    }

    public void HandleNetworkError(System.Exception e) {
        #region Handle network errors
        // The first error seeds the last-error time, giving it a gap of 0 and a count of 1.
        if (networkErrorLast == -1) {
            networkErrorLast = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        networkErrorCurrent = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();

        // The gap is measured from the previous error, and a gap of MAX_ERROR_THRESHOLD ms or more
        // resets the count.
        if ((networkErrorCurrent - networkErrorLast) >= MAX_ERROR_THRESHOLD) {
            networkErrorCount = 0;
        } else {
            networkErrorCount += 1;
        }
        networkErrorLast = networkErrorCurrent;

        // Example: with errors 100 ms apart the count rises 1, 2, 3 and so on. The eleventh makes
        // it 11, which exceeds 10 and queues the connection-problem state, and every further close
        // error queues it again.
        if (networkErrorCount > MAX_NETWORK_ERRORS && mainCntrl != null) {
            mainCntrl.AddMessage(this.mmwNetworkError);
        }
        #endregion
    }

    public void HandleProcessModeUnknown(byte[] receiveData, Socket clientSocket, Eds3Client eds3client) {
        Utils.wr("HandleProcessModeUnknown");
    }

    public void HandleEds3ClientInit(Eds3Client eds3client) {
        Utils.wr("HandleEds3ClientInit");
    }
}
