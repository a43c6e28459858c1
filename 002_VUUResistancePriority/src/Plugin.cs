/*
 * Stops a set of resistance methods in two other plugins' assemblies from running, and removes two
 * prefix hooks that one of them installs. Awake resolves each target by reflection, requires
 * exactly one match per signature, then prefixes each with a stub that skips the original. The
 * removed hooks are recorded in a shared list. On failure or OnDestroy, this plugin's patches are
 * undone and the recorded hooks are re-applied under their first owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace VUUResistancePriority
{
    [BepInPlugin("local.vuu.resistancepriority", "VUU Resistance Priority", "1.0.0")]
    [BepInDependency("local.valheim.ultimateupgrades", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony harmony;
        /// <summary>
        /// Hooks taken off by RemovePathHooks, kept so Restore can re-apply them; emptied after
        /// each restore.
        /// </summary>
        private readonly List<RemovedHook> removed = new List<RemovedHook>();

        private void Awake()
        {
            try
            {
                // The indexer throws if the key is absent; the catch below then leaves nothing
                // patched.
                Assembly vuu = Chainloader.PluginInfos["local.valheim.ultimateupgrades"].Instance.GetType().Assembly;
                MethodInfo vuuBind = Require(vuu, "ValheimUltimateUpgrades.ResistanceCompatibility", "Bind", typeof(bool), 0);
                PluginInfo pathInfo;
                List<KeyValuePair<MethodInfo, string>> patches = new List<KeyValuePair<MethodInfo, string>>();
                patches.Add(new KeyValuePair<MethodInfo, string>(vuuBind, "FalseResult"));

                // Path is optional. When it is absent, only the Bind patch is queued and pathInfo
                // stays null, which picks the first log message.
                if (Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out pathInfo))
                {
                    Assembly path = pathInfo.Instance.GetType().Assembly;
                    const string pathType = "PassiveTree.VanillaResists";
                    patches.Add(new KeyValuePair<MethodInfo, string>(Require(path, pathType, "Mitigate", typeof(void), 4), "Skip"));
                    patches.Add(new KeyValuePair<MethodInfo, string>(Require(path, pathType, "ForecastShield", typeof(void), 2), "Skip"));
                    patches.Add(new KeyValuePair<MethodInfo, string>(Require(path, pathType, "Marks", typeof(bool), 1), "FalseResult"));
                    patches.Add(new KeyValuePair<MethodInfo, string>(Require(path, pathType, "Suppress", typeof(HitData.DamageModifiers), 1), "KeepModifiers"));
                    patches.Add(new KeyValuePair<MethodInfo, string>(Require(path, pathType, "AtDamageStep", typeof(HitData.DamageModifiers), 3), "KeepDamageModifiers"));
                    // The results are discarded. These calls only confirm that the hook classes
                    // RemovePathHooks matches still have the expected shape, and throw before any
                    // patch is applied.
                    Require(path, "PassiveTree.Penetration+ResistanceCall", "Prefix", typeof(bool), 3);
                    Require(path, "PassiveTree.VanillaResists+TooltipRows", "Prefix", typeof(bool), 2);
                }

                harmony = new Harmony("local.vuu.resistancepriority");
                foreach (KeyValuePair<MethodInfo, string> patch in patches)
                {
                    // The prefix runs ahead of other prefixes on the same method; the stub's name
                    // selects which of the static methods below is used.
                    HarmonyMethod prefix = new HarmonyMethod(typeof(Plugin), patch.Value) { priority = Priority.First };
                    harmony.Patch(patch.Key, prefix);
                }
                RemovePathHooks();
                Logger.LogInfo(pathInfo == null
                    ? "VUU resistance calculation owns the compatibility path. PathOfValheiman is not loaded; its disabled files were not enabled."
                    : "PathOfValheiman resistance stacking/cap, native-resistance suppression and resistance penetration override disabled. " +
                      "VUU stacking and native Immune/Ignore retained. Other Path systems remain loaded.");
            }
            catch (Exception exception)
            {
                // harmony is still null if the throw came before it was created. Otherwise, the
                // patches already applied are undone by this instance's id.
                if (harmony != null)
                    harmony.UnpatchAll(harmony.Id);
                Restore();
                harmony = null;
                Logger.LogError("Resistance priority not installed: " + exception);
            }
        }

        private static MethodInfo Require(Assembly assembly, string type, string name, Type result, int count)
        {
            // The true argument makes a missing type throw instead of returning null.
            Type target = assembly.GetType(type, true);
            MethodInfo[] methods = target.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .Where(m => m.Name == name && m.ReturnType == result && m.GetParameters().Length == count).ToArray();
            // Zero matches and several matches both throw, for example when an overload with the
            // same name, return type and parameter count appears.
            if (methods.Length != 1) throw new NotSupportedException("Resistance method changed: " + type + "." + name);
            return methods[0];
        }

        private void Start()
        {
            // Runs only after a successful Awake, catching hooks that were applied after Awake's
            // pass.
            if (harmony != null) RemovePathHooks();
        }

        private void RemovePathHooks()
        {
            // A snapshot array, because unpatching during the loop changes the patched set.
            foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToArray())
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;
                foreach (Patch patch in info.Prefixes.ToArray())
                {
                    MethodInfo method = patch.PatchMethod;
                    string type = method.DeclaringType.FullName;
                    // Matches by assembly simple name and nested type full name, where '+'
                    // separates the nested class from its outer class.
                    if (method.DeclaringType.Assembly.GetName().Name != "PathOfValheiman" ||
                        (type != "PassiveTree.Penetration+ResistanceCall" && type != "PassiveTree.VanillaResists+TooltipRows"))
                        continue;
                    removed.Add(new RemovedHook { Original = original, Patch = patch });
                    harmony.Unpatch(original, method);
                    Logger.LogInfo("Disabled Path resistance hook: " + type + " on " + original.DeclaringType.Name + "." + original.Name);
                }
            }
        }

        /// <summary>
        /// Returning false skips the original, so the void targets do nothing.
        /// </summary>
        private static bool Skip() { return false; }
        /// <summary>
        /// Forces a false result without running the original.
        /// </summary>
        private static bool FalseResult(ref bool __result) { __result = false; return false; }
        /// <summary>
        /// Returns the first argument unchanged as the result.
        /// </summary>
        private static bool KeepModifiers(HitData.DamageModifiers __0, ref HitData.DamageModifiers __result) { __result = __0; return false; }
        /// <summary>
        /// Returns the third argument unchanged as the result.
        /// </summary>
        private static bool KeepDamageModifiers(HitData.DamageModifiers __2, ref HitData.DamageModifiers __result) { __result = __2; return false; }

        private void Restore()
        {
            foreach (RemovedHook hook in removed)
            {
                // Copies priority and ordering so the re-applied hook sorts among other prefixes
                // as before.
                HarmonyMethod method = new HarmonyMethod(hook.Patch.PatchMethod) { priority = hook.Patch.priority, before = hook.Patch.before, after = hook.Patch.after };
                // A Harmony instance with the recorded owner id attributes the patch to that owner
                // again.
                new Harmony(hook.Patch.owner).Patch(hook.Original, method);
            }
            removed.Clear();
        }

        private void OnDestroy()
        {
            // Null means installation failed and the catch already cleaned up.
            if (harmony != null)
            {
                harmony.UnpatchAll(harmony.Id);
                Restore();
            }
        }

        private sealed class RemovedHook
        {
            internal MethodBase Original;
            internal Patch Patch;
        }
    }
}
