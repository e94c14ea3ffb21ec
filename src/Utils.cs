/*
 * Static helpers: logging through Debug.Log that can be switched off, and a calculation of the
 * fraction remaining.
 */
using System;
using UnityEngine;

public class Utils {
    
    public static bool LOGGING_ON = true;
    public static bool NETWORKING_ON = true;

    public static void wr (String s) {
        if (LOGGING_ON) {
            Debug.Log(s);
        }
    }
    
    public static float PrctOf(float val, float ofTotal)
    {
        // Returns the fraction of ofTotal left after val, so 25 of 100 gives 0.75; an ofTotal of
        // zero gives a non-finite float.
        return (ofTotal-val)/ofTotal;
    }
}
