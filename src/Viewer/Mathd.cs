using System;

/// <summary>Math helpers on doubles (Mathf's counterparts for double-precision geometry).</summary>
public static class Mathd
{
    public static double Min(double a, double b) { return a < b ? a : b; }
    public static double Max(double a, double b) { return a > b ? a : b; }
    public static double Abs(double a) { return Math.Abs(a); }
    public static double Clamp(double value, double min, double max) { return value < min ? min : (value > max ? max : value); }
}
