/*
 * Loads the project's shaders from asset bundles embedded in the assembly, choosing the bundle by
 * player platform: Linux, macOS, or Windows for anything else. Overlay and Foam share one lazy
 * load that runs on the first access of either getter. Sheet has its own bundle, flag and failure
 * reason. When a step fails, the shader stays null and the reason goes into Why or SheetWhy. Each
 * load writes a one-line result to Status and is never retried.
 */
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static class Shaders
    {
        /// <summary>
        /// Set before any work is done, so a failed load is not attempted again and later calls
        /// return the cached nulls.
        /// </summary>
        static bool loaded;
        static Shader overlay, foam;

        // null when it's all there; otherwise why this instance can't do its job
        // (no bundle for this platform, an old card, ...)
        internal static string Why { get; private set; }
        internal static Shader Overlay { get { Load(); return overlay; } }
        internal static Shader Foam { get { Load(); return foam; } }

        /// <summary>
        /// Returns true if the camera requests a depth texture or renders deferred, and false for a
        /// null camera.
        /// </summary>
        internal static bool DepthAvailable(Camera camera) => camera != null
            && ((camera.depthTextureMode & DepthTextureMode.Depth) != 0 || camera.actualRenderingPath == RenderingPath.DeferredShading);

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            var platform = Application.platform == RuntimePlatform.LinuxPlayer ? "linux"
                : Application.platform == RuntimePlatform.OSXPlayer ? "mac" : "win";
            // embedded so the folder holds one file and a bundle can never end up
            // missing or out of step with the tools it was built with
            using (var stream = typeof(Shaders).Assembly.GetManifestResourceStream("Dalvavo.shaders." + platform))
            {
                if (stream == null)
                {
                    Why = "this build has no shader bundle for " + platform;
                    return;
                }
                var bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked for, so this loops until the
                // buffer is full or the stream reports no more data.
                for (var read = 0; read < bytes.Length;)
                {
                    var n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                var bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null)
                {
                    Why = "the " + platform + " shader bundle didn't load (made for another Unity version?)";
                    return;
                }
                var all = bundle.LoadAllAssets<Shader>();
                // Unloading with false releases the bundle itself while keeping the shaders
                // already loaded from it.
                bundle.Unload(false);
                // Usable may overwrite Why, and foam is checked second, so its reason is the one
                // kept when both fail.
                overlay = Usable(all.FirstOrDefault(x => x.name == "Dalvavo/FlowOverlay"));
                foam = Usable(all.FirstOrDefault(x => x.name == "Dalvavo/Foam"));
                Status.Write($"shaders ({platform}, {SystemInfo.graphicsDeviceType}): flow overlay {(overlay != null ? "ready" : "missing")}, foam {(foam != null ? "ready" : "missing")}" + (Why != null ? "; " + Why : ""));
            }
        }

        /// <summary>
        /// Passes the shader through only when it exists and the current graphics device supports
        /// it; otherwise it records the reason and returns null.
        /// </summary>
        static Shader Usable(Shader shader)
        {
            if (shader == null) { Why = "a shader is missing from the bundle"; return null; }
            if (!shader.isSupported) { Why = $"this graphics card ({SystemInfo.graphicsDeviceType}) can't run {shader.name}"; return null; }
            return shader;
        }

        static bool sheetLoaded;
        static Shader sheet;
        internal static string SheetWhy { get; private set; }

        internal static Shader Sheet
        {
            get
            {
                // Uses the same once-only pattern as Load, with a flag of its own so a sheet
                // failure doesn't affect Overlay or Foam.
                if (sheetLoaded) return sheet;
                sheetLoaded = true;
                var platform = Application.platform == RuntimePlatform.LinuxPlayer ? "linux"
                    : Application.platform == RuntimePlatform.OSXPlayer ? "mac" : "win";
                using (var stream = typeof(Shaders).Assembly.GetManifestResourceStream("Dalvavo.sheet." + platform))
                {
                    if (stream == null)
                    {
                        SheetWhy = "this build has no sheet bundle for " + platform;
                        return null;
                    }
                    var bytes = new byte[stream.Length];
                    for (var read = 0; read < bytes.Length;)
                    {
                        var n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    var bundle = AssetBundle.LoadFromMemory(bytes);
                    if (bundle == null)
                    {
                        SheetWhy = "the " + platform + " sheet bundle didn't load (made for another Unity version?)";
                        return null;
                    }
                    var shader = bundle.LoadAllAssets<Shader>().FirstOrDefault(x => x.name == "Dalvavo/Sheet");
                    bundle.Unload(false);
                    // A missing shader is reported before an unsupported one; a null reason means
                    // the shader is usable, and only then is it kept.
                    SheetWhy = shader == null ? "the sheet shader is missing from its bundle"
                        : !shader.isSupported ? $"this graphics card ({SystemInfo.graphicsDeviceType}) can't run {shader.name}"
                        : null;
                    sheet = SheetWhy == null ? shader : null;
                    Status.Write($"sheet shader ({platform}, {SystemInfo.graphicsDeviceType}): {(sheet != null ? "ready" : SheetWhy)}");
                    return sheet;
                }
            }
        }
    }
}
