/*
 * Finds types inside a short, fixed list of optional add-on assemblies by name, and returns null
 * when an add-on or type is absent. Assemblies are registered from those already loaded when the
 * class starts and from later load events. Find caches each result, misses included, under an
 * "assembly|type" key. Registering a new assembly instance clears that assembly's entries, so the
 * next lookup searches again. Every dictionary access happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimUltimateUpgrades
{
    internal static class OptionalTypes
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Assembly> Assemblies =
            new Dictionary<string, Assembly>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Type> Cache =
            new Dictionary<string, Type>(StringComparer.Ordinal);
        /// <summary>
        /// Counts only real Assembly.GetType calls; cache hits are not counted.
        /// </summary>
        internal static int TypeQueries;

        static OptionalTypes()
        {
            // Subscribing before enumerating means an assembly loaded in between is not missed;
            // seeing it by both routes is harmless because Register ignores a repeated instance.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                Register(assembly);
        }

        private static bool Supported(string name)
        {
            return name == "SeneaL-UI" ||
                name == "BepInEx.ConfigDrawers" ||
                name == "PathOfValheiman" ||
                name == "Warrior_Glory";
        }

        private static void Register(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            if (!Supported(name)) return;

            lock (Gate)
            {
                Assembly previous;
                if (Assemblies.TryGetValue(name, out previous) &&
                    ReferenceEquals(previous, assembly)) return;
                Assemblies[name] = assembly;
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws; cached nulls are dropped too, so a type missed before the load is
                // searched again.
                List<string> removed = new List<string>();
                foreach (string key in Cache.Keys)
                    if (key.StartsWith(name + "|", StringComparison.Ordinal))
                        removed.Add(key);
                foreach (string key in removed) Cache.Remove(key);
            }
        }

        internal static Type Find(string assemblyName, string fullName)
        {
            if (!Supported(assemblyName)) return null;

            lock (Gate)
            {
                string key = assemblyName + "|" + fullName;
                Type result;
                if (Cache.TryGetValue(key, out result)) return result;

                result = null;
                Assembly assembly;
                if (Assemblies.TryGetValue(assemblyName, out assembly))
                {
                    try
                    {
                        TypeQueries++;
                        result = assembly.GetType(fullName, false, false);
                    }
                    catch (TypeLoadException) { }
                    catch (System.IO.FileNotFoundException) { }
                    catch (System.IO.FileLoadException) { }
                    catch (BadImageFormatException) { }
                }
                // A null result is stored as well, so a missing type is queried once per
                // registered assembly instance.
                Cache[key] = result;
                return result;
            }
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Register(args.LoadedAssembly);
        }
    }
}
