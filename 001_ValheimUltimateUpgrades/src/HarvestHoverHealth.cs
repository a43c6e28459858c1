/*
 * Adds a health line to the hover text of trees, logs, mine rocks and destructible resources,
 * using two hooks that share one set of readers. Read picks the first matching resource kind in a
 * fixed order: small beech roots, trees and logs, multi-area rocks, single-area deposits, then
 * filtered destructibles. Each reader gets the maximum from the component's health field and the
 * current value from its network object's saved state. The HoverText hook only fires for tree
 * tokens or beech names, while the crosshair hook runs on every hovered object. Both add the line
 * through Append, so a label that already has an HP line is left alone, and both hand unreadable
 * trees to ReportTree.
 */
using System;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    // Adds the current HP of harvestable trees, logs and mining resources to their hover text.
    static partial class HarvestHoverHealth
    {
        /// <summary>
        /// Reads a field by name through reflection on the object's runtime type, so one helper
        /// works for every component kind below.
        /// </summary>
        static object Field(object obj, string name) => AccessTools.Field(obj.GetType(), name).GetValue(obj);

        /// <summary>
        /// Searches up the parent chain first, then falls back to the children of the networked
        /// root. A child is only accepted when its nearest ZNetView is that same root, so a
        /// component belonging to a nested networked object is never borrowed.
        /// </summary>
        static Component Resource(GameObject obj, ZNetView root, Type type)
        {
            Component resource = obj.GetComponentInParent(type);
            if (resource || !root) return resource;
            resource = root.GetComponentInChildren(type);
            return resource && resource.GetComponentInParent<ZNetView>() == root ? resource : null;
        }

        /// <summary>
        /// Adds a share of the base health for each world level. For example, 100 health at world
        /// level 2 with a multiplier of 0.5 gives 100 + 2 * 100 * 0.5 = 200. Without a running game
        /// the base value is returned unchanged.
        /// </summary>
        static float ScaledHealth(float health)
        {
            if (!Game.instance) return health;
            return health + Game.m_worldLevel * health * Game.instance.m_worldLevelMineHPMultiplier;
        }

        /// <summary>
        /// Treats a destructible as a small tree when a nearby hover text carries a tree token, or
        /// when either the hovered object or the destructible sits under a small beech root.
        /// </summary>
        static bool IsSmallTree(GameObject hovered, Component destructible, ZNetView root)
        {
            var hover = hovered.GetComponentInParent<HoverText>();
            if (!hover && root) hover = root.GetComponentInChildren<HoverText>();
            if (hover && IsTreeToken((string)Field(hover, "m_text"))) return true;
            if (SmallBeechRoot(hovered) != null) return true;
            return SmallBeechRoot(destructible.gameObject) != null;
        }

        /// <summary>
        /// Matches tokens with the "$tree_" prefix, or any text containing "beech", ignoring case.
        /// Null or empty text never matches.
        /// </summary>
        static bool IsTreeToken(string token)
        {
            return !string.IsNullOrEmpty(token) &&
                   (token.StartsWith("$tree_", StringComparison.OrdinalIgnoreCase) ||
                    token.IndexOf("beech", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Walks from the object up to the scene root and returns the nearest ancestor, or the
        /// object itself, whose name matches one of the three beech names once "(Clone)" is
        /// stripped.
        /// </summary>
        static Transform SmallBeechRoot(GameObject obj)
        {
            for (Transform t = obj.transform; t; t = t.parent)
            {
                string name = t.name.Replace("(Clone)", "").Trim();
                if (name.Equals("Beech_small1", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Beech_small2", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Beech_Sapling", StringComparison.OrdinalIgnoreCase))
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Reports false when the maximum is not positive or no valid network view is found,
        /// leaving health at 0. A missing saved value means the resource is untouched, so it
        /// defaults to full health.
        /// </summary>
        static bool ReadSingle(Component resource, ZNetView root, out float health, out float maximum)
        {
            maximum = (float)Field(resource, "m_health");
            // Wear-and-tear health is not scaled by world level; everything else is.
            if (!(resource is WearNTear)) maximum = ScaledHealth(maximum);
            // A component without its own view falls back to the root view found by the caller.
            ZNetView view = (ZNetView)Field(resource, "m_nview");
            if (!view) view = root;
            health = 0f;
            if (maximum <= 0f || !view || !view.IsValid()) return false;
            // Reads the current health saved on the network object.
            health = view.GetZDO().GetFloat(ZDOVars.s_health, maximum);
            return true;
        }

        // Small beech trees are read from their own root first.
        static bool Read(GameObject obj, out float health, out float maximum, out bool vein)
        {
            health = maximum = 0f; vein = false;
            // Characters are excluded first, so a creature under the crosshair never gets a
            // resource line.
            if (!obj || obj.GetComponentInParent<Character>()) return false;
            Transform smallBeech = SmallBeechRoot(obj);
            if (smallBeech)
            {
                // Includes inactive children, because the readable component of a small beech is
                // not always on the hovered object.
                Component scanned = smallBeech.GetComponentInChildren(typeof(TreeBase), true);
                if (!scanned) scanned = smallBeech.GetComponentInChildren(typeof(Destructible), true);
                if (!scanned) scanned = smallBeech.GetComponentInChildren(typeof(WearNTear), true);
                // If the beech read fails, the general search below still runs.
                if (scanned && ReadSingle(scanned, scanned.GetComponentInParent<ZNetView>(), out health, out maximum))
                    return true;
            }
            // Building pieces are never treated as harvestable resources.
            if (obj.GetComponentInParent<Piece>()) return false;
            ZNetView root = obj.GetComponentInParent<ZNetView>();
            Component r = Resource(obj, root, typeof(TreeBase));
            if (!r) r = Resource(obj, root, typeof(TreeLog));
            if (r) return ReadSingle(r, root, out health, out maximum);
            // Multi-area rocks: every hit area counts the full GetHealth value toward the maximum.
            // The current value comes from per-area keys "Health0", "Health1" and so on, and
            // negatives are clamped. Example: three areas of 50 with area 1 saved at -10 give 100
            // / 150.
            Component rock = Resource(obj, root, typeof(MineRock));
            if (rock)
            {
                ZNetView view = (ZNetView)Field(rock, "m_nview");
                if (!view || !view.IsValid()) return false;
                float total = (float)AccessTools.Method(typeof(MineRock), "GetHealth").Invoke(rock, null);
                Collider[] areas = (Collider[])Field(rock, "m_hitAreas");
                for (int i = 0; i < areas.Length; i++)
                {
                    maximum += total;
                    health += Math.Max(0f, view.GetZDO().GetFloat("Health" + i, total));
                }
                vein = true;
                return maximum > 0f;
            }
            Component rock5 = Resource(obj, root, typeof(MineRock5));
            if (rock5)
            {
                ZNetView view = (ZNetView)Field(rock5, "m_nview");
                if (!view || !view.IsValid()) return false;
                // The saved health is a base64 ZPackage: an int count of saved areas, followed by
                // one float per saved area in hit-area order. Areas past that count use their own
                // health field, and a missing string means no area has been saved.
                string raw = view.GetZDO().GetString(ZDOVars.s_health, "");
                ZPackage package = string.IsNullOrEmpty(raw) ? null : new ZPackage(System.Convert.FromBase64String(raw));
                int saved = package == null ? 0 : package.ReadInt();
                int number = 0;
                // Every area adds the same world-scaled maximum.
                float perArea = ScaledHealth((float)Field(rock5, "m_health"));
                foreach (object area in ((System.Collections.IEnumerable)Field(rock5, "m_hitAreas")))
                {
                    maximum += perArea;
                    float current = number < saved ? package.ReadSingle() : (float)Field(area, "m_health");
                    health += Math.Max(0f, current);
                    number++;
                }
                vein = true;
                return maximum > 0f;
            }
            Component d = Resource(obj, root, typeof(Destructible));
            // Destructibles that belong to a building piece or a character are rejected here too,
            // because Resource can reach them through the root.
            if (!d || d.GetComponentInParent<Piece>() || d.GetComponentInParent<Character>()) return false;
            var type = (DestructibleType)Field(d, "m_destructibleType");
            // Character destructibles are not harvestable resources, so never show HP on these.
            if (type == DestructibleType.Character) return false;
            // Other destructibles need a tree type, a tool tier, drops or a small-tree hover.
            if (type != DestructibleType.Tree &&
                (int)Field(d, "m_minToolTier") <= 0 &&
                !Resource(d.gameObject, root, typeof(DropOnDestroyed)) &&
                !IsSmallTree(obj, d, root))
                return false;
            return ReadSingle(d, root, out health, out maximum);
        }

        /// <summary>
        /// Names already reported, so each unreadable tree is logged once.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Logs, once per object name and token, a hovered tree whose health could not be read, so
        /// a resource kind the readers miss shows up in the log instead of silently lacking its line.
        /// </summary>
        static void ReportTree(GameObject obj, string token)
        {
            string key = (obj ? obj.name : "") + " (" + token + ")";
            if (reported.Add(key)) Debug.LogWarning("[VUU] Tree health unreadable: " + key);
        }

        internal static string Format(float current, float maximum, bool vein)
        {
            // Deposits use the localized label from BattleElement.Local, and everything else uses
            // plain "HP".
            string label = vein ? BattleElement.Local("Deposit HP", "HP залежи", "HP покладу") : "HP";
            // Both values are rounded up and current is clamped at 0. For example, 12.2 and 40
            // become "HP: 13 / 40", and -3 shows as 0.
            return label + ": " + Math.Ceiling(Math.Max(0f, current)).ToString("0", CultureInfo.InvariantCulture) + " / " +
                   Math.Ceiling(maximum).ToString("0", CultureInfo.InvariantCulture);
        }

        static void Append(ref string text, float current, float maximum, bool vein)
        {
            // Any existing "HP" substring (case-sensitive) counts as an existing line, which keeps
            // the two hooks from adding the line twice.
            if (!string.IsNullOrEmpty(text) && text.IndexOf("HP", StringComparison.Ordinal) >= 0) return;
            // Empty text becomes just the health line; otherwise the line goes below the existing
            // text.
            text = (string.IsNullOrEmpty(text) ? "" : text + "\n") + Format(current, maximum, vein);
        }

        /// <summary>
        /// A wider search used only for beech-named hovers. For each component kind, it first tries
        /// the parent chain, then every child (including inactive ones) under the networked object,
        /// the hover-text object or the object itself. Each child is read against its own nearest
        /// network view.
        /// </summary>
        static bool ReadNamedTree(GameObject obj, out float current, out float maximum)
        {
            current = maximum = 0f;
            if (!obj || obj.GetComponentInParent<Character>() || obj.GetComponentInParent<Piece>())
                return false;
            ZNetView root = obj.GetComponentInParent<ZNetView>();
            HoverText hover = obj.GetComponentInParent<HoverText>();
            // Picks the widest object to scan: the networked root if there is one, else the
            // hover-text object, else the hovered object.
            GameObject scope = root ? root.gameObject : hover ? hover.gameObject : obj;
            Type[] types = { typeof(TreeBase), typeof(Destructible), typeof(WearNTear) };
            foreach (Type type in types)
            {
                Component r = obj.GetComponentInParent(type);
                // The parent-chain match is read against the hovered object's root view.
                if (r && ReadSingle(r, root, out current, out maximum)) return true;
                foreach (Component child in scope.GetComponentsInChildren(type, true))
                {
                    ZNetView owner = child.GetComponentInParent<ZNetView>();
                    if (ReadSingle(child, owner, out current, out maximum)) return true;
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(HoverText), "GetHoverText")]
        static class TreeHover
        {
            /// <summary>
            /// Running last lets this postfix see the hover text after other mods have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            [HarmonyPostfix]
            static void Postfix(HoverText __instance, string ___m_text, ref string __result)
            {
                // Only tree tokens or an exact "Бук"/"Beech" result go on; every other hover text
                // is returned unchanged.
                if (!StationLimits.Active || !__instance || (!IsTreeToken(___m_text) && __result != "Бук" && __result != "Beech")) return;
                GameObject obj = __instance.gameObject;
                if (Read(obj, out float current, out float maximum, out bool vein)) { Append(ref __result, current, maximum, vein); return; }
                if (obj.GetComponentInParent<Character>()) return;
                ZNetView root = obj.GetComponentInParent<ZNetView>();
                Component fallback = Resource(obj, root, typeof(Destructible));
                // This fallback reads any destructible without Read's filters. It still skips
                // building pieces, except for pieces under a small beech root.
                if (fallback && (!obj.GetComponentInParent<Piece>() || SmallBeechRoot(obj) != null) &&
                    ReadSingle(fallback, root, out current, out maximum))
                {
                    Append(ref __result, current, maximum, false);
                    return;
                }
                // When nothing readable is found, the object and its token are passed to
                // ReportTree.
                ReportTree(obj, ___m_text);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        static class Hover
        {
            // A base-game HP line is valid and must not be overwritten by a child/nearby object.
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("local.tree.health.hover")]
            static void Postfix(Player __0, TextMeshProUGUI ___m_hoverName)
            {
                // Takes its input from the crosshair label rather than the hover text, so it also
                // covers objects that have no HoverText component.
                if (!StationLimits.Active || !__0) return;
                TextMeshProUGUI label = ___m_hoverName;
                if (!label || !label.gameObject.activeInHierarchy) return;
                string t = label.text;
                // An HP line that is already in the label, from the base game or the hook above,
                // is kept as it is.
                if (!string.IsNullOrEmpty(t) && t.IndexOf("HP", StringComparison.Ordinal) >= 0) return;
                GameObject obj = __0.GetHoverObject();
                // The general reader runs first for every hovered object.
                if (HarvestHoverHealth.Read(obj, out float cur, out float max, out bool vein))
                {
                    HarvestHoverHealth.Append(ref t, cur, max, vein);
                    label.text = t;
                    return;
                }
                if (!obj || string.IsNullOrEmpty(t)) return;
                string name = t.Trim();
                // The wider tree search is only tried for the three beech names or objects under a
                // small beech root.
                if (name != "Бук" && name != "Beech" && name != "Бук звичайний" && HarvestHoverHealth.SmallBeechRoot(obj) == null)
                    return;
                if (HarvestHoverHealth.ReadNamedTree(obj, out cur, out max))
                {
                    HarvestHoverHealth.Append(ref t, cur, max, false);
                    label.text = t;
                    return;
                }
                HarvestHoverHealth.ReportTree(obj, name);
            }
        }
    }
}
