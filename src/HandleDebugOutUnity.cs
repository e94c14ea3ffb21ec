/*
 * Routes library debug and error output to Utils.wr, prefixing errors.
 */
using com.elbedex.Eds3;

public class HandleDebugOutUnity : HandleDebugOut {

    public void wr(string s) {
        Utils.wr(s);
    }

    public void wrErr(string s) {
        Utils.wr("ERROR: " + s);
    }
}
