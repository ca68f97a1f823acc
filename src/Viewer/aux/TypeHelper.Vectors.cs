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
    }
}
