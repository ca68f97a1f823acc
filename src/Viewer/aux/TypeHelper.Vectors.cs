using UnityEngine;

namespace aux
{
    public static partial class TypeHelper
    {
        /// <summary>An issue's or viewpoint's vector (vim) as the engine's.</summary>
        public static Vector3 ToV3(this vim.Vector3 v) { return v == null ? Vector3.zero : new Vector3(v.x, v.y, v.z); }
        public static Vector3 toUnity(this vim.Vector3 v) { return v.ToV3(); }

        /// <summary>The engine's vector as an issue's (vim) one.</summary>
        public static vim.Vector3 ToMrkrV3(this Vector3 v) { return new vim.Vector3 { x = v.x, y = v.y, z = v.z }; }
        public static vim.Vector3 ToVimVector3(this Vector3 v) { return v.ToMrkrV3(); }
        public static vim.Vector3d ToVimVector3d(this Vector3 v) { return new vim.Vector3d { x = v.x, y = v.y, z = v.z }; }

        /// <summary>An issue's point on a sheet (vim) as the engine's, and back.</summary>
        public static Vector2 ToV2(this vim.SMarker.Vector2 v) { return new Vector2(v.x, v.y); }
        public static vim.SMarker.Vector2 ToMrkrV2(this Vector2 v) { return new vim.SMarker.Vector2 { x = v.x, y = v.y }; }

        /// <summary>
        /// The engine's vector on the model's own axes (z up, x mirrored: the swap weather.Sun makes the
        /// other way; the swap is its own inverse).
        /// </summary>
        public static Vector3 ConvertToNative(Vector3 v) { return new Vector3(-v.x, v.z, v.y); }
    }
}
