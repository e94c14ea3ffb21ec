// Does the engine's part for playing from a console: builds the objects that Unity's scene and
// prefabs would hold, as blank placeholders, hands them to MainCntrl, runs 50 frames a second and
// feeds a player's input from standard input, a line a frame, until the input ends.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

public static class Play {

    public const float FRAME = 0.02f;

    /// <summary>
    /// Usage: Play [--host H] [--port P] [--offline]. Input lines: New Game, Exit, Main Menu (a
    /// button of the menu on screen), K (fire), or an axis and its value (Vertical 1, Horizontal -1,
    /// Rotate 0.5, Mouse X 0), held until changed.
    /// </summary>
    public static void Main(string[] args) {
        string host = "127.0.0.1";
        int port = Constants.DEFAULT_EDS3_PORT;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--host") {
                host = args[++i];
            } else if (args[i] == "--port") {
                port = int.Parse(args[++i]);
            } else if (args[i] == "--offline") {
                Utils.NETWORKING_ON = false;
            }
        }
        MainCntrl mc = Build(host, port);
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        Thread reader = new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) {
                lines.Enqueue(line);
            }
            lines.Enqueue(null);
        });
        reader.IsBackground = true;
        reader.Start();
        while (true) {
            string line;
            if (lines.TryDequeue(out line)) {
                if (line == null) {
                    return;
                }
                Feed(mc, line);
            }
            Engine.Frame(FRAME);
            Thread.Sleep((int)(FRAME * 1000));
        }
    }

    public static MainCntrl Build(string host, int port) {
        Engine.Clear();
        MainCntrl mc = new GameObject("MainCntrl").AddComponent<MainCntrl>();
        mc.eds3Host = host;
        mc.eds3Port = port;
        mc.menuNewGame = new GameObject("MenuNewGame").AddComponent<MenuNewGame>();
        mc.menuConnecting = new GameObject("MenuConnecting").AddComponent<MenuConnecting>();
        mc.menuHUD = new GameObject("MenuHUD").AddComponent<MenuHUD>();
        mc.menuGameOver = new GameObject("MenuGameOver").AddComponent<MenuGameOver>();
        mc.menuNetworkError = new GameObject("MenuNetworkError").AddComponent<MenuNetworkError>();
        mc.cameraShake = new GameObject("Camera").AddComponent<CameraShake>();

        GameObject arena = new GameObject("Arena");
        for (int i = 0; i < 4; i++) {
            // Four 2-unit walls around a 100 by 100 floor.
            Vector3 at = Quaternion.Euler(new Vector3(0, 90 * i, 0)) * new Vector3(0, 0, 50);
            GameObject wall = Child(arena, "Wall" + i, at);
            wall.AddComponent<Destroyer>();
            wall.AddComponent<Collider>().size = i % 2 == 0 ? new Vector3(100, 10, 2) : new Vector3(2, 10, 100);
        }
        Child(arena, "Beacon", new Vector3(0, 5, 0)).AddComponent<Rotator>().rotationSpeed = 45;
        Engine.MakePrefab(arena);
        mc.arenaPrefab = arena;

        GameObject bullet = new GameObject("Bullet");
        bullet.tag = "Projectile";
        bullet.AddComponent<Rigidbody>();
        bullet.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        Engine.MakePrefab(bullet);
        mc.bulletPrefab = bullet;

        GameObject player = new GameObject("PlayerChar");
        player.AddComponent<PlayerController>();
        player.AddComponent<Collider>().size = new Vector3(2, 2, 2);
        GameObject gunObject = Child(player, "Gun", new Vector3(0.5f, 0.5f, 0.5f));
        Gun gun = gunObject.AddComponent<Gun>();
        gun.bulletPrefab = bullet;
        gun.bulletLauncher = Child(gunObject, "BulletLauncher", new Vector3(0, 0, 0.5f));
        gun.bulletLauncherTransform = gun.bulletLauncher.transform;
        Engine.MakePrefab(player);
        mc.playerCharPrefab = player;
        return mc;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition) {
        GameObject go = new GameObject(name);
        go.transform.parent = parent.transform;
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>
    /// One line of the player's input: presses a button of the menu on screen, fires or sets an axis.
    /// </summary>
    public static void Feed(MainCntrl mc, string line) {
        line = line.Trim();
        int cut = line.LastIndexOf(' ');
        float value;
        if (cut > 0 && float.TryParse(line.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
            Input.SetAxis(line.Substring(0, cut), value);
        } else if (line == "K") {
            Input.Release("K");
        } else if (line == "New Game" && mc.menuNewGame.gameObject.activeSelf) {
            mc.menuNewGame.PerformNewGameUI();
        } else if (line == "Exit" && mc.menuHUD.gameObject.activeSelf) {
            mc.menuHUD.PerformExitUI();
        } else if (line == "Main Menu" && mc.menuGameOver.gameObject.activeSelf) {
            mc.menuGameOver.PerformMainMenuUI();
        } else if (line == "Main Menu" && mc.menuNetworkError.gameObject.activeSelf) {
            mc.menuNetworkError.PerformMainMenuUI();
        }
    }
}
