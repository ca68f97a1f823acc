using System;
using System.Runtime.InteropServices;

// Oculus Avatar SDK declarations the viewer's OvrAvatar.cs refers to (the SDK's own names and layouts).

/// <summary>Which controller parts the user touches (bits, as the native SDK reports them).</summary>
public enum ovrAvatarTouch : int
{
    One = (1 << 0),
    Two = (1 << 1),
    Joystick = (1 << 2),
    ThumbRest = (1 << 3),
    Index = (1 << 4),
    Pointing = (1 << 5),
    ThumbUp = (1 << 6),
};

/// <summary>The bind pose of a skinned avatar mesh: up to 64 joints with their parents and names.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarSkinnedMeshPose
{
    public UInt32 jointCount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public ovrAvatarTransform[] jointTransform;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public int[] jointParents;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public IntPtr[] jointNames;
}

/// <summary>An asset of an avatar (mesh, texture, material) loaded by the SDK, known by its id.</summary>
public class OvrAvatarAsset
{
    public UInt64 assetID;
}
