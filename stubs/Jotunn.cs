// Stand-in for Jotunn, the modding library: prefab lookup and cloning once the game's prefabs are
// loaded, custom pieces added to their piece table, and the host's admin-only settings copied in.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }
    public static class PieceCategories { public const string Misc = "Misc"; }
    public static class CraftingStations { public const string Workbench = "piece_workbench"; }

    /// <summary>Marks a setting for the settings menu; admin-only settings take the host's value.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; }
        public PieceConfig Config { get; }

        /// <summary>Takes the piece's name, description, icon and category from the config.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            // This stub only stores fixReference and resolves no mock references, unlike Jotunn,
            // which swaps them for the game's prefabs when it is true.
            PiecePrefab = piecePrefab; FixReference = fixReference; Config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
            // A category that is not a PieceCategory name leaves the piece's own category in this
            // stub, unlike Jotunn, which creates a custom category of that name.
            if (Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category)) Piece.m_category = category;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised each time the game's prefabs are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        readonly List<GameObject> m_clones = new List<GameObject>();
        GameObject m_container;

        static PrefabManager()
        {
            GameHost.PrefabsLoaded += () =>
            {
                OnVanillaPrefabsAvailable?.Invoke();
                PieceManager.Instance.RegisterInPieceTables();
            };
        }

        /// <summary>A prefab by name: this library's clones, then the game's prefabs and items.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject found = m_clones.FirstOrDefault(p => p != null && p.name == name);
            if (found == null && ZNetScene.instance != null) found = ZNetScene.instance.GetPrefab(name);
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>Clones a prefab under an inactive holder, so the clone never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, m_container.transform);
            clone.name = name;
            m_clones.Add(clone);
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public void AddPiece(CustomPiece customPiece) => m_pieces.Add(customPiece);

        /// <summary>Resolves each added piece's requirements and crafting station, lists it in its
        /// piece table and makes it a prefab the game can build; then raises OnPiecesRegistered.</summary>
        internal void RegisterInPieceTables()
        {
            foreach (CustomPiece custom in m_pieces.Where(p => p.PiecePrefab != null))
            {
                PieceConfig config = custom.Config;
                custom.Piece.m_resources = config.Requirements
                    .Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover })
                    .Where(r => r.m_resItem != null).ToArray();
                custom.Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation ?? "")?.GetComponent<CraftingStation>();
                PieceTable table = PrefabManager.Instance.GetPrefab(config.PieceTable ?? PieceTables.Hammer)?.GetComponent<PieceTable>();
                if (table != null && !table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
                if (!ZNetScene.instance.m_prefabs.Contains(custom.PiecePrefab)) ZNetScene.instance.m_prefabs.Add(custom.PiecePrefab);
            }
            // Pieces are dropped after one registration in this stub, so a later prefab load lists
            // none of them again, unlike Jotunn, which keeps its custom pieces and adds them on
            // each load.
            m_pieces.Clear();
            OnPiecesRegistered?.Invoke();
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization) { InitialSynchronization = initialSynchronization; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Joining a host: its values of the loaded plug-ins' admin-only settings replace the
        /// local ones for the session (the local files are left as they are).</summary>
        public void SynchronizeWith(ConfigFile host)
        {
            foreach (ConfigFile local in Chainloader.Plugins.Select(p => p.Config))
            {
                foreach (ConfigEntryBase entry in local.Entries)
                    if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)
                        && host.TryGetText(entry.Definition, out string text)) local.SetWithoutSaving(entry, text);
            }
            // Every call reports an initial synchronization in this stub; Jotunn reports false for
            // later updates that the server sends.
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(true));
        }
    }
}
