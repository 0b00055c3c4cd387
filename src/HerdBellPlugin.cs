/*
 * Sets up the HerdBell plugin: it binds every setting, applies Harmony patches and adds the Herd
 * bell as a Hammer build piece once the game's own prefabs exist. Settings come in two kinds:
 * host-synced ones, tagged admin-only and noted "Set by the host", and each player's own, noted
 * "Each player's own setting". The bell is a clone of the first vanilla pole found, with
 * decorations, a HerdBell component and a recipe parsed from an "Item:Amount" text. Its recipe is
 * rebuilt from the current text whenever that setting changes, the host's configuration arrives or
 * pieces are registered. StarLooks patches LevelEffects so creatures with more stars than the game
 * has looks for reuse the top look, optionally scaled up per extra star.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace HerdBellMod
{
    /// <summary>
    /// Jotunn's network check requires every player to have this mod, with versions compared down
    /// to the minor number.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class HerdBellPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf removes exactly the patches made
        /// under it.
        /// </summary>
        public const string Guid = "sylero.HerdBell";
        public const string ModName = "HerdBell";
        public const string Version = "1.0.14";
        /// <summary>
        /// Name of the cloned bell prefab; it must stay unique among all prefabs.
        /// </summary>
        public const string BellPrefabName = "sylero_herd_bell";

        /// <summary>
        /// Assigned first thing in Awake; the static helpers and patches log through it, so it is
        /// null before the plugin wakes.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // ----- config -----
        internal static ConfigEntry<bool> RequireBell, RequireFed, SlowerForBigCreatures,
            AutoDrop, DeathDrop, BossesYield, GentleStarDrops, KillLikeBell, WildToo,
            ShowOnCreatures, DropAtPlayer;
        internal static ConfigEntry<float> BellRadius, YieldMinutes, StarBonus, BellVolume, ExtraPerStar;
        internal static ConfigEntry<int> MaxStored, DoublingStars;
        internal static ConfigEntry<string> Overrides, Excluded, BellRecipe;

        /// <summary>
        /// Kept so OnDestroy can undo the patches applied in Awake.
        /// </summary>
        private Harmony m_harmony;
        /// <summary>
        /// Set only after the bell piece was added successfully; until then ApplyBellRecipe has
        /// nothing to update and returns.
        /// </summary>
        private static GameObject s_bell;

        // Tooltip notes added to every setting's description.
        internal const string HostNote = "Set by the host.";
        /// <summary>
        /// WithNote appends one of these two notes to a setting's tooltip so players can tell
        /// synced settings from personal ones.
        /// </summary>
        internal const string OwnNote = "Each player's own setting.";

        /// <summary>
        /// BindConfig must run before the SettingChanged handlers are attached, because the entries
        /// are null until bound; Config.Save then writes every default into the file so all keys
        /// appear there.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BindConfig();
            Config.Save();

            // Overrides and the creature list can be changed in the host's settings menu during a
            // session; the cached yield table must then be rebuilt.
            Overrides.SettingChanged += (s, e) => YieldTable.ClearCache();
            Excluded.SettingChanged += (s, e) => YieldTable.ClearCache();
            BossesYield.SettingChanged += (s, e) => YieldTable.ClearCache();
            // A new recipe text takes effect on the already registered bell without a restart.
            BellRecipe.SettingChanged += (s, e) => ApplyBellRecipe();

            // After the host's values arrive, the bell's cost is rebuilt from the host's recipe
            // text rather than the local one.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyBellRecipe();
            // Runs once pieces are registered, so the recipe is resolved against ObjectDB items
            // even when the bell was registered with the local text.
            PieceManager.OnPiecesRegistered += ApplyBellRecipe;

            // Only these three classes are patched; a patch placed in any other class would not be
            // applied.
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(Patches));
            m_harmony.PatchAll(typeof(StarDrops));
            m_harmony.PatchAll(typeof(StarLooks));
            // RegisterPieces unsubscribes itself in its finally block, so the bell is built at
            // most once per session.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;

            Log.LogInfo($"{ModName} {Version} loaded.");
            // Logs the local death-drop value at startup, noting that once joined the host's value
            // applies.
            FileLog.Info(Log, "Stored yield drops on death: " + (DeathDrop.Value ? "on" : "off")
                + " in this file (the host's value applies once joined; the game that runs the animal drops it)");
        }

        private void OnDestroy()
        {
            // Null when Awake failed before Harmony was created.
            if (m_harmony != null) m_harmony.UnpatchSelf();
        }

        // ----- tooltips ----------------------------------------------------------

        internal static string WithNote(string description, string note)
        {
            // Makes appending idempotent: a description already ending in the note is returned
            // unchanged. Example: "How far a Herd bell reaches, in metres." ends with "." so it
            // gets " Set by the host."; "Volume of the bell" would get ". Set by the host."
            if (description.EndsWith(note)) return description;
            return description + (description.EndsWith(".") || description.EndsWith(")") ? " " : ". ") + note;
        }

        /// <summary>
        /// Binds a host-controlled entry: IsAdminOnly marks it for Jotunn to sync from the server
        /// and lock for non-admins in the settings menu.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return Config.Bind(section, key, value, new ConfigDescription(WithNote(description, HostNote), range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Binds a personal entry with no admin attribute, so it is not synced. Static and taking a
        /// ConfigFile so StarLooks.Bind can add its entries to the same file.
        /// </summary>
        internal static ConfigEntry<T> Own<T>(ConfigFile cfg, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(WithNote(description, OwnNote), range));
        }

        /// <summary>
        /// BepInEx keys entries by section and key text, so renaming either orphans the value saved
        /// in existing config files. The numbered prefixes order the sections in the settings menu.
        /// </summary>
        private void BindConfig()
        {
            // ----- Ranch -----
            RequireBell = Synced("1 - Ranch", "Needs a herd bell", true,
                "Animals only build up a yield while they are within reach of a Herd bell (like a Palworld ranch). Turn off to let every tamed animal yield anywhere.");
            // The range clamps out-of-range values from the file or menu to 5 to 60 metres.
            BellRadius = Synced("1 - Ranch", "Bell reach", 20f,
                "How far a Herd bell reaches, in metres.", new AcceptableValueRange<float>(5f, 60f));
            RequireFed = Synced("1 - Ranch", "Only while fed", true,
                "Animals only build up a yield while they are fed, so your crops and meat become feed. Turn off to make yield free.");
            YieldMinutes = Synced("1 - Ranch", "Minutes per yield", 15f,
                "Minutes a small animal (boar, hen, wolf) must spend fed near a bell for one yield. Counted in world time: real time while the world runs, and sleeping skips ahead.", new AcceptableValueRange<float>(1f, 240f));
            SlowerForBigCreatures = Synced("1 - Ranch", "Big creatures yield slower", true,
                "Tougher creatures take longer per yield (lox and stone golems about 2x, based on their health).");
            MaxStored = Synced("1 - Ranch", "Max stored yields", 4,
                "How many yields an animal holds before it stops producing until you ring the bell.", new AcceptableValueRange<int>(1, 20));
            // Also read by StarDrops when kill drops follow the bell: the scale is 1 + bonus ×
            // stars, so with 0.25 a 4-star (level 5) creature gets 1 + 0.25 × 4 = 2x.
            StarBonus = Synced("1 - Ranch", "Bonus per star", 0.25f,
                "Extra amount per star, as a share (0.25 = +25% per star, so a 4-star animal gives twice as much).", new AcceptableValueRange<float>(0f, 2f));
            AutoDrop = Synced("1 - Ranch", "Drop automatically", false,
                "Animals drop each yield at their feet as soon as it's ready, instead of waiting for the bell (handy with auto-pickup chests).");
            DeathDrop = Synced("1 - Ranch", "Stored yield drops on death", true,
                "When an animal that has yields stored dies (slaughtered with the Butcher knife, killed in a fight, or any other death), what it had stored drops where it fell, together with its normal kill drops: the same items and amounts ringing the bell would give for it, star bonus included. Any whole yields its fed time had earned since its last update are added first; a yield that was only partly done is lost. Done by the game that runs the animal (usually the nearest player's); if that player has an older HerdBell, the stored yield is lost as before. Off: the stored yield is lost with the animal.");

            // ----- Star drops -----
            GentleStarDrops = Synced("5 - Star drops", "Gentler star drops", true,
                "The game doubles what a creature drops when killed for every star it has: 1 star 2x, 2 stars 4x, 3 stars 8x, and so on, so animals bred to many stars (Procreation Plus allows up to 10, which is 1024x) drop absurd amounts. On: kill drops grow gently with stars, the same way as the bell's yields (see Like the bell), or with the curve below. Applies to every creature, wild or tame (see Wild creatures too), and only to drops that grow with stars in the game (not trophies or one-per-player drops). Off: the game's own doubling.");
            // On: StarDrops uses the bell's linear scale from Bonus per star. Off: it uses the
            // doubling curve set by Stars that double and Extra per star.
            KillLikeBell = Synced("5 - Star drops", "Like the bell", true,
                "Kill drops grow with stars exactly like the bell's yields: Bonus per star (under 1 - Ranch) more for every star. With 0.25: 1 star 1.25x, 2 stars 1.5x, 4 stars 2x, 10 stars 3.5x what a starless creature drops. Part amounts are rounded up or down by chance, so on average you get exactly that. Off: drops double per star up to Stars that double, then each star above adds Extra per star (with the defaults: 1 star 2x, 2 stars 4x, 3 stars 5x, 10 stars 12x).");
            WildToo = Synced("5 - Star drops", "Wild creatures too", true,
                "On: kill drops of wild creatures follow these rules too. Off: only tamed creatures' kill drops change; wild ones drop as in the game.");
            // With the doubling curve, StarDrops leaves any creature with at most this many stars
            // exactly as the game rolled it.
            DoublingStars = Synced("5 - Star drops", "Stars that double", 2,
                "Up to this many stars, drops double for every star as in the game (2 = the game's usual 1 and 2 star creatures are unchanged).",
                new AcceptableValueRange<int>(0, 5));
            // Example with doubling 2 and extra 1: a 3-star creature gets 2² + 1 × 1 = 5x its
            // starless drops.
            ExtraPerStar = Synced("5 - Star drops", "Extra per star", 1f,
                "For every star above Stars that double, this many times the creature's starless drops are added (1 = one more starless drop's worth per star).",
                new AcceptableValueRange<float>(0f, 10f));

            // ----- Products -----
            BossesYield = Synced("2 - Products", "Bosses yield", false,
                "Let tamed bosses yield (their entries under 4 - Creature yields). Off by default because bosses are meant to be fought, not farmed.");
            Overrides = Synced("2 - Products", "Product overrides", "",
                "Yields for creatures that have no entry under 4 - Creature yields (for example creatures from other mods), in one line. " +
                "Format: Creature = Item min-max chance%, Item2 ...; NextCreature = ... Creature and item names are prefab names. " +
                "A creature's own entry under 4 - Creature yields wins over this. Creatures listed nowhere yield their own drops, minus the excluded items.");
            // Items are matched by the words in their names, so "Trophy" covers every trophy
            // prefab.
            Excluded = Synced("2 - Products", "Excluded items", "Meat, Trophy, NeckTail, Fish, Coins, HardAntler, CryptKey, Wishbone, DragonTear, YagluthDrop, QueenDrop, FaderDrop",
                "Natural drops containing any of these words are never yielded (meat and trophies stay a reward for hunting).");

            // ----- creature yields: one setting per creature -----
            CreatureYields.Bind((section, key, value, description) => Synced(section, key, value, description), YieldTable.ClearCache);

            // ----- Recipe and display -----
            BellRecipe = Synced("1 - Ranch", "Bell recipe", "Wood:6,Bronze:2,LeatherScraps:2",
                "Cost of one Herd bell, as Item:Amount pairs separated by commas. Item names are the game's prefab names.");
            // Personal display setting; it does not affect what animals produce.
            ShowOnCreatures = Own(Config, "3 - Display", "Show yield on animals", true,
                "Show what an animal yields and how far along it is when you look at it.");
            BellVolume = Own(Config, "3 - Display", "Bell volume", 0.8f,
                "Volume of the bell.", new AcceptableValueRange<float>(0f, 1f));
            // StarLooks puts its three personal size settings in the same config file under 3 -
            // Display.
            StarLooks.Bind(Config);
            // Personal setting: each player chooses where their own collected yields land, even
            // when another game hands the items out.
            DropAtPlayer = Own(Config, "6 - Collecting", "Yields drop at your feet", true,
                "Where the things your herd brings in land when you ring a Herd bell. " +
                "On: they drop right at your own feet, a little in front of you, at the height you are standing at. " +
                "This works the same in caves and basements dug under the ground (for example with Hearth Below), " +
                "on upper floors and on bridges: they land where you are, not on the land above you. The spot is kept " +
                "out of walls, rock, the ground and the bell itself: if something solid is right in front of you, they " +
                "land closer to you, and if there is no floor in front of you (a ledge or a hole), they land right by " +
                "your feet. The items are handed out by the game that runs the animals, which may be another player's game; " +
                "they still land at the feet of whoever rang the bell. When your game is the one handing them out, On also " +
                "keeps each item's little scatter out of nearby walls. " +
                "Off: they drop between you and the bell as before, lifted onto the top of the land, " +
                "so under the ground they end up on the land above your cave.");
        }

        /// <summary>
        /// Runs when vanilla prefabs become available. Any failure is logged and leaves the game
        /// without a bell rather than stopping the plugin.
        /// </summary>
        private void RegisterPieces()
        {
            try
            {
                // Build the bell as a copy of a vanilla pole, which carries the WearNTear the game needs.
                // It gets its own icon, tooltip and recipe.
                string parent = null;
                // Candidates are tried in order and the first prefab that exists wins.
                foreach (string candidate in new[] { "wood_pole2", "wood_pole_log", "wood_pole" })
                {
                    if (PrefabManager.Instance.GetPrefab(candidate) != null) { parent = candidate; break; }
                }
                // Returning here still runs the finally block, so the handler is removed either
                // way.
                if (parent == null) { Log.LogError("No vanilla pole found to build the Herd bell from. The bell is not added."); return; }

                GameObject bell = PrefabManager.Instance.CreateClonedPrefab(BellPrefabName, parent);
                if (bell == null) { Log.LogError($"Cloning {parent} failed. The Herd bell is not added."); return; }

                WearNTear wnt = bell.GetComponent<WearNTear>();
                // Clears the pole's support flag so the bell does not act as structural support
                // for other pieces.
                if (wnt != null) wnt.m_supports = false;

                // dress it up before the piece is registered
                Transform swing = BellVisuals.Decorate(bell);
                // HerdBell is given the swinging part returned by Decorate to animate when rung.
                HerdBell bellScript = bell.AddComponent<HerdBell>();
                bellScript.m_swing = swing;

                PieceConfig piece = new PieceConfig();
                piece.Name = "Herd bell";
                piece.Description = "Tamed animals kept fed within reach of this bell build up a yield of their own materials. Ring it to collect.";
                piece.PieceTable = PieceTables.Hammer;
                piece.Category = PieceCategories.Misc;
                piece.CraftingStation = CraftingStations.Workbench;
                // LoadIcon returns null when the embedded image is missing or unreadable; the
                // piece is then registered without its own icon.
                piece.Icon = LoadIcon();
                // Uses the local recipe text at startup; the host's text replaces it later through
                // ApplyBellRecipe.
                piece.Requirements = ParseRecipe(BellRecipe.Value);

                PieceManager.Instance.AddPiece(new CustomPiece(bell, fixReference: false, piece));
                // Stored only after AddPiece succeeds, so an exception anywhere above leaves
                // s_bell null and recipe updates do nothing.
                s_bell = bell;
                FileLog.Info(Log, "Herd bell built from " + parent);
            }
            catch (Exception e)
            {
                Log.LogError("Registering the Herd bell failed: " + e);
            }
            finally
            {
                // Unsubscribing in finally ensures a later OnVanillaPrefabsAvailable does not
                // clone a second bell, even after an error.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            }
        }

        /// <summary>Apply the host's bell recipe whenever it changes.</summary>
        private static void ApplyBellRecipe()
        {
            try
            {
                // The events that call this can fire before the bell exists, before ObjectDB is
                // loaded or before settings are bound; each case is a silent no-op.
                if (s_bell == null || ObjectDB.instance == null || BellRecipe == null) return;
                Piece piece = s_bell.GetComponent<Piece>();
                if (piece == null) return;

                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                // ParseRecipe never returns an empty list, falling back to 6 Wood, but its item
                // names are not checked; that happens here.
                foreach (RequirementConfig r in ParseRecipe(BellRecipe.Value))
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(r.Item);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    // An unknown item name is skipped with a warning, while the valid pairs still
                    // apply.
                    if (drop == null) { Log.LogWarning($"Bell recipe: no item called {r.Item}"); continue; }
                    Piece.Requirement req = new Piece.Requirement();
                    req.m_resItem = drop;
                    req.m_amount = r.Amount;
                    // Marks each resource as recoverable, so it is refunded when the bell is torn
                    // down.
                    req.m_recover = true;
                    reqs.Add(req);
                }
                // If no name resolved, the bell keeps its previous cost rather than becoming free.
                if (reqs.Count > 0) piece.m_resources = reqs.ToArray();
            }
            catch (Exception e)
            {
                Log.LogWarning("Updating the bell recipe failed: " + e.Message);
            }
        }

        /// <summary>
        /// Splits on commas, then colons, trimming both halves. Example: "Wood:6,
        /// Bronze:2,Stone,Flint:0" gives Wood 6 and Bronze 2; "Stone" has no amount and "Flint:0"
        /// is not positive, so both are dropped. Null, empty or fully invalid text falls back to
        /// Wood 6.
        /// </summary>
        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            List<RequirementConfig> result = new List<RequirementConfig>();
            if (!string.IsNullOrEmpty(recipe))
            {
                foreach (string part in recipe.Split(','))
                {
                    string[] bits = part.Split(':');
                    int amount;
                    if (bits.Length == 2 && int.TryParse(bits[1].Trim(), out amount) && amount > 0)
                        result.Add(new RequirementConfig { Item = bits[0].Trim(), Amount = amount, Recover = true });
                }
            }
            if (result.Count == 0) result.Add(new RequirementConfig { Item = "Wood", Amount = 6, Recover = true });
            return result.ToArray();
        }

        private static Sprite LoadIcon()
        {
            try
            {
                // The resource name is the assembly's default namespace plus the file name; a
                // wrong name returns null instead of throwing.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HerdBell.icon.png"))
                {
                    if (stream == null) return null;
                    // The buffer is sized from the stream's length, so the loop below stops early
                    // only if the stream ends sooner than it reports.
                    byte[] data = new byte[stream.Length];
                    // a single Read may return fewer bytes than asked; loop until the whole file is in
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // real dimensions, which the sprite rect then reads.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(texture, data);
                    texture.name = "sylero_herd_bell_icon";
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load the Herd bell icon: " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// How creatures with more stars than the game has a look for look: bigger by default, and the
    /// size is yours to change per player.
    /// </summary>
    internal static class StarLooks
    {
        /// <summary>
        /// AsInTheGame leaves the game's handling alone; SameAsTwoStars reuses the top look; Bigger
        /// also scales creatures up per extra star.
        /// </summary>
        internal enum Look { AsInTheGame, SameAsTwoStars, Bigger }

        internal const string Section = "3 - Display";
        internal static ConfigEntry<Look> Mode;
        internal static ConfigEntry<float> PerStar, Biggest;
        /// <summary>
        /// The size patches run in SetupLevelVisualization, so creatures that are already set up
        /// keep their old look until they load again.
        /// </summary>
        private const string WhenSeen = "Changes show on creatures that load after you change it.";

        internal static void Bind(ConfigFile cfg)
        {
            Mode = HerdBellPlugin.Own(cfg, Section, "Looks above 2 stars", Look.Bigger,
                "How creatures with more stars than the game has a look for (usually 2) look. In the game they look like a starless one. " +
                "SameAsTwoStars: they keep the top look (its size, colours and extra parts). Bigger: the top look, and a little bigger for " +
                "every star above it (Bigger per star, up to Biggest size). AsInTheGame: as in the game. " + WhenSeen);
            PerStar = HerdBellPlugin.Own(cfg, Section, "Bigger per star", 0.06f,
                "With Bigger: how much bigger a creature looks for every star above the top look, as a share of that look's size " +
                "(0.06 = 6% per star, so a 5-star creature is 18% bigger than a 2-star one). Only how it looks: it doesn't hit harder " +
                "or take more room. " + WhenSeen, new AcceptableValueRange<float>(0f, 0.5f));
            Biggest = HerdBellPlugin.Own(cfg, Section, "Biggest size", 1.5f,
                "With Bigger: the most a creature grows, compared to the size of its top look (1.5 = half as big again). " + WhenSeen,
                new AcceptableValueRange<float>(1f, 3f));
        }

        /// <summary>The visual size multiplier per star above the top look: perStar per star, up to biggest.</summary>
        internal static float Grow(int extra, float perStar, float biggest)
        {
            // Size factor for stars above the top look. Example: 3 extra stars at 0.06 each give
            // min(1 + 0.18, 1.5) = 1.18; 10 extra stars give 1.6, capped at 1.5. A negative
            // perStar counts as 0, a biggest below 1 counts as 1, and zero extra stars give 1.
            return extra > 0 ? Mathf.Min(1f + extra * Mathf.Max(0f, perStar), Mathf.Max(1f, biggest)) : 1f;
        }

        /// <summary>The number of the creature's top look in the game: 1 for a starless one, up to the most
        /// the game has (usually 2).</summary>
        internal static int Top(LevelEffects fx)
        {
            // Returns a level number, where level 1 is starless and level setups start at level 2,
            // so the top look's setup sits at index top - 2. Example: two setups give top 3 (2
            // stars) and setup index 1.
            return fx != null && fx.m_levelSetups != null ? fx.m_levelSetups.Count + 1 : 1;
        }

        // A level past the top look is set up as the top look instead; with Bigger the result is then
        // scaled up a little for every star above it.
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        [HarmonyPrefix]
        private static void Before(LevelEffects __instance, ref int level, out int __state)
        {
            // The original level is handed to the postfix through __state, because the level below
            // may be lowered.
            __state = level;
            try
            {
                if (Mode == null || Mode.Value == Look.AsInTheGame) return;
                int top = Top(__instance);
                // top ≥ 2 means at least one level setup exists. Example: a 5-star creature (level
                // 6) with top 3 is set up as level 3.
                if (top >= 2 && level > top) level = top;
            }
            catch { }
        }

        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        [HarmonyPostfix]
        private static void After(LevelEffects __instance, int __state)
        {
            try
            {
                if (Mode == null || Mode.Value != Look.Bigger) return;
                int top = Top(__instance);
                // Nothing to scale when there is no level setup or the creature is within the
                // game's looks.
                if (top < 2 || __state <= top) return;
                // Scale of the top look times the growth per extra star. Example: a setup scale of
                // 1.1 with 3 extra stars gives 1.1 × 1.18 ≈ 1.30, applied evenly on all three axes
                // after the game's own setup.
                float scale = __instance.m_levelSetups[top - 2].m_scale * Grow(__state - top, PerStar.Value, Biggest.Value);
                __instance.transform.localScale = new Vector3(scale, scale, scale);
            }
            catch (Exception e)
            {
                HerdBellPlugin.Log.LogDebug("Star look failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reads LevelEffects' private m_character field through a compiled accessor instead of
        /// reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<LevelEffects, Character> Owner
            = AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");

        /// <summary>
        /// Returning false skips the game's GetColorChanges and uses the top look's hue, saturation
        /// and value; returning true lets the game's method run.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
        [HarmonyPrefix]
        private static bool Colours(LevelEffects __instance, ref float hue, ref float saturation, ref float value)
        {
            try
            {
                if (Mode == null || Mode.Value == Look.AsInTheGame) return true;
                Character ch = Owner(__instance);
                int top = Top(__instance);
                // Checks the character's actual level, because this method is not given the level
                // lowered by the prefix.
                if (ch == null || top < 2 || ch.GetLevel() <= top) return true;
                LevelEffects.LevelSetup look = __instance.m_levelSetups[top - 2];
                hue = look.m_hue; saturation = look.m_saturation; value = look.m_value;
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Data holder with public fields and no behaviour.
    /// </summary>
    internal sealed class Product
    {
        public GameObject Prefab;
        public string Name;
        public int Min, Max;
        public float Chance; // 0..1
    }
}
