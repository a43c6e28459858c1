/*
 * Keeps native soft references to creature prefabs and releases them on demand. Wanted checks a
 * name, ignoring case, against a fixed set of prefab names.
 */
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace ValheimUltimateUpgrades;

        /// <summary>Holds and releases native soft refs to threat prefabs.</summary>
        internal static class ThreatAssets
        {
                /// <summary>
                /// The list is shared and static; its entries are owned here until Clear releases
                /// them.
                /// </summary>
                private static readonly List<SoftReference<GameObject>> Held = new List<SoftReference<GameObject>>();

                internal static void Clear()
                {
                        // Each held reference is released once before the list is emptied, so the
                        // list can then be filled again.
                        foreach (var reference in Held) reference.Release();
                        Held.Clear();
                }

                internal static bool Wanted(string name)
                {
                        // Names are lowercased with invariant culture, so "FrozenKing_P2" matches;
                        // any name not listed returns false.
                        switch (name.ToLowerInvariant())
                        {
                                case "frozenking": case "frozenking_p2": case "frozenking_p3":
                                case "blobmork": case "blobmorkmini": case "trollfrost":
                                case "aspect_eikthyr": case "aspect_elder": case "aspect_bonemass":
                                case "aspect_moder": case "aspect_yagluth": case "aspect_seekerqueen":
                                case "aspect_fader": case "eikthyr": case "troll": case "goblinshaman":
                                case "goblinbrute": case "goblinking": case "seekerqueen": case "fader":
                                case "fenring_cultist": case "skeleton_hildir":
                                case "fenring_cultist_hildir": case "goblinbrutebros":
                                case "goblinbrute_hildir": case "goblinshaman_hildir":
                                case "charred_melee_dyrnwyn": case "jotunwitch": case "jotunwarrior":
                                case "jotunwarriordualwield": case "elaking": case "seal_pup":
                                        return true;
                        }
                        return false;
                }
        }
