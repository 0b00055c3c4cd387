using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerdBellMod
{
    /// <summary>
    /// Makes a creature's kill drops grow gently with its stars, either the same way the bell's
    /// yields do or with a curve that doubles up to a set number of stars and then grows by a fixed
    /// amount per star, instead of the game's doubling for every star.
    /// </summary>
    internal static class StarDrops
    {
        // the game's own cap on rolled drop amounts
        internal const int GameCap = 100;

        /// <summary>The game's drop multiplier: doubles for every star.</summary>
        internal static float Vanilla(int level)
        {
            // Level 1 means no stars. For example level 4 (3 stars) gives 2^3 = 8.
            return System.Math.Max(1, (int)System.Math.Pow(2, System.Math.Max(0, level - 1)));
        }

        /// <summary>Doubles up to <paramref name="doubling"/> stars, then <paramref name="perStar"/>
        /// more for every star above that.</summary>
        internal static float Gentle(int level, int doubling, float perStar)
        {
            int extra = System.Math.Max(0, level - 1);
            int upTo = System.Math.Max(0, doubling);
            if (extra <= upTo) return (float)System.Math.Pow(2, extra);
            // For example level 6 (5 stars) with doubling 2 and perStar 1 gives 2^2 + 3*1 = 7.
            return (float)System.Math.Pow(2, upTo) + (extra - upTo) * System.Math.Max(0f, perStar);
        }

        /// <summary>The bell's yield scale: +<paramref name="bonusPerStar"/> per star above the first.</summary>
        internal static float LikeBell(int level, float bonusPerStar)
        {
            // For example level 5 (4 stars) with a bonus of 0.25 gives 1 + 0.25*4 = 2.
            return 1f + System.Math.Max(0f, bonusPerStar) * System.Math.Max(0, level - 1);
        }

        /// <summary>For a drop that only lands sometimes: the share of the game's raised chance that
        /// the starless chance stands for. 1 when the drop always or never lands.</summary>
        internal static float ChanceShare(float chance, float vanilla)
        {
            if (chance <= 0f || chance >= 1f) return 1f;
            // For example a chance of 0.3 at vanilla 4 is capped at 1, which gives a share of 0.3.
            // With no cap the game's chance would be 1.2.
            float dropped = System.Math.Min(1f, chance * vanilla);
            return dropped <= 0f ? 1f : chance / dropped;
        }

        /// <summary>A drop count scaled by <paramref name="share"/>, with the part amount rounded up
        /// by chance. <paramref name="roll"/> is a number from 0 to 1 for this amount.</summary>
        internal static int Rescale(double amount, float share, float roll, bool allowNone)
        {
            if (amount <= 0) return 0;
            double scaled = amount * System.Math.Max(0f, System.Math.Min(1f, share));
            // The whole part stays at least one below int.MaxValue, so the increment after a
            // random roll cannot overflow.
            int whole = (int)System.Math.Min(System.Math.Floor(scaled), int.MaxValue - 1);
            // The part after the decimal point is rounded up with that probability. For example
            // 2.4 becomes 3 when roll is below 0.4, so the average is 2.4.
            if (roll < scaled - whole) whole++;
            return allowNone ? whole : System.Math.Max(1, whole);
        }

        /// <summary>A drop count rescaled from the game's multiplier to the gentler one, rounded and
        /// never below 1. When the gentler curve is not lower, the amount stays as it is.</summary>
        internal static int Rescale(double amount, int level, int doubling, float perStar)
        {
            if (amount <= 0) return 0;
            float vanilla = Vanilla(level), gentle = Gentle(level, doubling, perStar);
            // The curve can only lower amounts; it never raises them above what the game rolled.
            return gentle >= vanilla ? (int)System.Math.Min(amount, int.MaxValue)
                : System.Math.Max(1, (int)System.Math.Round(amount * gentle / vanilla));
        }

        /// <summary>The amount a roll capped at the game's cap stands for: the starless amount is
        /// rolled again (at most 50 times) until it reaches the cap's share, and is then scaled by
        /// the game's multiplier. Amounts below the cap are returned as they are.</summary>
        internal static double Uncapped(CharacterDrop.Drop d, int amount, float vanilla)
        {
            if (amount != GameCap || vanilla <= 1f || d == null) return amount;
            // For example vanilla 8 gives ceil(100/8) = 13, the smallest starless roll that would
            // hit the cap of 100.
            int rolls = System.Math.Max(1, (int)System.Math.Ceiling(GameCap / vanilla));
            int starless = 0;
            for (int tries = 0; tries < 50 && starless < rolls; tries++) starless = RollStarless(d);
            // If 50 tries never reach that roll, the minimum roll that would reach the cap is used
            // instead.
            if (starless < rolls) starless = rolls;
            return (double)starless * vanilla;
        }

        private static int RollStarless(CharacterDrop.Drop d)
        {
            return d.m_dontScale || Game.instance == null
                ? Random.Range(d.m_amountMin, d.m_amountMax)
                : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax);
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPostfix]
        [HarmonyPriority(200)]
        private static void RescalePerStar(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0) return;
                if (HerdBellPlugin.GentleStarDrops == null || !HerdBellPlugin.GentleStarDrops.Value) return;
                Character ch = __instance != null ? __instance.GetComponent<Character>() : null;
                if (ch == null) return;

                int level = ch.GetLevel();
                if (level <= 1) return;

                // When this is true, only tamed creatures are rescaled.
                bool tamedOnly = HerdBellPlugin.WildToo != null && !HerdBellPlugin.WildToo.Value;
                if (tamedOnly && !ch.IsTamed()) return;

                // with the doubling curve, levels up to Stars that double are left as the game rolls them
                bool bell = HerdBellPlugin.KillLikeBell == null || HerdBellPlugin.KillLikeBell.Value;
                int doubling = HerdBellPlugin.DoublingStars.Value;
                // At or below the doubling stars, Gentle equals the game's multiplier, so nothing
                // changes.
                if (!bell && level - 1 <= doubling) return;

                // the game's multiplier for this level
                float vanilla = Vanilla(level);

                if (!bell)
                {
                    float perStar = HerdBellPlugin.ExtraPerStar.Value;
                    for (int i = 0; i < __result.Count; i++)
                    {
                        GameObject prefab = __result[i].Key;
                        CharacterDrop.Drop drop = prefab != null ? Scaling(__instance, prefab) : null;
                        if (drop == null) continue;
                        int amount = __result[i].Value;
                        // a capped amount is first turned back into what it stands for, then rescaled
                        int got = Rescale(Uncapped(drop, amount, vanilla), level, doubling, perStar);
                        // Rescaling can lower an amount that was rolled but never raise it.
                        int scaled = System.Math.Min(amount, got);
                        if (scaled != amount) __result[i] = new KeyValuePair<GameObject, int>(prefab, scaled);
                    }
                    return;
                }

                float scale = LikeBell(level, HerdBellPlugin.StarBonus.Value);
                // The list is walked backwards so that removing an entry does not skip the one
                // after it.
                for (int i = __result.Count - 1; i >= 0; i--)
                {
                    GameObject prefab = __result[i].Key;
                    CharacterDrop.Drop drop = prefab != null ? Scaling(__instance, prefab) : null;
                    if (drop == null) continue;
                    int amount = __result[i].Value;
                    // same rule as the bell, with the rounded down part picked at random
                    float share = scale / vanilla * ChanceShare(drop.m_chance, vanilla);
                    int got = Rescale(Uncapped(drop, amount, vanilla), share, UnityEngine.Random.value, true);
                    int scaled = System.Math.Min(amount, got);
                    // With the bell curve a rarely landing drop can round down to zero, and it is
                    // then removed from the list.
                    if (scaled <= 0) __result.RemoveAt(i);
                    else if (scaled != amount) __result[i] = new KeyValuePair<GameObject, int>(prefab, scaled);
                }
            }
            catch (System.Exception e)
            {
                HerdBellPlugin.Log.LogDebug("Gentler star drops failed: " + e.Message);
            }
        }

        /// <summary>The first drop entry for this prefab when it grows with stars and is not a
        /// one-per-player drop; otherwise null.</summary>
        private static CharacterDrop.Drop Scaling(CharacterDrop drops, GameObject prefab)
        {
            if (drops.m_drops == null) return null;
            foreach (CharacterDrop.Drop d in drops.m_drops)
                if (d != null && d.m_prefab == prefab) return d.m_levelMultiplier && !d.m_onePerPlayer ? d : null;
            return null;
        }
    }
}
