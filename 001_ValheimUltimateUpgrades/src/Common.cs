using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimUltimateUpgrades
{
    /// <summary>
    /// Gives a UI panel a rounded, sliced background sprite and a one-pixel outline in the given
    /// colour.
    /// </summary>
    internal static class IdolSkin
    {
        /// <summary>
        /// Built once on first use and shared by every panel this class styles.
        /// </summary>
        private static Sprite rounded;

        internal static void Frame(GameObject go, Color border)
        {
            Image image = go.GetComponent<Image>();
            // Without an Image nothing is changed, and no Outline is added either.
            if (!image) return;
            if (!rounded)
            {
                Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                texture.name = "VUU_RoundedPanel"; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                const float radius = 7f;
                Color[] pixels = new Color[32 * 32];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // Horizontal distance into a corner's curve; it is 0 along straight edges.
                    // With radius 7, x=0 gives 6.5 and x=16 gives 0.
                    float dx = Mathf.Max(radius - (x + .5f), Mathf.Max(x + .5f - (32 - radius), 0));
                    float dy = Mathf.Max(radius - (y + .5f), Mathf.Max(y + .5f - (32 - radius), 0));
                    // Alpha is 1 inside the curve and fades over about one pixel at the arc.
                    // Corner pixel (0,0) has distance 9.19, so its alpha is 7-9.19+0.5, clamped to
                    // 0.
                    pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + .5f));
                }
                // Apply(false, true) skips mipmaps and releases the CPU copy, so the pixels cannot
                // be read back later. Surviving scene loads keeps the cached sprite usable.
                texture.SetPixels(pixels); texture.Apply(false, true); Object.DontDestroyOnLoad(texture);
                // An 8-pixel border on every side covers the 7-pixel corner radius, so slicing
                // stretches only the middle and the corners keep their shape.
                rounded = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
                Object.DontDestroyOnLoad(rounded);
            }
            image.sprite = rounded; image.type = Image.Type.Sliced;
            // Reuses an existing Outline, so repeated calls do not stack outlines.
            Outline outline = go.GetComponent<Outline>() ?? go.AddComponent<Outline>();
            outline.effectColor = border; outline.effectDistance = new Vector2(1, -1); outline.useGraphicAlpha = true;
        }
    }

    /// <summary>
    /// Finds types in an allow-listed set of optional assemblies by name, without a compile-time
    /// reference. Hits and misses are both cached.
    /// </summary>
    internal static class OptionalTypes
    {
        /// <summary>
        /// Guards both dictionaries and the counter, because AssemblyLoad can fire on any thread.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Type> Cache = new Dictionary<string, Type>(StringComparer.Ordinal);
        internal static int TypeQueries;
        static OptionalTypes()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            // Subscribing before the scan means an assembly that loads in between is not missed.
            // Seeing the same assembly twice is harmless because Register ignores repeats.
            domain.AssemblyLoad += Loaded;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) Register(assembly);
        }
        private static bool Supported(string name)
        {
            // Only these names are ever registered. Lookups for any other assembly return null
            // without touching the cache.
            return name == "SeneaL-UI" || name == "BepInEx.ConfigDrawers" || name == "PathOfValheiman";
        }
        private static void Register(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            if (!Supported(name)) return;
            lock (Gate)
            {
                Assembly existing;
                if (Assemblies.TryGetValue(name, out existing) && ReferenceEquals(existing, assembly)) return;
                Assemblies[name] = assembly;
                List<string> stale = new List<string>();
                // A different assembly under the same name drops that name's cached entries,
                // including cached nulls, so a type missing earlier can now be found. The trailing
                // "|" stops one name from matching another name that starts with it.
                foreach (string key in Cache.Keys) if (key.StartsWith(name + "|", StringComparison.Ordinal)) stale.Add(key);
                foreach (string key in stale) Cache.Remove(key);
            }
        }
        internal static Type Find(string assemblyName, string fullName)
        {
            if (!Supported(assemblyName)) return null;
            lock (Gate)
            {
                string key = assemblyName + "|" + fullName;
                Type cached;
                if (Cache.TryGetValue(key, out cached)) return cached;
                Type result = null;
                Assembly assembly;
                if (Assemblies.TryGetValue(assemblyName, out assembly))
                {
                    // throwOnError is false, so a missing type gives null. The catches cover
                    // failures while loading the type's dependencies.
                    try { TypeQueries++; result = assembly.GetType(fullName, false, false); }
                    catch (TypeLoadException) { }
                    catch (FileNotFoundException) { }
                    catch (FileLoadException) { }
                    catch (BadImageFormatException) { }
                }
                // Misses are cached too, so repeated lookups skip reflection until the assembly is
                // registered again.
                Cache[key] = result;
                return result;
            }
        }
        private static void Loaded(object sender, AssemblyLoadEventArgs args) { Register(args.LoadedAssembly); }
    }
}
