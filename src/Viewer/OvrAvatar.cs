/*
 * Managed mirrors of native avatar structures, enums and a callback delegate, used for interop
 * marshalling. The structs use sequential layout, so field order must match the native layout
 * exactly; reordering or inserting a field shifts every later offset. Native pointers are kept as
 * raw IntPtr values, not as managed arrays or objects. Flag enums combine bitwise, and most of the
 * other enums end in a Count member equal to the number of real values.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarBaseComponent
{
    public Vector3 basePosition;
    /// <summary>
    /// A native pointer kept as an IntPtr; IntPtr.Zero stands for a null pointer.
    /// </summary>
    public IntPtr renderComponent;
}

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarBodyComponent
{
    public ovrAvatarTransform leftEyeTransform;
    public ovrAvatarTransform rightEyeTransform;
    public ovrAvatarTransform centerEyeTransform;
    public IntPtr renderComponent;
};

/// <summary>
/// Bit flags One=1, Two=2, Three=4 and Joystick=8, so One|Joystick stored in buttonMask is 9.
/// </summary>
[Flags]
public enum ovrAvatarButton : int
{
    One = (1 << 0),
    Two = (1 << 1),
    Three = (1 << 2),
    Joystick = (1 << 3),
};

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarComponent
{
    public ovrAvatarTransform transform;
    public UInt32 renderPartCount;
    /// <summary>
    /// Points to an array of renderPartCount pointers, not to the parts themselves.
    /// </summary>
    public IntPtr /* ovrAvatarRenderPart** */ renderParts;
    /// <summary>
    /// Marshalled as a pointer to a null-terminated ANSI string, not as inline characters.
    /// </summary>
    [MarshalAs(UnmanagedType.LPStr)]
    public string name;
};

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarControllerComponent
{
    public ovrAvatarHandInputState inputState;
    public IntPtr renderComponent;
};

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarHandComponent
{
    public ovrAvatarHandInputState inputState;    
    public IntPtr renderComponent;
};


/// <summary>
/// Count is not a gesture; it equals 3, the number of real members.
/// </summary>
public enum ovrAvatarHandGesture
{
    Default = 0,
    GripSphere = 1,
    GripCube = 2,
    Count = 3
};

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarHandInputState
{
    public ovrAvatarTransform transform;
    public ovrAvatarButton buttonMask;
    public ovrAvatarTouch touchMask;
    public float joystickX;
    public float joystickY;
    public float indexTrigger;
    public float handTrigger;

    /// <summary>
    /// Marshalled as one byte, whereas default bool marshalling in structs uses four bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool isActive;
};

public enum ovrAvatarMaterialLayerBlendMode
{
    Add = 0,
    Multiply = 1,
    Count = 2
};

public enum ovrAvatarMaterialLayerSampleMode
{
    Color = 0,
    Texture = 1,
    TextureSingleChannel = 2,
    Parallax = 3,
    Count = 4
};

public enum ovrAvatarMaterialMaskType
{
    None = 0,
    Positional = 1,
    ViewReflection = 2,
    Fresnel = 3,
    Pulse = 4,
    Count = 5
};

[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMeshAssetData
{
    public UInt32 vertexCount;
    public IntPtr /* ovrAvatarMeshVertex* */ vertexBuffer;
    public UInt32 indexCount;
    public IntPtr /* uint16_t* */ indexBuffer;
    public ovrAvatarSkinnedMeshPose skinnedBindPose;
};

/// <summary>
/// Twelve floats followed by two inline arrays: 48 + 4 + 16 = 68 bytes per vertex when marshalled.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ovrAvatarMeshVertex
{
    public float x;
    public float y;
    public float z;
    public float nx;
    public float ny;
    public float nz;
    public float tx;
    public float ty;
    public float tz;
    public float tw;
    public float u;
    public float v;
    /// <summary>
    /// ByValArray with SizeConst 4 embeds four elements inline instead of a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public Byte[] blendIndices;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] blendWeights;
};

public enum ovrAvatarMessageType
{
	AvatarSpecification = 0,
	AssetLoaded = 1,
	Count = 2
};

/// <summary>
/// All is ~0, which is -1 with every bit set, so it includes Body, Hands, Base and any other bits.
/// </summary>
[Flags]
public enum ovrAvatarCapabilities : int
{
    Body  = (1 << 0),
    Hands = (1 << 1),
    Base  = (1 << 2),

    All = ~0
}

/// <summary>
/// Delegate for the asset-loaded callback, which receives an OvrAvatarAsset.
/// </summary>
public delegate void assetLoadedCallback(OvrAvatarAsset asset);

/// <summary>
/// Count takes the implicit value 4, the number of asset types before it.
/// </summary>
public enum ovrAvatarAssetType
{
    Mesh,
    Texture,
    Pose,
    Material,
    Count
};
