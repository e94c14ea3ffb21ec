/*
 * A time-driven value that is started, fed elapsed time, read, and stopped.
 */
using UnityEngine;

public interface SprenFrame
{
    void Stop();
    void StartTime(float timeStart);
    void UpdateTime(float timeDiff);
    float GetVal();
}
