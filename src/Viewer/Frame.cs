using UnityEngine;

/// <summary>
/// One moment of a recorded track (TrackingModel): the camera's pose and field of view at that time
/// and the sound samples that play from it until the next frame.
/// </summary>
public class Frame
{
    public double time;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public float fov;
    public float[] soundSamples;

    public Frame()
    {
    }

    public Frame(double time, Vector3 position, Quaternion rotation, float fov)
    {
        this.time = time;
        this.position = position;
        this.rotation = rotation;
        this.fov = fov;
    }
}
