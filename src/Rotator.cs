using UnityEngine;

public class Rotator : MonoBehaviour
{
    public int rotationSpeed;

    // Update is called once per frame
    void Update()
    {
        // rotationSpeed is whole degrees per second about the object's own Y axis.
        transform.Rotate(new Vector3(0, rotationSpeed, 0) * Time.deltaTime);
    }
}
