/*
 * Extends the base manager's network serialization by appending fixed-length records to its byte
 * output. Pending bullet hits queued on the controller are drained, up to
 * MAX_BULLET_HITS_REPORTED_AT_ONCE per call (3 by default). Each one is reported to the controller
 * and serialized as a mode-5, type-4 record holding the shooter and target ids. Then, if the local
 * player's health is at or below zero and it is not yet marked dead, one mode-6, type-5 record is
 * appended. The controller is then flagged dead with a timestamp.
 */
using System.Collections.Generic;
using com.elbedex.Eds3.unity;

public class GameObjectManagerUnity : GameObjectManagerDefault {

    public static int MAX_BULLET_HITS_REPORTED_AT_ONCE = 3;

    private MainCntrl mainCntrl = null;

    public GameObjectManagerUnity(MainCntrl mc) {
        mainCntrl = mc;
    }

    public GameObjectManagerUnity() {
    }

    public MainCntrl GetMainCntrl() {
        return mainCntrl;
    }

    public void SetMainCntrl(MainCntrl mc) {
        mainCntrl = mc;
    }

    public override byte[] SerializeNetworkGameObjects() {
        byte[] ret_orig = base.SerializeNetworkGameObjects();

        byte[] ret_new = ret_orig;

        if (mainCntrl != null && mainCntrl.GetBulletHits().Count > 0) {
            int inCnt = 0;

            // Example: with 5 queued hits, inCnt is 3, the first three are removed here and the
            // other 2 wait for the next serialization call.
            if (mainCntrl.GetBulletHits().Count > MAX_BULLET_HITS_REPORTED_AT_ONCE) {
                inCnt = MAX_BULLET_HITS_REPORTED_AT_ONCE;
            } else {
                inCnt = mainCntrl.GetBulletHits().Count;
            }

            List<Hit> forHits = mainCntrl.GetBulletHits().GetRange(0, inCnt);
            mainCntrl.GetBulletHits().RemoveRange(0, inCnt);
            Utils.wr("Processed " + forHits.Count + " hits, " + mainCntrl.GetBulletHits().Count + " remaining.");

            GameObjectWrapperUnity gowu = null;
            // The buffer is sized assuming every serialized wrapper is TOTAL_LENGTH bytes, while
            // the copy below uses the actual dTmp length as its stride.
            byte[] data = new byte[GameObjectWrapperDefault.TOTAL_LENGTH * forHits.Count];
            byte[] dTmp;
            int totTmpData = 0;
            int inHitCnt = 0;
            foreach (Hit h in forHits) {
                mainCntrl.ReportHit(h);

                gowu = new GameObjectWrapperUnity();
                gowu.SetPlayerId(h.playerIdShooting);
                // The id of the player that was shot travels in the X field of the record.
                gowu.SetX(h.playerIdShot);
                gowu.SetMode(5);
                gowu.SetTypeId(4);

                dTmp = gowu.Serialize();
                System.Array.Copy(dTmp, 0, data, (inHitCnt * dTmp.Length), dTmp.Length);
                totTmpData += dTmp.Length;
                inHitCnt += 1;
            }
            Utils.wr("Wrote " + inHitCnt + " of " + forHits.Count + " hits with byte len: " + totTmpData);

            // Hit records go after the base bytes, so the base output stays unchanged at the
            // front.
            byte[] merge = new byte[ret_orig.Length + data.Length];
            System.Array.Copy(ret_orig, 0, merge, 0, ret_orig.Length);
            System.Array.Copy(data, 0, merge, ret_orig.Length, data.Length);
            Utils.wr("Orig byte array size: " + ret_orig.Length);
            Utils.wr("New byte array size: " + merge.Length);
            Utils.wr("Diff byte array size: " + (merge.Length - ret_orig.Length));

            ret_new = merge;
        }

        // The isDead check plus setting isDead below means the death record is appended on one
        // call only, not on every later serialization.
        if (mainCntrl != null && mainCntrl.isDead == false && mainCntrl.health <= 0) {
            byte[] merge = new byte[ret_new.Length + GameObjectWrapperDefault.TOTAL_LENGTH];
            byte[] data = null;
            GameObjectWrapperUnity gowu = new GameObjectWrapperUnity();
            gowu.SetPlayerId(mainCntrl.playerId);
            gowu.SetMode(6);
            gowu.SetTypeId(5);
            data = gowu.Serialize();
            System.Array.Copy(ret_new, 0, merge, 0, ret_new.Length);
            System.Array.Copy(data, 0, merge, ret_new.Length, data.Length);

            mainCntrl.isDead = true;
            mainCntrl.timeOfDeath = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();

            Utils.wr("Game Over!! You died, should redirect to a game over screen.");

            ret_new = merge;
        }

        return ret_new;
    }
}
