// A plain stand-in for the Eds3 game server, not the real one: listens on 127.0.0.1, gives one
// dungeon seed for the run and a new spawn id and client id to each connection, keeps each
// client's latest records and answers each client with the other clients' records. A client that
// disconnects is forgotten.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.elbedex.Eds3;

public class Eds3Server {

    public const int VERSION = 1;

    public int seed = new Random().Next(1, int.MaxValue);
    private TcpListener listener;
    private int lastId = 0;
    private ConcurrentDictionary<int, byte[]> records = new ConcurrentDictionary<int, byte[]>();

    public Eds3Server(int port) {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Thread accept = new Thread(Accept);
        accept.IsBackground = true;
        accept.Start();
    }

    public int Port {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public static void Main(string[] args) {
        Eds3Server server = new Eds3Server(args.Length > 0 ? int.Parse(args[0]) : Constants.DEFAULT_EDS3_PORT);
        Console.WriteLine("Eds3Server listening on 127.0.0.1:" + server.Port + ", seed " + server.seed);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Accept() {
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            Thread serve = new Thread(() => Serve(client));
            serve.IsBackground = true;
            serve.Start();
        }
    }

    private void Serve(TcpClient client) {
        int spawnId = Interlocked.Increment(ref lastId);
        int clientId = 1000 + spawnId;
        Console.WriteLine("Client " + clientId + " connected, spawn id " + spawnId);
        try {
            using (client) {
                NetworkStream stream = client.GetStream();
                while (true) {
                    byte mode;
                    byte[] data = Eds3Client.ReadFrame(stream, out mode);
                    byte[] answer = new byte[0];
                    if (mode == (byte)Eds3Client.Eds3ClientMode.SECURE_OBJECT) {
                        answer = Eds3Client.Ints(seed);
                    } else if (mode == (byte)Eds3Client.Eds3ClientMode.CONNECT) {
                        answer = Eds3Client.Ints(spawnId, clientId, VERSION);
                    } else if (mode == (byte)Eds3Client.Eds3ClientMode.NETWORK_GAME_OBJECTS) {
                        records[spawnId] = data;
                        List<byte> othersRecords = new List<byte>();
                        foreach (KeyValuePair<int, byte[]> kv in records) {
                            if (kv.Key != spawnId) {
                                othersRecords.AddRange(kv.Value);
                            }
                        }
                        answer = othersRecords.ToArray();
                    }
                    Eds3Client.WriteFrame(stream, mode, answer);
                }
            }
        } catch (Exception e) {
            Console.WriteLine("Client " + clientId + " left: " + e.Message);
        }
        records.TryRemove(spawnId, out _);
    }
}
