using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace HerdBellMod
{
    /// <summary>
    /// What one creature type can yield.
    ///
    /// An explicit listing for the type, from the config or the built-in table,
    /// comes first; otherwise it is the creature's own material drops.
    /// </summary>
    internal static class YieldTable
    {
        private static readonly Dictionary<string, List<Product>> s_cache = new Dictionary<string, List<Product>>();
        private static Dictionary<string, List<string[]>> s_overrides;   // type key → items
        private static string[] s_excluded;

        internal static void ClearCache()
        {
            s_cache.Clear();
            s_overrides = null;
            s_excluded = null;
        }

        /// <summary>Everything this type can produce. Never null.</summary>
        internal static List<Product> For(Character character)
        {
            string key = Utils.GetPrefabName(character.gameObject);
            List<Product> cached;
            // The cache is keyed by prefab name, so all creatures of one type share a single list;
            // callers must not change it.
            if (s_cache.TryGetValue(key, out cached)) return cached;

            List<Product> products = Build(character, key);

            // without the item database nothing can be worked out just now; the
            // answer is not cached so that a later call tries again.
            if (ObjectDB.instance != null) s_cache[key] = products;
            return products;
        }

        private static List<Product> Build(Character character, string key)
        {
            List<Product> products = new List<Product>();

            try
            {
                LoadConfig();

                // The boss check comes before any listing, so a listing for a boss is ignored
                // while bosses are off.
                if (character.IsBoss() && !HerdBellPlugin.BossesYield.Value)
                    return products;

                // 1. an explicit statement of that type's yield
                List<string[]> listed = Find(s_overrides, key);
                if (listed != null && listed.Count > 0)
                {
                    // Only a listing that is exactly one bare word "none" or "nothing" counts;
                    // "none 1" is parsed as an item.
                    if (IsNone(listed))
                        return products;             // says, in so many words, that it yields nothing

                    foreach (string[] t in listed)
                    {
                        Product p = ParseItem(t, key);
                        if (p != null) products.Add(p);
                    }

                    // If only some listed items exist, just those are used; the natural drops
                    // serve only when none do.
                    if (products.Count > 0) return products;

                    // named only things that are not in this world's data; fall back
                    // to what it can actually drop rather than coming back empty.
                    HerdBellPlugin.Log.LogWarning("None of the items listed for " + key
                        + " exist; using its natural drops instead.");
                }

                // 2. the creature's own drop table
                CharacterDrop drops = character.GetComponent<CharacterDrop>();
                if (drops == null || drops.m_drops == null) return products;

                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    // Drops that can never happen, or that have no prefab, are not yield.
                    if (drop == null || drop.m_prefab == null || drop.m_chance <= 0f) continue;
                    if (!IsYieldable(drop.m_prefab)) continue;

                    Product p = new Product();
                    p.Prefab = drop.m_prefab;
                    p.Name = ItemName(drop.m_prefab);
                    // A table minimum of 0 is raised to 1 and the maximum is never below the
                    // minimum, so every Product yields at least one.
                    p.Min = Mathf.Max(1, drop.m_amountMin);
                    p.Max = Mathf.Max(p.Min, drop.m_amountMax);
                    p.Chance = Mathf.Clamp01(drop.m_chance);
                    products.Add(p);
                }
            }
            catch (Exception e)
            {
                HerdBellPlugin.Log.LogWarning("Working out the yield of " + key + " failed: " + e.Message);
            }

            return products;
        }

        // ---------------------------------------------------------------- filters

        /// <summary>A raw material that is not food and whose name is not excluded.</summary>
        private static bool IsYieldable(GameObject prefab)
        {
            ItemDrop it = prefab.GetComponent<ItemDrop>();
            if (it == null || it.m_itemData == null || it.m_itemData.m_shared == null) return false;

            ItemDrop.ItemData.SharedData s = it.m_itemData.m_shared;
            if (s.m_itemType != ItemDrop.ItemData.ItemType.Material) return false;
            // Anything that restores health or stamina counts as food and is left out even when
            // typed as a material.
            if (s.m_food > 0f || s.m_foodStamina > 0f) return false;

            string name = prefab.name;
            foreach (string x in s_excluded)
                if (x.Length > 0 && name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return true;
        }

        internal static string ItemName(GameObject prefab)
        {
            ItemDrop it = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (it != null && it.m_itemData != null && it.m_itemData.m_shared != null && Localization.instance != null)
                return Localization.instance.Localize(it.m_itemData.m_shared.m_name);

            return prefab != null ? prefab.name : "?";
        }

        // -------------------------------------------------------------- items

        /// <summary>"Wood 1-3" or "ElderBark 40%" → a Product, or null if the item is not real.</summary>
        private static Product ParseItem(string[] tokens, string creature)
        {
            if (tokens.Length == 0 || ObjectDB.instance == null) return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(tokens[0]);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                HerdBellPlugin.Log.LogWarning("No item called " + tokens[0]
                    + " (in the yield for " + creature + ")");
                return null;
            }

            Product p = new Product();
            p.Prefab = prefab;
            p.Name = ItemName(prefab);
            p.Min = 1;
            p.Max = 1;
            p.Chance = 1f;

            for (int i = 1; i < tokens.Length; i++)
            {
                string token = tokens[i];

                if (token.EndsWith("%"))
                {
                    float chance;
                    if (float.TryParse(token.TrimEnd('%'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out chance))
                        p.Chance = Mathf.Clamp01(chance / 100f);
                    continue;
                }

                // a count or a range: 1-3
                string[] range = token.Split('-');
                int lo, hi;
                // A token such as "-3" splits into an empty first part that fails to parse and is
                // ignored. A second '-' is also ignored, so "1-3-5" reads as 1-3.
                if (range.Length >= 1 && int.TryParse(range[0], out lo))
                {
                    p.Min = Mathf.Max(0, lo);
                    p.Max = p.Min;
                    if (range.Length >= 2 && int.TryParse(range[1], out hi))
                        p.Max = Mathf.Max(p.Min, hi);
                }
            }

            // An explicit count of 0 drops the item; a range like "0-2" is kept but its minimum
            // becomes 1.
            if (p.Max <= 0) return null;
            if (p.Min <= 0) p.Min = 1;

            return p;
        }

        // ------------------------------------------------------------- lookup

        /// <summary>
        /// Finds the listing for a creature type key.
        ///
        /// Where there is no exact listing, the longest listed key that this prefab
        /// name starts with will do, as long as what follows it in the name begins
        /// with an underscore or a capital letter.
        /// </summary>
        internal static List<string[]> Find(Dictionary<string, List<string[]>> map, string key)
        {
            if (map == null || string.IsNullOrEmpty(key)) return null;

            List<string[]> hit;
            string want = key.ToLowerInvariant();
            if (map.TryGetValue(want, out hit)) return hit;

            string best = null;
            foreach (string listed in map.Keys)
            {
                // A listed key as long as the name or longer cannot be a prefix here; an equal one
                // would already have matched exactly.
                if (listed.Length == 0 || listed.Length >= want.Length) continue;
                if (!want.StartsWith(listed, StringComparison.Ordinal)) continue;

                // key and want differ only in case, so the index is valid in both; the character
                // is read from key so that the capital of a new word, lost in want, still counts.
                // "Troll" serves "TrollElite" or "Troll_x" but not "Trollish".
                char d = key[listed.Length];            // the first character past it
                if (d != '_' && !Char.IsUpper(d)) continue;  // only where a new word begins

                if (best == null || listed.Length > best.Length) best = listed;
            }
            // The longest matching prefix wins, so "greyling" beats "grey" for "GreylingBrute".
            return best != null ? map[best] : null;
        }

        internal static bool IsNone(List<string[]> items)
        {
            return items.Count == 1 && items[0].Length == 1
                && (String.Equals(items[0][0], CreatureYields.NoneWord, StringComparison.OrdinalIgnoreCase)
                    || String.Equals(items[0][0], "nothing", StringComparison.OrdinalIgnoreCase));
        }

        // --------------------------------------------------------------- config

        private static void LoadConfig()
        {
            // Both must be set to skip loading, and ClearCache resets both, so a config change
            // takes effect on the next call after a clear.
            if (s_overrides != null && s_excluded != null) return;

            // Listings from the player's settings go in first; whether the built-in table then
            // overrides or keeps them depends on AddTo.
            Dictionary<string, List<string[]>> all = ParseOverrides(HerdBellPlugin.Overrides.Value);

            // then the built-in listings
            CreatureYields.AddTo(all);
            s_overrides = all;

            List<string> excluded = new List<string>();
            foreach (string x in (HerdBellPlugin.Excluded.Value ?? "").Split(','))
            {
                string t = x.Trim();
                if (t.Length > 0) excluded.Add(t);
            }
            s_excluded = excluded.ToArray();
        }

        /// <summary>"Neck=Wood 1-3,Resin 1; Lox=Greydwarf_Eye 1" → { key → items }.</summary>
        internal static Dictionary<string, List<string[]>> ParseOverrides(string text)
        {
            Dictionary<string, List<string[]>> map = new Dictionary<string, List<string[]>>();
            if (String.IsNullOrEmpty(text)) return map;

            string[] entries = text.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                int eq = entry.IndexOf('=');
                // An entry with no '=' or with '=' first has no type and is skipped.
                if (eq <= 0) continue;

                string type = entry.Substring(0, eq).Trim();
                string items = entry.Substring(eq + 1);
                if (type.Length == 0) continue;

                // Keys are stored lower case so Find can match prefab names regardless of case; a
                // later entry for the same type replaces an earlier one.
                map[type.ToLowerInvariant()] = ParseItems(items);
            }
            return map;
        }

        /// <summary>"Wood 1-3 , Resin 1" → one token array per piece, comma-separated.</summary>
        internal static List<string[]> ParseItems(string text)
        {
            List<string[]> items = new List<string[]>();
            if (String.IsNullOrEmpty(text)) return items;

            string[] chunks = text.Split(',');
            for (int i = 0; i < chunks.Length; i++)
            {
                string[] tokens = chunks[i].Split(new char[] { ' ', '\t' },
                                                  StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0) items.Add(tokens);
            }
            return items;
        }

        // ---------------------------------------------------------- day to day

        /// <summary>One morning's haul for this herd, multiplied by its star grade.</summary>
        internal static void Roll(List<Product> products, int level, Dictionary<GameObject, int> into)
        {
            if (products.Count == 0) return;

            // each level past the first adds the star bonus
            float multiplier = 1f + HerdBellPlugin.StarBonus.Value * Mathf.Max(0, level - 1);
            bool yielded = false;

            // roll every item's own chance
            for (int i = 0; i < products.Count; i++)
            {
                Product p = products[i];
                // Random.value can reach 1, so a Chance of 1 always passes and a Chance of 0
                // passes only when the roll lands exactly on 0.
                if (UnityEngine.Random.value > p.Chance) continue;

                // Range's upper bound is exclusive for ints, hence Max + 1; with Min 1 and Max 3
                // the count is 1, 2 or 3.
                Add(into, p.Prefab, Scale(UnityEngine.Random.Range(p.Min, p.Max + 1), multiplier));
                yielded = true;
            }

            // a herd that rolls nothing still yields its likeliest item.
            if (!yielded)
            {
                Product p = products[0];
                for (int i = 1; i < products.Count; i++)
                    if (products[i].Chance > p.Chance) p = products[i];

                // The fallback gives the minimum count, not a rolled one; among equal chances the
                // earliest listed item is kept.
                Add(into, p.Prefab, Scale(p.Min, multiplier));
            }
        }

        /// <summary>Scales a count and rounds it fairly: 1 x 1.4 gives a second item 40% of the time.</summary>
        private static int Scale(int amount, float multiplier)
        {
            float scaled = amount * multiplier;
            int whole = Mathf.FloorToInt(scaled);
            // 3 × 1.5 = 4.5 becomes 4 or 5 with equal odds, so the average stays at 4.5.
            if (UnityEngine.Random.value < (scaled - whole)) whole++;

            // Never below 1, so a zero multiplier or a Min of 0 still hands over one item.
            return Mathf.Max(1, whole);
        }

        private static void Add(Dictionary<GameObject, int> into, GameObject prefab, int amount)
        {
            int current;
            into.TryGetValue(prefab, out current);
            into[prefab] = current + amount;
        }

        /// <summary>"Wood, Resin" for the bell's tooltip.</summary>
        internal static string Describe(List<Product> products)
        {
            if (products.Count == 0) return "nothing";

            List<string> parts = new List<string>();
            for (int i = 0; i < products.Count; i++)
            {
                string name = products[i].Name;
                // Two products with the same localized name show once.
                if (!parts.Contains(name)) parts.Add(name);   // no repeats
            }
            return String.Join(", ", parts.ToArray());
        }
    }
}
