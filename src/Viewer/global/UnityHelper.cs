/// <summary>What Platform finds out about the engine at start-up: the texture format the GPU takes natively, and the runtime (desktop, mobile...).</summary>
public static class UnityHelper
{
    public static NativeTextureFormat nativeTextureFormat;
    public static vim.HostApp.Runtime Runtime;
}

/// <summary>The compressed texture format the scene streamer hands to the GPU: none (uncompressed), DXT (desktop) or PVRTC (iOS).</summary>
public enum NativeTextureFormat { NONE, DXT, PVRTC }
