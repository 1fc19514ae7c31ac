// Stand-in for Unity's Graphics, QualitySettings, Screen, SystemInfo, ScreenCapture and AsyncGPUReadback: plain values and a blank (black) screen; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace Unity.Collections
{
    /// <summary>A block of values handed back by a GPU readback.</summary>
    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] items) { this.items = items; }
        public T[] ToArray() => (T[])items.Clone();
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static partial class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width => w;
        public static int height => h;
        public static FullScreenMode fullScreenMode { get => mode; set => mode = value; }

        /// <summary>The display's modes: the common 16:9 sizes up to its own 1920x1080.</summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1366, height = 768 },
            new Resolution { width = 1600, height = 900 }, new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            w = width; h = height; mode = fullscreenMode;
        }
    }

    /// <summary>The HDRP template's quality levels, High Fidelity by default.</summary>
    public static partial class QualitySettings
    {
        static readonly string[] levels = { "HDRP Performant", "HDRP Balanced", "HDRP High Fidelity" };
        static int level = 2;

        public static string[] names => (string[])levels.Clone();
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < levels.Length) level = index;
        }
    }

    public static partial class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static bool graphicsUVStartsAtTop => false;

        /// <summary>This machine's id (/etc/machine-id), or a hash of its name where there is none.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                try { var id = File.ReadAllText("/etc/machine-id").Trim(); if (id.Length > 0) return id; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                using var sha = System.Security.Cryptography.SHA1.Create();
                return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
            }
        }
    }

    public static partial class ScreenCapture
    {
        static readonly Dictionary<(int, int), byte[]> blank = new Dictionary<(int, int), byte[]>();

        /// <summary>Writes the (blank) screen as a PNG and, beside it, &lt;file&gt;.txt with the text OnGUI drew in the last frame.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int s = Math.Max(1, superSize), w = Screen.width * s, h = Screen.height * s;
            if (!blank.TryGetValue((w, h), out var png))
            {
                blank.Clear();
                blank[(w, h)] = png = ImageConversion.StandInPng(new byte[w * h * 3], w, h, 3);
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, png);
            File.WriteAllText(filename + ".txt", UnityEngine.StandIn.ScreenText.Render());
        }

        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var t = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
            Array.Fill(t.StandInPixels, Color.black);
            return t;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A readback that completed as it was asked for, holding the texture's blank (black) pixels.</summary>
    public partial struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height) : this()
        {
            this.data = data; this.width = width; this.height = height;
        }

        public bool hasError => data == null;
        public int width { get; }
        public int height { get; }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray());
    }

    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            int w = Math.Max(1, src.width >> mipIndex), h = Math.Max(1, src.height >> mipIndex);
            int bpp = dstFormat == TextureFormat.RGB24 ? 3 : dstFormat == TextureFormat.RGBAFloat ? 16 : dstFormat == TextureFormat.RGBAHalf ? 8 : dstFormat == TextureFormat.Alpha8 ? 1 : 4;
            var bytes = new byte[w * h * bpp];
            if (bpp == 4)
                for (int i = dstFormat == TextureFormat.ARGB32 ? 0 : 3; i < bytes.Length; i += 4) bytes[i] = 255;
            var req = new AsyncGPUReadbackRequest(bytes, w, h);
            callback?.Invoke(req);
            return req;
        }
    }

    public delegate float PerformDynamicRes();
    public enum DynamicResScalePolicyType { ReturnsPercentage = 0, ReturnsMinMaxLerpFactor = 1 }

    /// <summary>Keeps the game's scaler; the current scale is what it answers, as a fraction of the screen.</summary>
    public partial class DynamicResolutionHandler
    {
        static PerformDynamicRes scaler;
        static DynamicResScalePolicyType policy;

        public static DynamicResolutionHandler instance { get; } = new DynamicResolutionHandler();

        public static void SetDynamicResScaler(PerformDynamicRes scaler, DynamicResScalePolicyType scalerType = DynamicResScalePolicyType.ReturnsMinMaxLerpFactor)
        {
            DynamicResolutionHandler.scaler = scaler;
            policy = scalerType;
        }

        public float GetCurrentScale()
        {
            if (scaler == null) return 1f;
            float v = scaler();
            return Mathf.Clamp01(policy == DynamicResScalePolicyType.ReturnsPercentage ? v / 100f : v);
        }
    }
}
