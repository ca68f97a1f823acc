using UnityEngine;
using aux;

public class LocationController : MonoBehaviour
{
    public bool TurnOnForDebug = false;
    /// <summary>
    /// Made visible only after location tracking starts successfully.
    /// </summary>
    public GameObject LocationMarker;

    private bool trackingIsActive;

	/// <summary>
	/// Debug overlay that places a marker at the device's GPS position relative to the opened
	/// scene's site location. Scene load and close are hooked only when TurnOnForDebug is set at
	/// Start. On load, the site location and project shift are read into _sceneCenterLocation, and
	/// LocationService is asked to start tracking. A successful start shows the marker and sets
	/// trackingIsActive, which Update and OnGUI check every frame. Closing a scene only clears the
	/// flag.
	/// </summary>
	void Start () 
    {
        if (!TurnOnForDebug)
        {
            return;
        }

        SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
        SceneLoader.Instance.SceneClosed += SceneClosed;
	}

    private void SceneClosed()
    {
        trackingIsActive = false;
    }

    private void OnSceneLoaded()
    {
        GetSceneCenterLocation();
        Singleton<LocationService>.Instance.StartTrackingLocation(OnTrackingLocationStarted);
    }
	
    /// <summary>
    /// Returns early when the scene is not open or has no definition, leaving the previous center
    /// in place.
    /// </summary>
    void GetSceneCenterLocation()
    {
        if (SceneBuilder2.Instance == null || SceneBuilder2.Instance.IsOpened == false)
        {
            return;
        }

        var sd = SceneBuilder2.Instance.sceneDef;
        if (sd == null)
        {
            return;
        }

        var loc = sd.environment.siteLocation;
        var locSdhift = sd.project_location;

        _sceneCenterLocation = new LocationPosition(loc, locSdhift);
    }

    void OnTrackingLocationStarted(bool result)
    {
        if (!TurnOnForDebug)
        {
            return;
        }

        // A failed start keeps the marker and overlay off.
        trackingIsActive = result;
        if (result == true)
        {
            LocationMarker.SetActive(true);
        }
    }

    void Update()
    {
        // Moves the marker every frame to the device position mapped against the stored center.
        if (trackingIsActive && SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened)
        {
            LocationMarker.transform.position = Singleton<LocationService>.Instance.GetDeviceLocationOnScene(_sceneCenterLocation);
        }
    }

    /// <summary>
    /// Starts at 0,0,0, so Update and OnGUI have a center even when the scene lookup returned
    /// early.
    /// </summary>
    private LocationPosition _sceneCenterLocation = new LocationPosition(0d,0d,0d);

    void OnGUI()
    {
        if (!trackingIsActive)
        {
            return;
        }

        // Labels start at screen center and are stacked 30 pixels apart.
        Vector2 center = new Vector2(Screen.width, Screen.height) / 2;

        var posOnScene = Singleton<LocationService>.Instance.GetDeviceLocationOnScene(_sceneCenterLocation);
        GUI.Label(new Rect(center.x, center.y, 100, 20), "X: " + posOnScene.x);
        GUI.Label(new Rect(center.x, center.y+30, 100, 20), "z: " + posOnScene.z);

        GUI.Label(new Rect(center.x, center.y + 60, 250, 20), "sceneCenterLocation lat: " + _sceneCenterLocation.Latitude);
        GUI.Label(new Rect(center.x, center.y + 90, 250, 20), "sceneCenterLocation long: " + _sceneCenterLocation.Longtitude);
        GUI.Label(new Rect(center.x, center.y + 120, 250, 20), "sceneCenterLocation alt: " + _sceneCenterLocation.Altitude);

        GUI.Label(new Rect(center.x, center.y + 150, 250, 20), "sceneCenterLocation angle: " + _sceneCenterLocation.Angle);
        
    }
}
