/*
 * Produces a value that steps up by incAmount every incEverySec of accumulated time. Optional
 * limits on duration, index or value reset it through Stop. With the defaults, the value starts at
 * 2 and rises to 4 after 0.1 seconds.
 */
using UnityEngine;

public class SprenIncrement : SprenFrame
{
    public float incEverySec = 0.1f;
    public float incAmount = 2f;

    public float timeDur = 0f;
    public float timeIntervalDur = 0f;
    public float timeStart = 0f;
    public int index = 1;

    public bool started = false;

    /// <summary>
    /// A duration limit applies only when it is above zero, so -1 disables it.
    /// </summary>
    public float timeDurMax = -1f;
    public bool indexMaxOn = false;
    public int indexMax = 0;
    public bool valueMaxOn = false;
    public float valueMax = 0f;

    public SprenIncrement ()
    {
    }

    public SprenIncrement (float IncEverySec, float IncAmount)
    {
        this.incEverySec = IncEverySec;
        this.incAmount = IncAmount;
    }
    
    /// <summary>
    /// Gets the value including current index state.
    /// </summary>
    public float GetVal()
    {
        // index starts at 1, so the value is incAmount before any interval has passed.
        return index * this.incAmount;
    }

    public void Stop()
    {
        started = false;
        timeStart = 0f;
        timeDur = 0f;
        index = 1;
        timeIntervalDur = 0f;
    }

    public void StartTime(float inTimeStart)
    {
        this.started = true;
        this.timeStart = inTimeStart;
        this.timeDur = 0f;
        this.index = 1;
        this.timeIntervalDur = 0f;
    }

    public void UpdateTime(float timeDiff)
    {
        timeDur += timeDiff;
        timeIntervalDur += timeDiff;
        // At most one step is taken per call, and any excess time is discarded. A 0.25-second
        // timeDiff with incEverySec 0.1 still adds only 1 to index.
        if (timeIntervalDur >= incEverySec)
        {
            timeIntervalDur = 0f;
            index++;
        }

        if (timeDurMax > 0 && timeDur >= timeDurMax)
        {
            // Stop resets index to 1, so once a limit is reached GetVal returns incAmount again.
            // UpdateTime does not check started, so calls after stopping keep counting.
            Stop();
        }
        if (indexMaxOn && index >= indexMax)
        {
            Stop();
        }
        if (valueMaxOn && GetVal() >= valueMax)
        {
            Stop();
        }
    }
}
