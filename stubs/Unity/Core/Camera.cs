// Stand-in for the engine: Camera with a real perspective or orthographic projection over the Screen size
// (or its target texture), and ScreenCapture writing a blank PNG of the screen's size.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly System.Collections.Generic.List<Camera> s_All = new System.Collections.Generic.List<Camera>();

        public Camera()
        {
            s_All.Add(this);
        }

        internal static void ResetStatics()
        {
            s_All.Clear();
            Rendering.RenderPipelineManager.ResetStatics();
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        private float? m_Aspect;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        // The enabled camera tagged MainCamera, or null.
        public static Camera main
        {
            get
            {
                s_All.RemoveAll(c => c.m_Destroyed);
                foreach (var cam in s_All)
                    if (cam.m_GameObject != null && cam.enabled && cam.m_GameObject.tag == "MainCamera" && cam.m_GameObject.activeInHierarchy) return cam;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                s_All.RemoveAll(c => c.m_Destroyed);
                return s_All.FindAll(c => c.m_GameObject != null && c.isActiveAndEnabled).ToArray();
            }
        }

        private Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        private void HalfExtents(float depth, out float halfW, out float halfH)
        {
            halfH = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * depth;
            halfW = halfH * aspect;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToCamera(position);
            HalfExtents(v.z, out float halfW, out float halfH);
            return new Vector3(0.5f + v.x / (2f * halfW), 0.5f + v.y / (2f * halfH), v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            var rot = transform.rotation;
            if (orthographic)
            {
                HalfExtents(1f, out float halfW, out float halfH);
                var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, nearClipPlane);
                return new Ray(transform.position + rot * local, rot * Vector3.forward);
            }
            HalfExtents(1f, out float w, out float h);
            var dir = new Vector3((position.x - 0.5f) * 2f * w, (position.y - 0.5f) * 2f * h, 1f);
            return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, 0f));
    }

    public static class ScreenCapture
    {
        // Writes a blank (opaque black) PNG of the screen's size.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        /// <summary>
        /// Writes at once and only a black image; Unity captures the rendered frame and writes the
        /// file at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            try
            {
                int scale = Math.Max(1, superSize);
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, Png.Blank(Screen.width * scale, Screen.height * scale));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    internal static class Png
    {
        internal static byte[] Blank(int width, int height)
        {
            var raw = new byte[(width * 3 + 1) * height];
            for (int y = 0; y < height; y++) raw[y * (width * 3 + 1)] = 0;
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13];
                WriteInt(ihdr, 0, width);
                WriteInt(ihdr, 4, height);
                ihdr[8] = 8;
                ihdr[9] = 2;
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteInt(len, 0, data.Length);
            s.Write(len, 0, 4);
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(typeBytes, 0xFFFFFFFFu);
            crc = Crc(data, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            WriteInt(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        private static uint[] s_Table;

        private static uint Crc(byte[] data, uint crc)
        {
            if (s_Table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_Table = t;
            }
            foreach (var b in data) crc = s_Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        // Width and height from a PNG file's header, or false.
        internal static bool ReadSize(string path, out int width, out int height)
        {
            width = height = 0;
            try
            {
                using (var f = File.OpenRead(path))
                {
                    var head = new byte[24];
                    if (f.Read(head, 0, 24) < 24 || head[0] != 137 || head[1] != 80 || head[2] != 78 || head[3] != 71) return false;
                    width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                    height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                    return width > 0 && height > 0;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    // Looks in the Resources folder beside the program: a file whose name without extension matches the path
    // gives a blank asset of the asked type, otherwise null.
    public static class Resources
    {
        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        private static string FindFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full);
            string stem = Path.GetFileName(full);
            if (dir == null || !Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir))
            {
                if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (Path.GetFileNameWithoutExtension(file) == stem) return file;
            }
            return null;
        }

        private static GameObject s_TemplateRoot;
        private static readonly System.Collections.Generic.Dictionary<(string, Type), Object> s_Loaded = new System.Collections.Generic.Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        // The same asset for the same path and type while it lives.
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Loaded.TryGetValue((path, systemTypeInstance), out var known) && Object.IsAlive(known)) return known;
            var loaded = LoadFile(path, systemTypeInstance);
            if ((object)loaded != null) s_Loaded[(path, systemTypeInstance)] = loaded;
            return loaded;
        }

        private static Object LoadFile(string path, Type systemTypeInstance)
        {
            string file = FindFile(path);
            if (file == null) return null;
            string name = Path.GetFileNameWithoutExtension(file);
            Object result;
            if (systemTypeInstance == typeof(Texture2D) || systemTypeInstance == typeof(Texture))
            {
                // Pixels are never read: the texture only takes the PNG's size, or 4x4 when the
                // file is no PNG; Unity loads the image itself.
                if (!Png.ReadSize(file, out int w, out int h)) { w = 4; h = 4; }
                result = new Texture2D(w, h);
            }
            else if (systemTypeInstance == typeof(GameObject))
            {
                if (!Object.IsAlive(s_TemplateRoot))
                {
                    s_TemplateRoot = new GameObject("Resources (templates)");
                    s_TemplateRoot.SetActive(false);
                }
                // A prefab loads as an empty GameObject under an inactive template root; Unity
                // gives the prefab with its components and children.
                var go = new GameObject(name);
                go.transform.SetParent(s_TemplateRoot.transform, false);
                result = go;
            }
            else if (systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object)) result = new TextAsset(File.ReadAllText(file));
            else if (systemTypeInstance == typeof(Font)) result = new Font(name);
            else if (systemTypeInstance == typeof(Shader)) result = Shader.Find(name);
            else if (systemTypeInstance == typeof(Material)) result = new Material(Shader.Find("Standard"));
            else if (systemTypeInstance == typeof(Mesh)) result = new Mesh();
            else return null;
            result.name = name;
            return result;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any font name gives a font here and any other type gives null, while Unity also
            // supplies built-in meshes and other assets.
            if (typeof(T) == typeof(Font)) return (T)(Object)new Font(Path.GetFileNameWithoutExtension(path));
            return null;
        }
    }
}
