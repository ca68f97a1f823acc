/*
 * Wraps Unity's Input.location. StartTrackingLocation runs a coroutine that starts the service,
 * waits up to 20 one-second polls while it initializes, and reports success or failure through the
 * callback. While the service runs, Update replaces location every frame with the latest fix.
 * GetDeviceLocationOnScene maps the difference between that fix and a given center into scene X
 * and Z, scaling degrees by the scene's bounding-box size. OnGUI prints the size and the fix while
 * the service runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using aux;

public class LocationService : MonoBehaviour
{
    /// <summary>
    /// Stays null until tracking first succeeds; GetDeviceLocationOnScene and OnGUI read it.
    /// </summary>
    private LocationPosition location;

    public void StartTrackingLocation(System.Action<bool> onTrackingStarted)
    {
        print("StartTrackingLocation");
        StartCoroutine(StartTracking(onTrackingStarted));
    }

    public void EndTrackingLocation()
    {
        print("EndTrackingLocation");
        // Stop is called only while the service is running.
        if (Input.location.status == LocationServiceStatus.Running)
        {
            Input.location.Stop();
        }
    }



    public Vector3 GetDeviceLocationOnScene(LocationPosition sceneCenterLocation)
    {
        Vector3 res;
        res = new Vector3();

        Vector3 sceneSize = GetSceneSize();
        // Example: a scene bounding-box height of 720 gives k1 = 2 scene units per degree, so a
        // longitude difference of 0.5 yields z = 1.
        double k1 = sceneSize.y/360d;
        double k2 = sceneSize.x/360d;
        Vector3 shift;
        // shift stays zero, so it adds nothing to x or z.
        shift = new Vector3();

        // Longitude is scaled by the scene's y size into z, and latitude by its x size into x; y
        // of the result stays 0.
        double z = (this.location.Longtitude - sceneCenterLocation.Longtitude) * k1 + shift.z;
        double x = (this.location.Latitude - sceneCenterLocation.Latitude) * k2 + shift.x;

        res.x = (float)x;
        res.z = (float)z;

        return res;
    }




    /// <summary>
    /// Returns a zero vector when no scene is open or its bounds are unavailable, which collapses
    /// every mapped position to the origin.
    /// </summary>
    private Vector3 GetSceneSize()
    {
        if (SceneBuilder.Instance == null || !SceneBuilder.Instance.IsOpened)
        {
            return Vector3.zero;
        }

        Vector3 minPt;
        Vector3 maxPt;
        if (!SceneBuilder.Instance.GetAaBbObjects(out minPt, out maxPt))
        {
            return Vector3.zero;
        }

        Vector3 src = minPt;
        // Size is simply max minus min of the scene's axis-aligned bounds.
        Vector3 size = maxPt - src;

        return size;
    }


    IEnumerator StartTracking(System.Action<bool> onTrackingStarted)
    {
        if (!Input.location.isEnabledByUser)
        {
            if (onTrackingStarted != null)
            {
                onTrackingStarted(false);
            }
            yield break;
        }

        // Unity's parameters are the desired accuracy and the update distance, both 1 metre here.
        Input.location.Start(1f,1f);

        // Polled once per second, so initialization gets at most about 20 seconds.
        int maxWait = 20;
        while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
        {
            yield return new WaitForSeconds(1);
            maxWait--;
        }

        // An exhausted counter is reported as a timeout, and that check comes before the Failed
        // check.
        if (maxWait < 1)
        {
            print("Timed out");
            if (onTrackingStarted != null)
            {
                onTrackingStarted(false);
            }
            yield break;
        }

        if (Input.location.status == LocationServiceStatus.Failed)
        {
            print("Unable to determine device location");
            if (onTrackingStarted != null)
            {
                onTrackingStarted(false);
            }
            yield break;
        }

        // The first fix is stored before the callback runs, so the caller can map a position right
        // away.
        location = new LocationPosition(Input.location.lastData);

        if (onTrackingStarted != null)
        {
            onTrackingStarted(true);
        }
    }

    void Update()
    {
        // When the service is not running, the last stored fix is kept.
        if (Input.location.status != LocationServiceStatus.Running)
        {
            return;
        }

        location = new LocationPosition(Input.location.lastData);
    }

    void OnGUI()
    {
        if (Input.location.status != LocationServiceStatus.Running)
        {
            return;
        }

        Vector2 center = new Vector2(Screen.width / 2, Screen.height / 2);

        var sceneSize = GetSceneSize();
        GUI.Label(new Rect(center.x, center.y - 150, 200, 20), "sceneSize z: " + sceneSize.z);
        GUI.Label(new Rect(center.x, center.y - 120, 200, 20), "sceneSize x: " + sceneSize.x);
        GUI.Label(new Rect(center.x, center.y - 90, 200, 20), "sceneSize y: " + sceneSize.y);

        GUI.Label(new Rect(center.x, center.y - 60, 200, 20), "Lat: " + location.Latitude);
        GUI.Label(new Rect(center.x, center.y - 30, 200, 20), "Long: " + location.Longtitude);
    }
}
