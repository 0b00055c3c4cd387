using System;
using HarmonyLib;
using UnityEngine;

namespace HerdBellMod
{
    /// <summary>
    /// Attaches the yield tracker to tamed creatures, drops what they hold when they die, and
    /// draws the yield into a creature's hover text. The hover reads the creature alone.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // Every creature that can be tamed gets the tracker it needs.
        [HarmonyPatch(typeof(Tameable), "Awake")]
        [HarmonyPostfix]
        private static void TameableAwake(Tameable __instance)
        {
            try
            {
                // The check against an existing tracker keeps a second Awake from stacking two
                // trackers on one creature.
                if (__instance != null && __instance.GetComponent<HerdYield>() == null)
                {
                    __instance.gameObject.AddComponent<HerdYield>();
                }
            }
            catch (Exception e) { HerdBellPlugin.Log.LogDebug("Adding the yield tracker failed: " + e.Message); }
        }

        // Runs before the game's own OnDeath, so the tracker can spend what it owes first.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static void CharacterOnDeath(Character __instance)
        {
            try
            {
                // The option is checked here and again in OnDeath, so each entry point stands on
                // its own.
                if (HerdBellPlugin.DeathDrop == null || !HerdBellPlugin.DeathDrop.Value || __instance == null)
                {
                    return;
                }
                HerdYield herd = __instance.GetComponent<HerdYield>();
                if (herd != null)
                {
                    // This runs as a prefix, while the creature still has its view and ZDO, so the
                    // stored count can still be read and cleared.
                    herd.OnDeath();
                }
            }
            catch (Exception e) { HerdBellPlugin.Log.LogDebug("Death drop failed: " + e.Message); }
        }

        // Adds the yield line under the game's own hover text of a tamed creature.
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        [HarmonyPostfix]
        private static void TameableHover(Tameable __instance, ref string __result)
        {
            try
            {
                if (!HerdBellPlugin.ShowOnCreatures.Value || __instance == null) return;
                HerdYield herd = __instance.GetComponent<HerdYield>();
                // Hover text is only added for a live, tracked, tamed creature. Wild ones show the
                // game's text unchanged.
                if (herd == null || !herd.IsValid || !herd.IsTamed) return;
                string line = YieldLine(herd);
                if (!string.IsNullOrEmpty(line)) __result += "\n" + line;
            }
            catch (Exception e) { HerdBellPlugin.Log.LogDebug("Yield hover failed: " + e.Message); }
        }

        internal static string YieldLine(HerdYield herd)
        {
            if (herd.Products.Count == 0) return null; // Prefab names its products in no table: say nothing rather than guess.
            string yields = "<color=#e3c77a>Yields</color> " + YieldTable.Describe(herd.Products);
            if (!herd.IsGrown) return yields + " <color=#c0c0c0>- when grown</color>";
            int stored = herd.Stored;
            int max = HerdBellPlugin.MaxStored.Value;
            string ready = stored > 0 ? stored + "/" + max + " ready" : null;
            // The lines are checked in order: full, then bell, then hunger. A full creature
            // therefore shows as full even when it is away from a bell or hungry.
            if (stored >= max) return yields + " - <color=#a5e07a>full (" + stored + "/" + max + "), ring a Herd bell</color>";
            if (!herd.NearBell) return yields + " - <color=#ff9a7a>needs a Herd bell within " + HerdBellPlugin.BellRadius.Value.ToString("0") + " m</color>" + (ready != null ? " (" + ready + ")" : "");
            if (HerdBellPlugin.RequireFed.Value && herd.IsHungry) return yields + " - <color=#ff9a7a>hungry, not producing</color>" + (ready != null ? " (" + ready + ")" : "");
            // Example: progress 0.25 at 600 s per yield leaves 7.5 minutes, shown rounded up as
            // "next in 8 min".
            float minutes = Mathf.Max(0f, (1f - Mathf.Clamp01(herd.Progress)) * herd.SecondsPerYield / 60f);
            string next = minutes < 1f ? "next in under a minute" : "next in " + Mathf.CeilToInt(minutes) + " min";
            return yields + " - " + (ready != null ? ready + ", " : "") + next;
        }
    }
}
