// Stand-in for UnityEngine's rendering: textures held as RGBA32 bytes (bottom row first, as Unity keeps them),
// cameras whose render fills their target with plain pixels, Graphics.Blit, GPU readback, JPG/PNG through
// StbImageWriteSharp and StbImageSharp, renderers and a physics scene that holds no colliders.
using System;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>RGBA32 pixels, bottom row first.</summary>
        internal byte[] Pixels;
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new byte[w * h * 4]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// format and mipChain are ignored: storage is always four bytes per pixel with no mip
        /// levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        public Color32[] GetPixels32()
        {
            var c = new Color32[width * height];
            for (int i = 0; i < c.Length; i++) c[i] = new Color32(Pixels[i * 4], Pixels[i * 4 + 1], Pixels[i * 4 + 2], Pixels[i * 4 + 3]);
            return c;
        }
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < width * height; i++)
            { Pixels[i * 4] = colors[i].r; Pixels[i * 4 + 1] = colors[i].g; Pixels[i * 4 + 2] = colors[i].b; Pixels[i * 4 + 3] = colors[i].a; }
        }
        public byte[] GetRawTextureData() => (byte[])Pixels.Clone();
        public void LoadRawTextureData(byte[] data) => Array.Copy(data, Pixels, Math.Min(data.Length, Pixels.Length));
        public void LoadRawTextureData(NativeArray<byte> data) => LoadRawTextureData(data.ToArray());
        /// <summary>Copies from RenderTexture.active; y counts from the bottom, as in Unity.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture, nothing is copied. Unity reads from the screen in
            // that case.
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= src.width || sy >= src.height || dx >= width || dy >= height) continue;
                    Array.Copy(src.Pixels, (sy * src.width + sx) * 4, Pixels, (dy * width + dx) * 4, 4);
                }
        }
        /// <summary>
        /// Does nothing, because Pixels is the only copy of the image. In Unity, Apply uploads
        /// changes made on the CPU to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { Resize(width, height); }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public static class Graphics
    {
        /// <summary>Nearest-neighbour copy of one texture onto another of any size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null source or destination copies nothing here. Unity blits to the screen when
            // dest is null. No material or filtering is applied; each target pixel takes the
            // source pixel at its scaled coordinates.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Array.Copy(source.Pixels, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 66f;
        public int cullingMask { get; set; } = ~0;
        public float nearClipPlane { get; set; } = 0.05f;
        public float farClipPlane { get; set; } = 400f;
        public static Camera main { get; set; }

        /// <summary>Renders plain pixels into the target: a colour that drifts with time and the camera's
        /// position, with a light band that moves down the picture, so successive frames differ.</summary>
        public void Render()
        {
            // No scene is drawn, only the pattern described above. With no target texture it
            // returns at once, whereas Unity's Camera.Render would draw to the screen.
            RenderTexture t = targetTexture;
            if (t == null) return;
            float phase = Time.unscaledTime;
            Vector3 p = transform.position;
            byte r = (byte)(128 + 100 * Mathf.Sin(phase + p.x)), g = (byte)(128 + 100 * Mathf.Sin(phase * 0.7f + p.z)), b = (byte)(128 + 100 * Mathf.Cos(phase * 0.3f));
            int band = (int)(Mathf.Repeat(phase * 40f, t.height));
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    int i = (y * t.width + x) * 4;
                    bool lit = Math.Abs(y - band) < t.height / 16;
                    t.Pixels[i] = lit ? (byte)240 : r; t.Pixels[i + 1] = lit ? (byte)240 : (byte)((g + x) & 255); t.Pixels[i + 2] = b; t.Pixels[i + 3] = 255;
                }
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at true, whatever platform this runs on.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    public static class ImageConversion
    {
        static byte[] TopDown(byte[] rgba, int w, int h)
        {
            var flipped = new byte[w * h * 4];
            for (int y = 0; y < h; y++) Array.Copy(rgba, y * w * 4, flipped, (h - 1 - y) * w * 4, w * 4);
            return flipped;
        }

        /// <summary>
        /// format and rowBytes are ignored. The array is taken as tightly packed four-byte pixels,
        /// bottom row first, and is flipped before encoding.
        /// </summary>
        public static byte[] EncodeArrayToJPG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDown(array, (int)width, (int)height), (int)width, (int)height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) =>
            EncodeArrayToJPG(tex.Pixels, GraphicsFormat.R8G8B8A8_SRGB, (uint)tex.width, (uint)tex.height, 0, quality);
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDown(tex.Pixels, tex.width, tex.height), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        /// <summary>Decodes JPG or PNG bytes into the texture, resizing it; false for bytes that aren't an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Resize(img.Width, img.Height);
                Array.Copy(TopDown(img.Data, img.Width, img.Height), tex.Pixels, tex.Pixels.Length);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 position => transform.position;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>The stand-in world has no colliders, so every cast passes freely.</summary>
    public static class Physics
    {
        /// <summary>
        /// Always false: nothing is ever reported as blocking the line.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => false;
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        { hit = default; return false; }
        /// <summary>Every live collider whose object stands within the radius; the stand-in has no shapes.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Collider>()
                .Where(c => (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();
    }

    public class Renderer : Component
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool enabled { get; set; } = true;
    }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;
        public bool hasError => Data == null;
        public bool done => true;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>((T[])(object)Data);
    }

    /// <summary>Reads the texture at once and calls back before returning.</summary>
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// format and mipIndex are ignored. The callback receives a copy of the stored bytes as
        /// they are.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat format, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest { Data = src?.Pixels == null ? null : (byte[])src.Pixels.Clone() };
            callback?.Invoke(req);
            return req;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8 }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;
        public NativeArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] => _items[i];
        public void CopyTo(T[] dest) => Array.Copy(_items, dest, Math.Min(_items.Length, dest.Length));
        public T[] ToArray() => (T[])_items.Clone();
    }
}
