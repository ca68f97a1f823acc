using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Makes and frees the textures the viewer creates at run time, keeping each under the name its maker
    /// gives, so the texture memory in use can be counted (GetTextureMemoryUsage) and listed (LogAll,
    /// CheckForChanges).
    /// </summary>
    public static class TextureHelper
    {
        static readonly Dictionary<Texture, string> tracked = new Dictionary<Texture, string>();
        static int lastCount;
        static long lastUsage;

        public static Texture2D CreateEmpty(string name, int width, int height, TextureFormat format, bool mipChain = false, bool linear = false)
        {
            return track(new Texture2D(width, height, format, mipChain, linear), name);
        }

        /// <summary>A texture of the image (PNG or JPEG) in data; null when data is no image.</summary>
        public static Texture2D CreateFromBytes(byte[] data, string name, bool mipChain, bool linear, bool noLongerReadable, FilterMode filterMode, TextureWrapMode wrapMode = TextureWrapMode.Clamp)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain, linear);
            if (data == null || !texture.LoadImage(data, noLongerReadable))
            {
                Object.Destroy(texture);
                return null;
            }
            texture.filterMode = filterMode;
            texture.wrapMode = wrapMode;
            return track(texture, name);
        }

        public static Texture2D CreateFromPixels(Color[] pixels, string name, int width, int height, TextureFormat format, bool mipChain, bool linear, bool noLongerReadable, FilterMode filterMode)
        {
            var texture = new Texture2D(width, height, format, mipChain, linear);
            texture.SetPixels(pixels);
            texture.Apply(mipChain, noLongerReadable);
            texture.filterMode = filterMode;
            return track(texture, name);
        }

        public static Sprite CreateSprite(Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        public static void DestroyTexture(this Texture texture)
        {
            if (texture == null)
                return;
            tracked.Remove(texture);
            Object.Destroy(texture);
        }

        /// <summary>A render target of the given size and format; create makes it at once.</summary>
        public static RenderTexture GetRenderTexture(string name, bool create, int width, int height, int depth = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1, RenderTextureMemoryless memoryless = RenderTextureMemoryless.None, VRTextureUsage vrUsage = VRTextureUsage.None)
        {
            var texture = new RenderTexture(width, height, depth, format, readWrite)
            {
                antiAliasing = antiAliasing,
                memorylessMode = memoryless,
                vrUsage = vrUsage,
            };
            if (create)
                texture.Create();
            return track(texture, name);
        }

        public static void ReleaseRenderTexture(RenderTexture texture)
        {
            if (texture == null)
                return;
            if (RenderTexture.active == texture)
                RenderTexture.active = null;
            texture.Release();
            DestroyTexture(texture);
        }

        /// <summary>The bytes of the tracked textures (4 a pixel, depth buffers at 4 a pixel more).</summary>
        public static long GetTextureMemoryUsage()
        {
            return tracked.Keys.Where(t => t != null).Sum(t => size(t));
        }

        /// <summary>Logs the count and memory of the tracked textures when they changed since the last check.</summary>
        public static void CheckForChanges()
        {
            long usage = GetTextureMemoryUsage();
            if (tracked.Count == lastCount && usage == lastUsage)
                return;
            Debug.LogFormat("Textures: {0} ({1} bytes), was {2} ({3} bytes)", tracked.Count, usage, lastCount, lastUsage);
            lastCount = tracked.Count;
            lastUsage = usage;
        }

        public static void LogAll()
        {
            var sb = new StringBuilder("Textures in use:");
            foreach (var pair in tracked.Where(p => p.Key != null))
                sb.AppendFormat("\n  {0}: {1}x{2}, {3} bytes", pair.Value, pair.Key.width, pair.Key.height, size(pair.Key));
            Debug.Log(sb.ToString());
        }

        static long size(Texture texture)
        {
            long pixels = (long)texture.width * texture.height;
            var rt = texture as RenderTexture;
            return rt != null && rt.depth > 0 ? pixels * 8 : pixels * 4;
        }

        static T track<T>(T texture, string name) where T : Texture
        {
            texture.name = name;
            tracked[texture] = name;
            return texture;
        }
    }
}
