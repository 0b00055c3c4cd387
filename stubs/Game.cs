// Stand-in for the game's own classes (global namespace, as in the game): the network view and its
// ZDO values, the clock, creatures, taming, items, pieces, the prefabs the game loads and a flat
// world. This game is its own host: it owns every object and delivers every RPC at once.
// Methods the mod patches keep their names and parameter names and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class ZDOVars
{
    public static readonly string s_tameLastFeeding = "TameLastFeeding";
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

/// <summary>The values the game keeps for one object, by key.</summary>
public class ZDO
{
    readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    public int GetInt(string key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public float GetFloat(string key, float defaultValue = 0f) => m_floats.TryGetValue(key, out float v) ? v : defaultValue;
    public long GetLong(string key, long defaultValue = 0L) => m_longs.TryGetValue(key, out long v) ? v : defaultValue;
    public void Set(string key, int value) => m_ints[key] = value;
    public void Set(string key, float value) => m_floats[key] = value;
    public void Set(string key, long value) => m_longs[key] = value;
}

/// <summary>Gives each live object a ZDO. This game owns every object; RPCs are delivered here at
/// once, with this game's id as the sender.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    void Awake() => m_zdo = new ZDO();
    void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.GetUID(), method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // The target argument is ignored and the handler runs inside this call. The game routes an
        // RPC through the network to the peers it names.
        if (IsValid() && m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

/// <summary>The session: the world's clock, which runs with the engine's time, this game's id and
/// the players.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static long s_uid;
    double m_worldSeconds = 2000.0;
    float m_startedAt;

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    void Awake()
    {
        instance = this;
        s_uid = 1 + Random.Range(0, int.MaxValue);
        m_startedAt = Time.time;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => s_uid;
    public DateTime GetTime() => new DateTime((long)((m_worldSeconds + Time.time - m_startedAt) * TimeSpan.TicksPerSecond));

    public List<PlayerInfo> GetPlayerList() => Player.s_players.Select((p, i) => new PlayerInfo
    {
        m_name = p.GetPlayerName(),
        m_characterID = new ZDOID(p == Player.m_localPlayer ? s_uid : s_uid + 1 + i, (uint)i + 1),
    }).ToList();

    public int GetNrOfPlayers() => Player.s_players.Count;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    /// <summary>The world's drop rate: rolled amounts are scaled by it.</summary>
    public float m_resourceRate = 1f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) =>
        Mathf.RoundToInt(Random.Range(amountMin, amountMax) * m_resourceRate);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>
    /// A word missing from this table stays as $word. The game's localization shows an unknown word
    /// in square brackets instead.
    /// </summary>
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "hud_tame", "Tame" }, { "hud_tamehappy", "Happy" }, { "hud_tamehungry", "Hungry" },
        { "enemy_boar", "Boar" }, { "enemy_boarpiggy", "Piggy" }, { "piece_workbench", "Workbench" },
        { "piece_woodpole", "Wood pole" }, { "item_wood", "Wood" }, { "item_bronze", "Bronze" },
        { "item_leatherscraps", "Leather scraps" }, { "item_boar_meat", "Boar meat" },
        { "item_trophy_boar", "Boar trophy" }, { "item_hammer", "Hammer" },
    };

    /// <summary>Replaces each $word that the table knows.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf('(');
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>The messages shown this session, as the HUD shows them.</summary>
    public static readonly List<string> s_shown = new List<string>();

    internal static void Show(MessageType type, string text)
    {
        text = Regex.Replace(Localization.instance.Localize(text), "<[^>]*>", "");
        s_shown.Add(text);
        Console.WriteLine("[HUD " + type + "] " + text);
    }
}

/// <summary>A flat world: the land is what the engine's land ray finds.</summary>
public class Heightmap : MonoBehaviour
{
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        bool found = Physics.Raycast(new Vector3(worldPos.x, 10000f, worldPos.z), Vector3.down, out RaycastHit hit,
            20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
        height = found ? hit.point.y : 0f;
        return found;
    }
}

/// <summary>A ward: inside its radius no one has access. The stand-in world places none.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !s_allAreas.Any(a => a != null && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 10f;
    public bool m_boss;
    protected ZNetView m_nview;
    int m_level = 1;
    bool m_tamed, m_dead;
    float m_hitPoints;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitPoints = m_health;
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        // The level lives only in this field. The game stores it in the object's ZDO as well.
        m_level = Math.Max(1, level);
        LevelEffects fx = GetComponentInChildren<LevelEffects>();
        if (fx != null) fx.SetupLevelVisualization(m_level);
    }

    public bool IsTamed() => m_tamed;
    /// <summary>
    /// Tamed is kept only in this field. The game stores it in the object's ZDO.
    /// </summary>
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;

    /// <summary>At no health the creature dies.</summary>
    public void SetHealth(float health)
    {
        m_hitPoints = Math.Max(0f, health);
        if (m_hitPoints <= 0f && !m_dead) OnDeath();
    }

    /// <summary>Its drops fall where it died, then it is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops != null) drops.OnDeath();
        Object.Destroy(gameObject);
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.Show(type, msg);
}

/// <summary>Taming: the last feeding is kept in the ZDO, and the animal is hungry once
/// m_fedDuration seconds have passed since.</summary>
public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 3000f;
    ZNetView m_nview;
    Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public void Feed() => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        var fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_character.m_name;
        if (m_character.IsTamed()) text += " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
        return Localization.instance.Localize(text);
    }
}

/// <summary>Present while a creature is young.</summary>
public class Growup : MonoBehaviour { }

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f, m_hue, m_saturation, m_value;
    }

    /// <summary>The looks for levels 2 and up.</summary>
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    Character m_character;

    void Awake() => m_character = GetComponentInParent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || level - 2 >= m_levelSetups.Count) return;
        float scale = m_levelSetups[level - 2].m_scale;
        transform.localScale = new Vector3(scale, scale, scale);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int index = (m_character != null ? m_character.GetLevel() : 1) - 2;
        LevelSetup look = index >= 0 && index < m_levelSetups.Count ? m_levelSetups[index] : new LevelSetup();
        hue = look.m_hue; saturation = look.m_saturation; value = look.m_value;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    /// <summary>The game's rule: chance and amount double for every star on drops with
    /// m_levelMultiplier, one per player for m_onePerPlayer, amounts capped at 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int multiplier = m_character != null ? (int)Math.Pow(2, Math.Max(0, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * multiplier : drop.m_chance;
            if (Random.value > chance) continue;
            int amount = drop.m_dontScale || Game.instance == null
                ? Random.Range(drop.m_amountMin, drop.m_amountMax)
                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier) amount *= multiplier;
            if (drop.m_onePerPlayer) amount = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            amount = Math.Min(amount, 100);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        Vector3 at = transform.position + Vector3.up * 0.75f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            int maxStack = Math.Max(1, drop.Key.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 1);
            for (int left = drop.Value; left > 0; left -= maxStack)
            {
                GameObject item = Object.Instantiate(drop.Key, at + Random.insideUnitSphere * 0.5f, Quaternion.identity);
                item.GetComponent<ItemDrop>()?.SetStack(Math.Min(left, maxStack));
            }
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, Trophy = 13, Tool = 19 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_food, m_foodStamina;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_worldLevel;
    }

    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, Furniture = 4 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This searches m_items on every call, so items added after Awake are found. The game looks
    /// names up in a hash table that is filled from m_items when it registers items, so it misses
    /// items added later until they are registered again.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This searches m_prefabs on every call. The game looks prefabs up by name hash in a table
    /// built in Awake, so prefabs added to the list afterwards are not found there.
    /// </summary>
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The game's start: its prefabs (made once, kept for the whole process like the game's
/// assets), the scene that lists them, the world with its clock and the local player.</summary>
public static class GameHost
{
    static List<GameObject> s_prefabs;

    /// <summary>Raised once the game's prefabs are loaded.</summary>
    public static event Action PrefabsLoaded;

    public static List<GameObject> Prefabs => s_prefabs ?? (s_prefabs = MakePrefabs());

    /// <summary>Loads the prefabs into the scene and the item database, then starts the world with
    /// the local player standing at a spot.</summary>
    public static Player Start(string playerName, Vector3 at)
    {
        var scene = new GameObject("_NetScene");
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
        scene.AddComponent<ObjectDB>().m_items.AddRange(Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        scene.AddComponent<AudioMan>().m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        PrefabsLoaded?.Invoke();

        var world = new GameObject("_World");
        world.AddComponent<Game>();
        world.AddComponent<ZNet>();
        var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        Player player = body.AddComponent<Player>();
        player.m_playerName = playerName;
        player.m_name = playerName;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Builds a prefab of the scene at a spot.</summary>
    public static GameObject Spawn(string prefab, Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    static List<GameObject> MakePrefabs()
    {
        var assets = new GameObject("_Assets");
        assets.SetActive(false);
        Object.DontDestroyOnLoad(assets);
        GameObject Make(string name, string layer)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(assets.transform, false);
            go.AddComponent<ZNetView>();
            return go;
        }
        void Model(GameObject go, string material, Vector3 size)
        {
            var model = new GameObject("new") { layer = go.layer };
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            model.AddComponent<MeshFilter>().sharedMesh = Box(size);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        }
        var prefabs = new List<GameObject>();
        GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack, float food = 0f)
        {
            GameObject go = Make(name, "item");
            Model(go, name.ToLowerInvariant() + "_mat", new Vector3(0.3f, 0.2f, 0.3f));
            go.AddComponent<Rigidbody>();
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token; shared.m_itemType = type; shared.m_maxStackSize = stack; shared.m_food = food;
            prefabs.Add(go);
            return go;
        }

        GameObject pole = Make("wood_pole2", "piece");
        Model(pole, "wood_mat", new Vector3(0.2f, 2f, 0.2f));
        pole.AddComponent<Piece>().m_name = "$piece_woodpole";
        pole.AddComponent<WearNTear>();
        BoxCollider solid = pole.AddComponent<BoxCollider>();
        solid.center = new Vector3(0f, 1f, 0f);
        solid.size = new Vector3(0.2f, 2f, 0.2f);
        prefabs.Add(pole);

        GameObject bench = Make("piece_workbench", "piece");
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        prefabs.Add(bench);

        GameObject table = Make("_HammerPieceTable", "Default");
        table.AddComponent<PieceTable>();
        prefabs.Add(table);
        Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1).GetComponent<ItemDrop>()
            .m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();

        GameObject wood = Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, 30);
        GameObject leather = Item("LeatherScraps", "$item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50);
        GameObject meat = Item("RawMeat", "$item_boar_meat", ItemDrop.ItemData.ItemType.Consumable, 20, 30f);
        GameObject trophy = Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 20);

        GameObject boar = Make("Boar", "character");
        Character c = boar.AddComponent<Character>();
        c.m_name = "$enemy_boar"; c.m_health = 10f;
        boar.AddComponent<Tameable>();
        boar.AddComponent<CharacterDrop>().m_drops = new List<CharacterDrop.Drop>
        {
            new CharacterDrop.Drop { m_prefab = leather, m_amountMin = 1, m_amountMax = 3 },
            new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 3 },
            new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.15f, m_levelMultiplier = false },
        };
        var visual = new GameObject("Visual") { layer = boar.layer };
        visual.transform.SetParent(boar.transform, false);
        visual.AddComponent<LevelEffects>().m_levelSetups = new List<LevelEffects.LevelSetup>
        {
            new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = 0.1f, m_saturation = 0.1f, m_value = 0.05f },
            new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = -0.1f, m_saturation = 0.2f, m_value = 0.1f },
        };
        prefabs.Add(boar);

        GameObject piggy = Make("Boar_piggy", "character");
        Character young = piggy.AddComponent<Character>();
        young.m_name = "$enemy_boarpiggy"; young.m_health = 5f;
        piggy.AddComponent<Tameable>();
        piggy.AddComponent<Growup>();
        prefabs.Add(piggy);
        return prefabs;
    }

    static Mesh Box(Vector3 size)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            v.Add(Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
        var mesh = new Mesh { name = "box" };
        mesh.SetVertices(v);
        mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateNormals();
        return mesh;
    }
}
