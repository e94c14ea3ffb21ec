/*
 * Drives the game frame by frame through the stub engine, with helpers that NetworkTests reuse.
 * StartGame sets the static networking switch, builds the game with Play.Build for a loopback host
 * and port, and runs one frame. Type feeds input lines, one per frame, and Frames steps
 * Engine.Frame by Play.FRAME. Until steps frames with short sleeps until a condition holds or ten
 * seconds pass. The facts play offline games and check the menus, movement, walls, bullets, the
 * cleanup on exit and how hits are batched.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using com.elbedex.Eds3.unity;
using UnityEngine;
using Xunit;

// The engine is one global scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests {

    /// <summary>
    /// NETWORKING_ON is static, so its value carries into later tests until the next StartGame sets
    /// it. The one frame lets the engine call Start on each active script before its first Update.
    /// </summary>
    internal static MainCntrl StartGame(bool networking, int port) {
        Utils.NETWORKING_ON = networking;
        MainCntrl mc = Play.Build("127.0.0.1", port);
        Frames(1);
        return mc;
    }

    /// <summary>
    /// Feeds the lines as the example does, a line a frame.
    /// </summary>
    internal static void Type(MainCntrl mc, params string[] lines) {
        foreach (string line in lines) {
            Play.Feed(mc, line);
            Frames(1);
        }
    }

    internal static void Frames(int n) {
        for (int i = 0; i < n; i++) {
            Engine.Frame(Play.FRAME);
        }
    }

    /// <summary>
    /// done is checked before each frame and once more after the loop, so a condition met on the
    /// last frame still counts. The 5 ms sleeps give threads outside the frame loop, such as the
    /// server and relay in NetworkTests, time to answer.
    /// </summary>
    internal static bool Until(Func<bool> done) {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 10000) {
            Frames(1);
            Thread.Sleep(5);
        }
        return done();
    }

    internal static void AssertMainMenu(MainCntrl mc) {
        Assert.Equal(MainCntrl.GameState.STATE_MENU_NEW_GAME, mc.gameStateCurrent);
        Assert.True(mc.menuNewGame.gameObject.activeSelf);
        Assert.False(mc.menuConnecting.gameObject.activeSelf || mc.menuHUD.gameObject.activeSelf || mc.menuGameOver.gameObject.activeSelf || mc.menuNetworkError.gameObject.activeSelf);
    }

    private static MainCntrl InGame() {
        MainCntrl mc = StartGame(false, 0);
        Type(mc, "New Game");
        Frames(20);
        return mc;
    }

    [Fact]
    public void StartShowsTheMainMenu() {
        AssertMainMenu(StartGame(false, 0));
    }

    [Fact]
    public void OfflineNewGameIsInGameWithArenaAndPlayer() {
        MainCntrl mc = InGame();
        Assert.Equal(MainCntrl.GameState.STATE_IN_GAME, mc.gameStateCurrent);
        Assert.True(mc.menuHUD.gameObject.activeSelf);
        Assert.False(mc.menuNewGame.gameObject.activeSelf);
        Assert.Equal(4, mc.arena.GetComponentsInChildren<Destroyer>().Count(d => d.GetMainCntrl() == mc));
        Assert.Same(mc.playerCharGowu, mc.handleGom.GetPlayerChar());
        Assert.Same(mc.playerCharGowu, mc.handleGom.GetGameObjectManager().GetNetworkGameObjects()[mc.playerCharGowu.GetId()]);
        Assert.Same(mc, mc.playerCharGowu.GetGun().GetMainCntrl());
        Assert.False(mc.playerCharGowu.GetGun().useNetworkMode);
    }

    [Fact]
    public void TheAxesMoveAndTurnThePlayer() {
        MainCntrl mc = InGame();
        Transform player = mc.playerCharGowu.GetGO().transform;
        // Ten frames with Vertical at 1 (the one in Type plus nine more) are expected to give z =
        // 10, one unit a frame. Vertical 0 is fed before Horizontal 1, so only the Horizontal
        // frame adds x = 1.
        Type(mc, "Vertical 1");
        Frames(9);
        Type(mc, "Vertical 0", "Horizontal 1", "Horizontal 0");
        Assert.Equal(10f, player.position.z, 3);
        Assert.Equal(1f, player.position.x, 3);
        Assert.Equal(10f, mc.playerCharGowu.GetZ(), 3);
        // One frame of Rotate 1 is expected to turn the player 20 degrees, giving forward.x = sin
        // 20°; one frame of Mouse X -1 turns it back to 0.
        Type(mc, "Rotate 1", "Rotate 0");
        Assert.Equal(MathF.Sin(20f * MathF.PI / 180f), player.forward.x, 3);
        Type(mc, "Mouse X -1", "Mouse X 0");
        Assert.Equal(0f, player.forward.x, 3);
    }

    [Fact]
    public void AWallStopsThePlayer() {
        MainCntrl mc = InGame();
        Type(mc, "Vertical 1");
        Frames(100);
        // At one unit a frame, 100 frames would reach z = 100, so a z between 40 and 48 shows that
        // something stopped the player.
        Assert.InRange(mc.playerCharGowu.GetGO().transform.position.z, 40f, 48f);
    }

    [Fact]
    public void KFiresABulletThatAWallRemoves() {
        MainCntrl mc = InGame();
        GameObjectManager gom = mc.handleGom.GetGameObjectManager();
        Type(mc, "K");
        Frames(1);
        GameObjectWrapperUnity bullet = (GameObjectWrapperUnity)gom.GetGameObjects().Values.Single(g => g.GetTypeId() == MainCntrl.TYPE_BULLET);
        GameObject go = bullet.GetGO();
        Assert.Equal(bullet.GetId(), gom.GetNameToGameObjectId()[go.name]);
        Assert.Equal(1, mc.bulletsFired);
        Frames(10);
        // Uses the stub's == operator, under which a destroyed GameObject equals null.
        Assert.True(go == null);
        Assert.Equal(new[] { mc.playerCharGowu.GetId() }, gom.GetGameObjects().Keys);
        Assert.Single(gom.GetNameToGameObjectId());
    }

    [Fact]
    public void ABulletFiredIntoANearWallLeavesNothingBehind() {
        MainCntrl mc = InGame();
        Type(mc, "Vertical 1");
        Frames(35);
        // Engine.Call logs a script's exception through Debug.Log, which writes to Console, so
        // these frames run with Console.Out captured and the log is searched for Exception. The
        // finally block restores the console even if a frame throws.
        System.IO.TextWriter console = Console.Out;
        System.IO.StringWriter log = new System.IO.StringWriter();
        Console.SetOut(log);
        try {
            Type(mc, "Vertical 0", "K");
            Frames(5);
        } finally {
            Console.SetOut(console);
        }
        Assert.Equal(1, mc.bulletsFired);
        Assert.DoesNotContain("Exception", log.ToString());
        GameObjectManager gom = mc.handleGom.GetGameObjectManager();
        Assert.Equal(new[] { mc.playerCharGowu.GetId() }, gom.GetGameObjects().Keys);
        Assert.Single(gom.GetNameToGameObjectId());
    }

    [Fact]
    public void ExitReturnsToAClearedMainMenu() {
        MainCntrl mc = InGame();
        GameObject player = mc.playerCharGowu.GetGO();
        GameObject arena = mc.arena;
        // Health is lowered and a bullet is left in flight, so the exit has to restore health and
        // remove the bullet as well.
        mc.health = 50;
        Type(mc, "K", "Exit");
        Frames(20);
        AssertMainMenu(mc);
        Assert.True(player == null && arena == null);
        GameObjectManager gom = mc.handleGom.GetGameObjectManager();
        Assert.Empty(gom.GetGameObjects());
        Assert.Empty(gom.GetNetworkGameObjects());
        Assert.Empty(gom.GetNameToGameObjectId());
        Assert.Null(mc.handleGom.GetPlayerChar());
        Assert.Equal(MainCntrl.FULL_HEALTH, mc.health);
        Assert.False(mc.pauseGameAction || mc.isDead);
    }

    [Fact]
    public void HitsAreSentThreeABatchAndTheDeathRecordOnce() {
        MainCntrl mc = StartGame(false, 0);
        mc.playerId = 7;
        // Five hits are queued. The first serialization is expected to hold three records of
        // TOTAL_LENGTH, the second the last two hits followed by the death record at offset 2 *
        // len, and the third nothing, so the death record goes out only once.
        for (int i = 0; i < 5; i++) {
            mc.AppendBulletHit(new Hit(3, 7));
        }
        GameObjectManager gom = mc.handleGom.GetGameObjectManager();
        int len = GameObjectWrapperDefault.TOTAL_LENGTH;
        Assert.Equal(3 * len, gom.SerializeNetworkGameObjects().Length);
        Assert.Equal(25, mc.health);
        Assert.False(mc.isDead);

        byte[] last = gom.SerializeNetworkGameObjects();
        Assert.Equal(3 * len, last.Length);
        GameObjectWrapperDefault death = new GameObjectWrapperDefault();
        death.Deserialize(last.Skip(2 * len).ToArray());
        Assert.Equal(5, death.GetTypeId());
        Assert.Equal(7, death.GetPlayerId());
        Assert.True(mc.isDead);
        Assert.Empty(gom.SerializeNetworkGameObjects());
    }
}
