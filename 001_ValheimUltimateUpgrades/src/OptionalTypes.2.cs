/*
 * Looks up types by name in two optional assemblies, which may load before or after this class
 * starts, and caches every result, including misses. Registration records the newest instance of
 * each supported assembly and clears its cached results, so a miss recorded before the load is
 * retried afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimUltimateUpgrades
{
    internal static class OptionalTypes
    {
        /// <summary>
        /// Guards both dictionaries, since the load event can fire on other threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Assembly> Assemblies =
            new Dictionary<string, Assembly>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are "assemblyName|fullName"; a null value records a miss.
        /// </summary>
        private static readonly Dictionary<string, Type> Cache =
            new Dictionary<string, Type>(StringComparer.Ordinal);
        /// <summary>
        /// Counts real GetType calls, meaning cache misses while the assembly is registered.
        /// </summary>
        internal static int TypeQueries;

        static OptionalTypes()
        {
            // Subscribing before the scan means no load is missed in between; a double
            // registration is filtered in Register.
            AppDomain.CurrentDomain.AssemblyLoad += delegate(object sender, AssemblyLoadEventArgs args)
            {
                Register(args.LoadedAssembly);
            };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Register(assembly);
            }
        }

        private static bool Supported(string name)
        {
            return name == "SeneaL-UI" || name == "BepInEx.ConfigDrawers";
        }

        private static void Register(Assembly assembly)
        {
            var name = assembly.GetName().Name;
            if (!Supported(name))
            {
                return;
            }

            lock (Gate)
            {
                Assembly current;
                // The same instance seen twice (event plus scan) keeps its cache.
                if (Assemblies.TryGetValue(name, out current) &&
                    ReferenceEquals(current, assembly))
                {
                    return;
                }

                // Example: Find("SeneaL-UI", "X") before the load caches null; this load removes
                // "SeneaL-UI|X", so the next Find queries the assembly.
                Assemblies[name] = assembly;
                var stale = new List<string>();
                foreach (var key in Cache.Keys)
                {
                    if (key.StartsWith(name + "|", StringComparison.Ordinal))
                    {
                        stale.Add(key);
                    }
                }
                foreach (var key in stale)
                {
                    Cache.Remove(key);
                }
            }
        }

        internal static Type Find(string assemblyName, string fullName)
        {
            // Unsupported names return null without touching the cache.
            if (!Supported(assemblyName))
            {
                return null;
            }

            lock (Gate)
            {
                var key = assemblyName + "|" + fullName;
                Type value;
                if (Cache.TryGetValue(key, out value))
                {
                    return value;
                }

                value = null;
                Assembly assembly;
                if (Assemblies.TryGetValue(assemblyName, out assembly))
                {
                    try
                    {
                        TypeQueries++;
                        // No throw on a missing type and no case folding; the listed load failures
                        // are swallowed, and null is cached.
                        value = assembly.GetType(fullName, false, false);
                    }
                    catch (TypeLoadException)
                    {
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                    }
                    catch (System.IO.FileLoadException)
                    {
                    }
                    catch (System.BadImageFormatException)
                    {
                    }
                }
                Cache[key] = value;
                return value;
            }
        }
    }
}
