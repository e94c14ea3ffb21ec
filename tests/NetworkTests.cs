/*
 * Runs the game against a real Eds3Server on a free loopback port, one server shared by every
 * fact. When a test has to inject another player's records, Relay sits between the game and the
 * server. It forwards each frame, reads one answer, and returns that answer with the injected
 * records appended. It also keeps every NETWORK_GAME_OBJECTS payload the game sent, so the test
 * can decode it later. Connect starts a networked game and waits, through GameTests.Until, until
 * play has begun.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.elbedex.Eds3;
using com.elbedex.Eds3.unity;
using UnityEngine;
using Xunit;

public class NetworkTests {

    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back through Port.
    /// </summary>
    private static Eds3Server server = new Eds3Server(0);

    /// <summary>
    /// Sits between the game and the server: keeps what the game sends and adds another player's
    /// records to what the game gets back.
    /// </summary>
    private class Relay {
        public ConcurrentQueue<byte[]> sent = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Written by the test thread and read by the relay thread, hence volatile. It stays empty
        /// until a test sets it after connecting, so answers before then pass through unchanged.
        /// </summary>
        public volatile byte[] others = new byte[0];
        private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public Relay() {
            listener.Start();
            Thread relay = new Thread(Run);
            relay.IsBackground = true;
            relay.Start();
        }

        public int Port {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Serves a single game connection and opens one server connection for it. Each frame from
        /// the game is forwarded and exactly one answer is read before replying, which keeps
        /// requests and answers paired. Any exception, such as either side closing, ends the relay,
        /// and the using blocks close both sockets.
        /// </summary>
        private void Run() {
            try {
                using (TcpClient game = listener.AcceptTcpClient())
                using (TcpClient toServer = new TcpClient("127.0.0.1", server.Port)) {
                    while (true) {
                        byte mode;
                        byte[] data = Eds3Client.ReadFrame(game.GetStream(), out mode);
                        if (mode == (byte)Eds3Client.Eds3ClientMode.NETWORK_GAME_OBJECTS) {
                            sent.Enqueue(data);
                        }
                        Eds3Client.WriteFrame(toServer.GetStream(), mode, data);
                        byte[] answer = Eds3Client.ReadFrame(toServer.GetStream(), out mode);
                        if (mode == (byte)Eds3Client.Eds3ClientMode.NETWORK_GAME_OBJECTS) {
                            // The injected records follow the server's and are appended to every
                            // such answer until others changes.
                            answer = answer.Concat(others).ToArray();
                        }
                        Eds3Client.WriteFrame(game.GetStream(), mode, answer);
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Each sent payload is cut into TOTAL_LENGTH pieces, the layout BulletsAtPlayer also
        /// builds. Enumerating the ConcurrentQueue walks a snapshot, so the relay thread can keep
        /// adding meanwhile.
        /// </summary>
        public List<GameObjectWrapperDefault> SentRecords(int typeId) {
            List<GameObjectWrapperDefault> found = new List<GameObjectWrapperDefault>();
            foreach (byte[] data in sent) {
                foreach (byte[] record in data.Chunk(GameObjectWrapperDefault.TOTAL_LENGTH)) {
                    GameObjectWrapperDefault gow = new GameObjectWrapperDefault();
                    gow.Deserialize(record);
                    if (gow.GetTypeId() == typeId) {
                        found.Add(gow);
                    }
                }
            }
            return found;
        }
    }

    private static MainCntrl Connect(int port) {
        MainCntrl mc = GameTests.StartGame(true, port);
        GameTests.Type(mc, "New Game");
        // Fails if Until's ten seconds pass before the game is in play with the player's mode at
        // 0.
        Assert.True(GameTests.Until(() => mc.gameStateCurrent == MainCntrl.GameState.STATE_IN_GAME && mc.playerCharGowu.GetMode() == 0));
        return mc;
    }

    /// <summary>
    /// Another player's bullets, standing where the player stands.
    /// </summary>
    private static byte[] BulletsAtPlayer(MainCntrl mc, int count) {
        Vector3 at = mc.playerCharGowu.GetGO().transform.position;
        byte[] records = new byte[0];
        for (int i = 0; i < count; i++) {
            GameObjectWrapperDefault bullet = new GameObjectWrapperDefault(true, 99);
            bullet.SetTypeId(MainCntrl.TYPE_BULLET);
            bullet.SetX(at.x);
            bullet.SetY(at.y);
            bullet.SetZ(at.z);
            records = records.Concat(bullet.Serialize()).ToArray();
        }
        return records;
    }

    [Fact]
    public void NewGameConnectsToTheServer() {
        MainCntrl mc = Connect(server.Port);
        Assert.Equal(server.seed, mc.dunGenSeed);
        Assert.True(mc.playerId > 0);
        Assert.Equal(mc.playerId, mc.playerCharGowu.GetPlayerId());
        Assert.True(mc.menuHUD.gameObject.activeSelf);
        GameTests.Type(mc, "Exit");
        GameTests.Frames(20);
        GameTests.AssertMainMenu(mc);
    }

    [Fact]
    public void AnotherPlayersBulletHitsThePlayer() {
        Relay relay = new Relay();
        MainCntrl mc = Connect(relay.Port);
        relay.others = BulletsAtPlayer(mc, 1);
        Assert.True(GameTests.Until(() => relay.SentRecords(4).Count > 0));
        // Single requires exactly one hit record (type 4), although the relay appends the same
        // bullet record to every answer. That record carries the shooter's id 99 and, in X, the
        // hit player's id.
        GameObjectWrapperDefault hit = relay.SentRecords(4).Single();
        Assert.Equal(99, hit.GetPlayerId());
        Assert.Equal(mc.playerId, (int)hit.GetX());
        Assert.Equal(MainCntrl.FULL_HEALTH - Hit.ONE_HIT_DAMAGE, mc.health);
        GameTests.Type(mc, "Exit");
        GameTests.Frames(20);
    }

    [Fact]
    public void FourHitsSendTheDeathRecordOnceAndEndTheGame() {
        Relay relay = new Relay();
        MainCntrl mc = Connect(relay.Port);
        relay.others = BulletsAtPlayer(mc, 4);
        // Four bullet records are expected to yield four hit records and one death record (type 5)
        // carrying the player's own id.
        Assert.True(GameTests.Until(() => mc.gameStateCurrent == MainCntrl.GameState.STATE_GAME_OVER));
        Assert.True(mc.menuGameOver.gameObject.activeSelf);
        Assert.Equal(4, relay.SentRecords(4).Count);
        Assert.Equal(mc.playerId, relay.SentRecords(5).Single().GetPlayerId());
        GameTests.Type(mc, "Main Menu");
        GameTests.Frames(20);
        GameTests.AssertMainMenu(mc);
    }

    [Fact]
    public void OnlyErrorsCloserThanTheThresholdReachTheConnectionProblem() {
        foreach (long threshold in new long[] { 50, HandleEds3ClientCommUnity.MAX_ERROR_THRESHOLD }) {
            MainCntrl mc = GameTests.StartGame(true, 0);
            HandleEds3ClientCommUnity comm = new HandleEds3ClientCommUnity(mc);
            // The threshold is static, so it is restored before the frame and later facts see the
            // original value.
            long keep = HandleEds3ClientCommUnity.MAX_ERROR_THRESHOLD;
            HandleEds3ClientCommUnity.MAX_ERROR_THRESHOLD = threshold;
            // Thirteen errors arrive about 100 ms apart. The assertion expects the
            // connection-problem state exactly when the threshold exceeds 100, so with 50 no two
            // errors count as close.
            for (int i = 0; i < 13; i++) {
                comm.HandleNetworkError(new SocketException());
                Thread.Sleep(100);
            }
            HandleEds3ClientCommUnity.MAX_ERROR_THRESHOLD = keep;
            GameTests.Frames(1);
            Assert.Equal(threshold > 100, mc.gameStateCurrent == MainCntrl.GameState.STATE_SERVER_CONNECTION_PROBLEM);
        }
    }

    [Fact]
    public void NewGameWithNoServerEndsOnTheErrorScreen() {
        // Binding port 0 and stopping at once yields a port that is then closed, so the game's
        // connection attempt should find no server.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        MainCntrl mc = GameTests.StartGame(true, port);
        GameTests.Type(mc, "New Game");
        Assert.True(GameTests.Until(() => mc.gameStateCurrent == MainCntrl.GameState.STATE_SERVER_CONNECTION_PROBLEM));
        Assert.True(mc.menuNetworkError.gameObject.activeSelf);
        GameTests.Type(mc, "Main Menu");
        GameTests.Frames(20);
        GameTests.AssertMainMenu(mc);
    }
}
