/*
 * Shakes this transform around the position and rotation saved by Shake. Each frame it adds random
 * offsets, and their size drops by shakeDecay until it reaches zero.
 */
using UnityEngine;

public class CameraShake : MonoBehaviour
{
    public float shakeDecay = 0.002f;
    public float intensity = 0.3f;

    private Vector3 originPosition;
    private Quaternion originRotation;
    private float shakeIntensity = 0f;

    void Update()
    {
        if (shakeIntensity > 0)
        {
            transform.position = originPosition + Random.insideUnitSphere * shakeIntensity;
            // Each quaternion component gets its own random offset of up to 0.2 times the current
            // intensity.
            transform.rotation = new Quaternion(
                originRotation.x + Random.Range(-shakeIntensity, shakeIntensity) * .2f,
                originRotation.y + Random.Range(-shakeIntensity, shakeIntensity) * .2f,
                originRotation.z + Random.Range(-shakeIntensity, shakeIntensity) * .2f,
                originRotation.w + Random.Range(-shakeIntensity, shakeIntensity) * .2f);
            // The decay is linear per frame and not time-scaled, so with the defaults 0.3 and
            // 0.002 a shake lasts about 150 frames.
            shakeIntensity -= shakeDecay;
        }
    }

    public void Shake()
    {
        originPosition = transform.position;
        originRotation = transform.rotation;
        shakeIntensity = intensity;
    }
}
