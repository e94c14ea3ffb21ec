// A small working replacement of the Eds3 networking client library, not the original: the
// handler interfaces, the game object wrapper and manager, and a TCP client that runs the
// SECURE_OBJECT, CONNECT and NETWORK_GAME_OBJECTS exchanges with a server on a thread of its own.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using com.elbedex.Eds3.unity;

namespace com.elbedex.Eds3 {

    public interface HandleDebugOut {
        void wr(string s);
        void wrErr(string s);
    }

    public interface HandleEds3ClientComm {
        void HandleDeserializeGameObjectWrapper(int objsLen, int spawnId, byte[] dataIn, int offset, int objsCnt, Eds3Client eds3client, GameObjectWrapper gow);
        void HandleCurrentModeResult(bool error, Eds3Client eds3client, Eds3Client.Eds3ClientMode mode, Eds3Client.Eds3ClientMode prevMode, Eds3Client.Eds3ClientMode suggMode);
        void HandleSafeStopComplete();
        void HandleNetworkError(Exception e);
        void HandleProcessModeUnknown(byte[] receiveData, Socket clientSocket, Eds3Client eds3client);
        void HandleEds3ClientInit(Eds3Client eds3client);
    }

    public interface HandleGameObjectManager {
        GameObjectManager GetGameObjectManager();
        GameObjectWrapper GetPlayerChar();
        GameObjectWrapper GetEmptyGameObjectWrapper();
    }

    public interface HandleGameObjectWrapperSerialization {
        GameObjectWrapper AfterDeserializeGow(GameObjectWrapper gow);
        byte[] AfterSerializeGow(byte[] b, GameObjectWrapper gow);
        byte[] BeforeDeserializeGow(byte[] b, GameObjectWrapper gow);
        GameObjectWrapper BeforeSerializeGow(GameObjectWrapper gow);
        void DeserializeIteration(GameObjectWrapper gow, byte[] b, List<GameObjectWrapper> ret, int pos);
        void DeserializeIteration(GameObjectWrapper gow, byte[] b, Dictionary<int, GameObjectWrapper> ret, int pos);
        void SerializeIteration(GameObjectWrapper gow, byte[] b, byte[] ret, int pos);
        void SerializeIteration(GameObjectWrapper gow, byte[] b, List<byte[]> pRet, int pos);
    }

    /// <summary>
    /// Each exchange is one frame each way: a 4-byte length, the mode byte, the payload. The client
    /// retries after a failure until SafeStop.
    /// </summary>
    public class Eds3Client {

        public enum Eds3ClientMode { SECURE_OBJECT, CONNECT, NETWORK_GAME_OBJECTS }

        public const int VERSION = 1;

        private string host;
        private int port;
        private HandleEds3ClientComm comm;
        private HandleGameObjectManager gomHandler;
        private HandleGameObjectWrapperSerialization serialization;
        private HandleDebugOut debugOut;
        private volatile Eds3ClientMode mode = Eds3ClientMode.SECURE_OBJECT;
        private Eds3ClientMode prevMode = Eds3ClientMode.SECURE_OBJECT;
        private volatile bool stopping = false;
        private Thread thread = null;
        private int dunGenSeed = 0;
        private int spawnId = -1;
        private int clientId = -1;
        private int serverVersion = -1;

        public Eds3Client(string inHost, int inPort, HandleEds3ClientComm inComm, HandleGameObjectManager inGom, HandleGameObjectWrapperSerialization inSer, HandleDebugOut inDebug) {
            host = inHost;
            port = inPort;
            comm = inComm;
            gomHandler = inGom;
            serialization = inSer;
            debugOut = inDebug;
        }

        public int GetDunGenSeed() { return dunGenSeed; }
        public int GetSpawnId() { return spawnId; }
        public int GetClientId() { return clientId; }
        public int GetServerVersion() { return serverVersion; }
        public int GetVersion() { return VERSION; }

        public void SetMode(Eds3ClientMode m) {
            mode = m;
        }

        public void Start(Eds3ClientMode startMode) {
            mode = startMode;
            prevMode = startMode;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Lets the exchange under way finish, then ends the thread and waits for it.
        /// </summary>
        public void SafeStop() {
            stopping = true;
            if (thread != null && thread != Thread.CurrentThread) {
                thread.Join();
            }
        }

        private void Run() {
            comm.HandleEds3ClientInit(this);
            while (!stopping) {
                try {
                    using (TcpClient tcp = new TcpClient()) {
                        tcp.Connect(host, port);
                        tcp.ReceiveTimeout = 5000;
                        debugOut.wr("Eds3Client connected to " + host + ":" + port);
                        while (!stopping) {
                            Exchange(tcp.Client, tcp.GetStream());
                        }
                    }
                } catch (Exception e) {
                    if (stopping) {
                        break;
                    }
                    debugOut.wrErr("Eds3Client: " + e.Message);
                    comm.HandleNetworkError(e);
                    Thread.Sleep(100);
                }
            }
            comm.HandleSafeStopComplete();
        }

        private void Exchange(Socket socket, Stream stream) {
            Eds3ClientMode sent = mode;
            byte[] payload = new byte[0];
            if (sent == Eds3ClientMode.CONNECT) {
                payload = Ints(VERSION);
            } else if (sent == Eds3ClientMode.NETWORK_GAME_OBJECTS) {
                if (gomHandler.GetPlayerChar() == null) {
                    Thread.Sleep(10);
                    return;
                }
                GameObjectManager gom = gomHandler.GetGameObjectManager();
                lock (gom) {
                    payload = gom.SerializeNetworkGameObjects();
                }
            }
            WriteFrame(stream, (byte)sent, payload);
            byte answered;
            byte[] data = ReadFrame(stream, out answered);
            if (stopping) {
                return;
            }
            Eds3ClientMode next = Eds3ClientMode.NETWORK_GAME_OBJECTS;
            if (answered == (byte)Eds3ClientMode.SECURE_OBJECT) {
                dunGenSeed = ReadInt(data, 0);
                next = Eds3ClientMode.CONNECT;
            } else if (answered == (byte)Eds3ClientMode.CONNECT) {
                spawnId = ReadInt(data, 0);
                clientId = ReadInt(data, 4);
                serverVersion = ReadInt(data, 8);
            } else if (answered == (byte)Eds3ClientMode.NETWORK_GAME_OBJECTS) {
                ReadGameObjects(data);
            } else {
                comm.HandleProcessModeUnknown(data, socket, this);
                return;
            }
            comm.HandleCurrentModeResult(false, this, (Eds3ClientMode)answered, prevMode, next);
            prevMode = (Eds3ClientMode)answered;
            Thread.Sleep(20);
        }

        /// <summary>
        /// Fills a new in-network map, since the main thread reads the one it replaces.
        /// </summary>
        private void ReadGameObjects(byte[] data) {
            Dictionary<int, GameObjectWrapper> inNet = new Dictionary<int, GameObjectWrapper>();
            int len = GameObjectWrapperDefault.TOTAL_LENGTH;
            int cnt = data.Length / len;
            for (int pos = 0; pos < cnt * len; pos += len) {
                GameObjectWrapper gow = gomHandler.GetEmptyGameObjectWrapper();
                byte[] record = serialization.BeforeDeserializeGow(data.AsSpan(pos, len).ToArray(), gow);
                gow.Deserialize(record);
                gow = serialization.AfterDeserializeGow(gow);
                serialization.DeserializeIteration(gow, record, inNet, pos);
                inNet[gow.GetId()] = gow;
                comm.HandleDeserializeGameObjectWrapper(data.Length, spawnId, data, pos, cnt, this, gow);
            }
            gomHandler.GetGameObjectManager().SetInNetworkGameObjects(inNet);
        }

        public static void WriteFrame(Stream stream, byte frameMode, byte[] payload) {
            byte[] frame = new byte[5 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            frame[4] = frameMode;
            payload.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
        }

        public static byte[] ReadFrame(Stream stream, out byte frameMode) {
            byte[] head = new byte[5];
            stream.ReadExactly(head);
            frameMode = head[4];
            byte[] payload = new byte[ReadInt(head, 0)];
            stream.ReadExactly(payload);
            return payload;
        }

        public static byte[] Ints(params int[] values) {
            byte[] b = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) {
                BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(i * 4), values[i]);
            }
            return b;
        }

        public static int ReadInt(byte[] b, int offset) {
            return BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(offset));
        }
    }
}

namespace com.elbedex.Eds3.unity {

    public interface GameObjectWrapper {
        int GetId();
        int GetPlayerId();
        int GetTypeId();
        float GetX();
        float GetY();
        float GetZ();
        byte[] Serialize();
        void Deserialize(byte[] record);
    }

    /// <summary>
    /// One object as the network sees it. A wrapper made with a player id gets an id in that
    /// player's own range, so ids do not clash between players.
    /// </summary>
    public class GameObjectWrapperDefault : GameObjectWrapper {

        /// <summary>
        /// One record: id, player id, type id, mode, x, y, z; four bytes each.
        /// </summary>
        public const int TOTAL_LENGTH = 28;
        public const int IDS_PER_PLAYER = 1000000;

        private static int lastId = 0;

        private int id;
        private int playerId = -1;
        private int typeId = 0;
        private int mode = 0;
        private bool isNetworkObject = false;
        private float x, y, z;

        public GameObjectWrapperDefault() {
            id = Interlocked.Increment(ref lastId) % IDS_PER_PLAYER;
        }

        public GameObjectWrapperDefault(bool isNet) : this() {
            isNetworkObject = isNet;
        }

        public GameObjectWrapperDefault(bool isNet, int pId) : this(isNet) {
            playerId = pId;
            if (pId > 0) {
                id += pId * IDS_PER_PLAYER;
            }
        }

        public GameObjectWrapperDefault(GameObjectWrapper copy) {
            Deserialize(copy.Serialize());
        }

        public virtual void PopulateAttrs() {
        }

        public int GetId() { return id; }
        public int GetPlayerId() { return playerId; }
        public void SetPlayerId(int pId) { playerId = pId; }
        public int GetTypeId() { return typeId; }
        public void SetTypeId(int t) { typeId = t; }
        public int GetMode() { return mode; }
        public void SetMode(int m) { mode = m; }
        public void SetIsNetworkObject(bool isNet) { isNetworkObject = isNet; }
        public float GetX() { return x; }
        public float GetY() { return y; }
        public float GetZ() { return z; }
        public void SetX(float v) { x = v; }
        public void SetY(float v) { y = v; }
        public void SetZ(float v) { z = v; }

        public byte[] Serialize() {
            PopulateAttrs();
            byte[] b = new byte[TOTAL_LENGTH];
            Eds3Client.Ints(id, playerId, typeId, mode).CopyTo(b, 0);
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(16), x);
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(20), y);
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(24), z);
            return b;
        }

        public void Deserialize(byte[] record) {
            id = Eds3Client.ReadInt(record, 0);
            playerId = Eds3Client.ReadInt(record, 4);
            typeId = Eds3Client.ReadInt(record, 8);
            mode = Eds3Client.ReadInt(record, 12);
            x = BinaryPrimitives.ReadSingleLittleEndian(record.AsSpan(16));
            y = BinaryPrimitives.ReadSingleLittleEndian(record.AsSpan(20));
            z = BinaryPrimitives.ReadSingleLittleEndian(record.AsSpan(24));
        }
    }

    public interface GameObjectManager {
        Dictionary<int, GameObjectWrapper> GetGameObjects();
        Dictionary<int, GameObjectWrapper> GetNetworkGameObjects();
        Dictionary<int, GameObjectWrapper> GetInNetworkGameObjects();
        void SetInNetworkGameObjects(Dictionary<int, GameObjectWrapper> inNet);
        Dictionary<string, int> GetNameToGameObjectId();
        byte[] SerializeNetworkGameObjects();
    }

    /// <summary>
    /// All objects, this client's network objects, the other clients' objects as last received,
    /// and object ids by name.
    /// </summary>
    public class GameObjectManagerDefault : GameObjectManager {

        private Dictionary<int, GameObjectWrapper> gameObjects = new Dictionary<int, GameObjectWrapper>();
        private Dictionary<int, GameObjectWrapper> networkGameObjects = new Dictionary<int, GameObjectWrapper>();
        private Dictionary<int, GameObjectWrapper> inNetworkGameObjects = new Dictionary<int, GameObjectWrapper>();
        private Dictionary<string, int> nameToGameObjectId = new Dictionary<string, int>();

        public Dictionary<int, GameObjectWrapper> GetGameObjects() { return gameObjects; }
        public Dictionary<int, GameObjectWrapper> GetNetworkGameObjects() { return networkGameObjects; }
        public Dictionary<int, GameObjectWrapper> GetInNetworkGameObjects() { return inNetworkGameObjects; }
        public void SetInNetworkGameObjects(Dictionary<int, GameObjectWrapper> inNet) { inNetworkGameObjects = inNet; }
        public Dictionary<string, int> GetNameToGameObjectId() { return nameToGameObjectId; }

        /// <summary>
        /// The network objects' records, one after another.
        /// </summary>
        public virtual byte[] SerializeNetworkGameObjects() {
            byte[] ret = new byte[networkGameObjects.Count * GameObjectWrapperDefault.TOTAL_LENGTH];
            int pos = 0;
            foreach (GameObjectWrapper gow in networkGameObjects.Values) {
                gow.Serialize().CopyTo(ret, pos);
                pos += GameObjectWrapperDefault.TOTAL_LENGTH;
            }
            return ret;
        }
    }
}
