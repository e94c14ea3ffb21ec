/// <summary>
/// Pairs shooter and shot player ids, -1 when unset, with per-hit value and damage constants.
/// </summary>
public class Hit {

    public static int ONE_HIT_VALUE = 25;
    public static int ONE_HIT_DAMAGE = 25;

    public int playerIdShooting = -1;
    public int playerIdShot = -1;

    public Hit() {
    }

    public Hit(int shooting, int shot) {
        this.playerIdShooting = shooting;
        this.playerIdShot = shot;
    }
}
