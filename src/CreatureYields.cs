/*
 * Turns a fixed table of creature prefab names and default yield texts into one string config
 * entry per creature, then copies the configured texts into a yields map keyed by lowercased
 * prefab name. Bind must run first, because it fills the private entry dictionary that AddTo
 * reads. Each entry's change event calls back into the caller. Tooltip wording comes from Who,
 * which uses the table's plain name or splits the prefab name into words. Defaults hands the rows
 * themselves to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;

namespace HerdBellMod
{
    // One editable line per kind of creature that the bell collects from. The left side is
    // the creature, the right side is what it yields - written the same way as the Yields box.
    internal static class CreatureYields
    {
        /// <summary>
        /// Every creature entry is bound under this single section name, so all of them share one
        /// group in the config file.
        /// </summary>
        internal const string Section = "4 - Creature yields";
        internal const string NoneWord = "none";

        /// <summary>
        /// The caller supplies the binding function. Bind passes it the section, the prefab key,
        /// the default text and the tooltip, and keeps whatever entry it returns.
        /// </summary>
        internal delegate ConfigEntry<string> Binder(string section, string key, string value, string description);

        // {prefab, plain-language name or null, default text}. The name is only set where it
        // adds something, so the tooltip falls back to the prefab cut into plain words:
        // Charred_Twitcher becomes "Charred twitcher".
        private static readonly string[][] Table = new string[][]
        {
            new[] { "Boar",                  null, "LeatherScraps 1-2" },
            new[] { "Deer",                  null, "DeerHide 1-2" },
            new[] { "Greyling",              null, "Resin 1-2" },
            new[] { "Hen",                   null, "Feathers 1-2" },
            new[] { "Neck",                  null, "NeckTail 1" },
            new[] { "Eikthyr",               null, "DeerHide 2-3, HardAntler 1 25%" },
            new[] { "Greydwarf",             null, "Wood 1-2, Resin 1, GreydwarfEye 1 25%" },
            new[] { "Greydwarf_Elite",       "Greydwarf brute", "Wood 2-4, GreydwarfEye 1 50%, AncientSeed 1 10%" },
            new[] { "Greydwarf_Shaman",      "Greydwarf shaman", "Resin 1-2, GreydwarfEye 1 50%" },
            new[] { "Skeleton",              null, "BoneFragments 1-2" },
            new[] { "Ghost",                 null, "Ectoplasm 1-2" },
            new[] { "Troll",                 null, "TrollHide 1-2" },
            new[] { "Bjorn",                 "Bear", "BjornHide 1-2" },
            new[] { "gd_king",               "The Elder", "ElderBark 2-4, AncientSeed 1 25%" },
            new[] { "Blob",                  null, "Ooze 1-2" },
            new[] { "BlobElite",             "Oozer", "Ooze 2-3, IronScrap 1 25%" },
            new[] { "Draugr",                null, "Entrails 1-2" },
            new[] { "Draugr_Elite",          "Draugr elite", "Entrails 2-3" },
            new[] { "Leech",                 null, "Bloodbag 1" },
            new[] { "Skeleton_Poison",       "Rancid remains", "BoneFragments 2-3" },
            new[] { "Surtling",              null, "Coal 2-3, SurtlingCore 1 25%" },
            new[] { "Wraith",                null, "Chain 1" },
            new[] { "Abomination",           null, "Root 1-2, Guck 1-2" },
            new[] { "Unbjorn",               "Vile", "UndeadBjornRibcage 1-2, BjornHide 1 50%" },
            new[] { "BogWitchKvastur",       "Kvastur", "Wood 1-2, Resin 1-2" },
            new[] { "Bonemass",              null, "Guck 2-4, BoneFragments 2-4" },
            new[] { "Wolf",                  null, "WolfPelt 1, WolfFang 1 25%" },
            new[] { "Ulv",                   null, "WolfFang 1" },
            new[] { "Bat",                   null, "LeatherScraps 1" },
            new[] { "Hatchling",             "Drake", "FreezeGland 1-2" },
            new[] { "StoneGolem",            "Stone golem", "Crystal 2-4" },
            new[] { "Fenring",               null, "WolfFang 1-2" },
            new[] { "Fenring_Cultist",       "Cultist", "JuteRed 1-2" },
            new[] { "TrollFrost",            null, "TrollHide 1-2" },
            new[] { "Dragon",                "Moder", "FreezeGland 2-3, Crystal 2-4, DragonEgg 1 10%" },
            new[] { "Lox",                   null, "LoxPelt 1" },
            new[] { "Deathsquito",           null, "Needle 1" },
            new[] { "Goblin",                "Fuling", "BlackMetalScrap 1-2" },
            new[] { "GoblinBrute",           "Fuling berserker", "BlackMetalScrap 2-3, GoblinTotem 1 5%" },
            new[] { "GoblinShaman",          "Fuling shaman", "BlackMetalScrap 1-2" },
            new[] { "BlobTar",               "Growth", "Tar 1-2" },
            new[] { "GoblinKing",            "Yagluth", "BlackMetalScrap 3-5, GoblinTotem 1 10%" },
            new[] { "Seeker",                null, "Carapace 1-2" },
            new[] { "SeekerBrute",           "Seeker soldier", "Carapace 2-3, Mandible 1 25%" },
            new[] { "Tick",                  null, "GiantBloodSack 1" },
            new[] { "Gjall",                 null, "Bilebag 1" },
            new[] { "Hare",                  null, "ScaleHide 1-2" },
            new[] { "Dverger",               "Dvergr", "BlackMarble 1-2, Softtissue 1 25%" },
            new[] { "SeekerQueen",           "The Queen", "Carapace 3-5, RoyalJelly 1-2" },
            new[] { "Asksvin",               null, "AskHide 1-2, AskBladder 1 25%" },
            new[] { "Charred_Melee",         "Charred warrior", "CharredBone 1-2" },
            new[] { "Charred_Archer",        "Charred marksman", "CharredBone 1-2" },
            new[] { "Charred_Mage",          "Charred warlock", "CharredBone 1-2" },
            new[] { "Charred_Twitcher",      "Charred twitcher", "CharredBone 1" },
            new[] { "Morgen",                null, "MorgenSinew 1-2" },
            new[] { "Volture",               null, "Feathers 1-2, VoltureEgg 1 25%" },
            new[] { "BlobLava",              "Lava blob", "SulfurStone 1-2, ProustitePowder 1 50%" },
            new[] { "BonemawSerpent",        "Bonemaw", "BonemawSerpentTooth 2-4" },
            new[] { "FallenValkyrie",        "Fallen Valkyrie", "CelestialFeather 1-2" },
            new[] { "Charred_Melee_Dyrnwyn", "Lord Reto", "CharredBone 2-3" },
            new[] { "Fader",                 null, "SulfurStone 2-4, ProustitePowder 1-2" },
            new[] { "Serpent",               null, "SerpentScale 2-4" },
            new[] { "Moose",                 null, "MooseHide 1-2, MooseSinew 1 50%" },
            new[] { "Seal",                  null, "SealHide 1-2, SealBlubber 1 25%" },
            new[] { "GoblinDeepNorth",       null, "Lingonberry 1-3" },
            new[] { "Elaking",               null, "ElakingHairBundle 1-2" },
            new[] { "ElakingMole",           null, "MoleClaws 1" },
            new[] { "BlobMorkMini",          null, "OozeMork 1" },
            new[] { "BlobMork",              null, "OozeMork 1-2" },
            new[] { "BlobFrost",             null, "Crystal 1-2" },
            new[] { "Frysling",              null, "FrostCore 1" },
            new[] { "Writhan",               null, "WrithanRoots 1-2" },
            new[] { "Barka",                 null, "BarkaBranch 1" },
            new[] { "JotunWitch",            null, "NornThread 1-2" },
            new[] { "JotunWarriorDualWield", null, "Leatherstraps 1-2" },
            new[] { "rae_OdinHorse",         "Odin horse from the OdinHorse mod", "rae_HorseHide 1" },
            new[] { "BestestDog",            "dog from the GoodestBoy mod", "BoneFragments 1-2" },
        };

        /// <summary>
        /// Keys ignore case, so "greydwarf" and "Greydwarf" name the same entry. AddTo lowercases
        /// these keys when it writes into the map.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> s_entries =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        // How many creatures the table holds.
        internal static int Count => Table.Length;

        // Bind one entry for every row in the table.
        internal static void Bind(Binder bind, Action changed)
        {
            // Rows are visited in table order, and each row produces exactly one entry.
            foreach (string[] row in Table)
            {
                string key = row[0];
                // Example: the Bjorn row carries "Bear", so its tooltip reads "What a tamed Bear
                // yields…".
                string who = Who(row);

                // The tooltip says an empty line keeps the creature's own drops. AddTo bears that
                // out by leaving an existing map row alone when the text is empty.
                string text = "What a tamed " + who + " yields. Empty: its own drops. none: nothing." +
                              " Format: see Product overrides.";

                // row[2] is the default text written when the config file has no value for this
                // prefab yet.
                ConfigEntry<string> entry = bind(Section, key, row[2], text);
                // Any edit of the line calls changed with no arguments; the sender and event args
                // are dropped.
                entry.SettingChanged += (s, e) => changed();
                // This assigns through the indexer rather than calling Add, so a key already
                // present, in any casing, is replaced instead of throwing.
                s_entries[key] = entry;
            }
        }

        // The name in the middle of the sentence. The plain name the table gives wins, with a
        // leading "The " dropped, so The Elder reads "What a tamed Elder yields".
        private static string Who(string[] row)
        {
            string name = row[1];
            // A null name and an empty name both fall through to splitting the prefab name.
            if (!string.IsNullOrEmpty(name))
            {
                // "The Queen" becomes "Queen". Names without that exact prefix, such as "Fallen
                // Valkyrie", are returned unchanged.
                return name.StartsWith("The ") ? name.Substring(4) : name;
            }

            // Cut the prefab name apart: Charred_Melee becomes Charred Melee, StoneGolem Stone golem.
            StringBuilder sb = new StringBuilder();
            string key = row[0];
            // Walks the prefab name one character at a time, so the result is never shorter than
            // the key.
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // An underscore becomes a space. The next letter keeps its case, since '_' is not
                // lowercase, which is why Charred_Melee keeps its capital M.
                if (c == '_')
                {
                    sb.Append(' ');
                }
                else if (i > 0 && char.IsUpper(c) && char.IsLower(key[i - 1]))
                {
                    // The name is split only where a lowercase letter is followed by an uppercase
                    // one: "BlobMorkMini" gives "Blob mork mini". A run of capitals is not split,
                    // and the first character is never touched because i > 0.
                    sb.Append(' ').Append(char.ToLowerInvariant(c));
                }
                else
                {
                    // Every other character, including digits and the leading capital, is copied
                    // unchanged.
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // Write the configured lines into the machine's table. An entry left empty keeps the
        // machine's default, so clearing a line back out does not cut that creature off the
        // bell. Rows the table does not know are kept as they are.
        internal static void AddTo(Dictionary<string, List<string[]>> map)
        {
            // Reads only the entries that Bind stored. If Bind has not run, the loop does nothing
            // and the map stays as given.
            foreach (KeyValuePair<string, ConfigEntry<string>> pair in s_entries)
            {
                // A null value counts as empty, and so does a line of only spaces once it is
                // trimmed.
                string raw = pair.Value.Value == null ? "" : pair.Value.Value.Trim();
                // Lowercased to match the map's keys: "Greydwarf_Elite" is written as
                // "greydwarf_elite".
                string key = pair.Key.ToLowerInvariant();

                // An empty line is skipped only when the map already has that creature. When the
                // map has no row for it, the empty text still goes to ParseItems below, and the
                // result is stored.
                if (raw.Length == 0 && map.ContainsKey(key))
                {
                    continue;
                }

                // A non-empty text always replaces the map's own row for that creature, whatever
                // it held.
                map[key] = YieldTable.ParseItems(raw);
            }
        }

        // The rows of the table, for the default file.
        internal static IEnumerable<string[]> Defaults()
        {
            // Returns the backing array itself in table order. Each row is {prefab, plain name or
            // null, default text}.
            return Table;
        }
    }
}
