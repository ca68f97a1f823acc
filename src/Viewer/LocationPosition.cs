/*
 * Position value: latitude, longitude, altitude and an angle, built from a device LocationInfo,
 * from a site location plus a project shift, or from raw numbers. Every constructor goes through
 * InitLocationPosition, which resets Angle to 0, so the site constructor has to set Angle after
 * that call.
 */
using UnityEngine;
using vim;

public class LocationPosition
{
    public double Latitude { get; private set; }
    public double Longtitude { get; private set; }
    public double Altitude { get; private set; }
    public double Angle { get; private set; }
    public double ShiftAngle { get; private set; }
    /// <summary>
    /// Public mutable field holding the project shift; it stays zero unless a shift is given.
    /// </summary>
    public Vector3 shiftFromCenter = Vector3.zero;

    public LocationPosition(LocationInfo location)
    {
        InitLocationPosition(location.latitude, location.longitude, location.altitude);
    }
    public LocationPosition(SiteLocation location, SProjectLocation locationShift)
    {
        // A null site location leaves every value at zero, including the shift.
        if (location == null)
        {
            DebugConsole.LogWarning("empty location");
            return;
        }
       
        InitLocationPosition(location.Latitude, location.Longitude, 0);

        // Must come after InitLocationPosition, which would otherwise reset it to 0.
        Angle = location.Angle;
        DebugConsole.LogWarning("GEO position lat: {0} lon: {1} alt: {2}", Latitude, Longtitude, Altitude);
        // Without a shift, shiftFromCenter and ShiftAngle stay zero.
        if (locationShift == null)
        {
            return;
        }
        // EastWest maps to x, NorthSouth to y and Elevation to z.
        shiftFromCenter.x = (float)locationShift.EastWest;
        shiftFromCenter.y = (float)locationShift.NorthSouth;
        shiftFromCenter.z = (float)locationShift.Elevation;
        ShiftAngle = locationShift.Angle;
        DebugConsole.LogWarning("shiftFromCenter x: {0} y: {1} z: {2} Angle : {3}", shiftFromCenter.x, shiftFromCenter.y, shiftFromCenter.z, ShiftAngle);
    }

    public LocationPosition(double latitude, double longtitude)
    {
        InitLocationPosition(latitude, longtitude, 0);
    }

    public LocationPosition(double latitude, double longtitude, double altitude)
    {   
        InitLocationPosition(latitude, longtitude, altitude);
    }

    private void InitLocationPosition(double latitude, double longtitude, double altitude)
    {
        Latitude = latitude;
        Longtitude = longtitude;
        Altitude = altitude;

        Angle = 0;
    }
}
