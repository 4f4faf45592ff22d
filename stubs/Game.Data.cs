/*
 * Stand-in for the game's data classes, in the global namespace as the game has them: items and
 * their shared data, recipes, pieces, the item database and the prefab registry, vegetation and
 * spawn lists, biomes, creatures and what they drop, grow into and hatch from, traders, feasts,
 * station extensions, converters, pickables, plants, hives, sap collectors, drop tables, the
 * Localization table and Utils.GetPrefabName. Only the fields and methods the plug-in reads, and
 * the few the host fills them through.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        /// <summary>
        /// Only two types, with Material at zero, whereas the game's list starts with None and has
        /// many more.
        /// </summary>
        public enum ItemType
        {
            Material,
            Consumable,
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    private long m_creator;

    public long GetCreator() => m_creator;

    public void SetCreator(long uid) => m_creator = uid;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// The flag values differ from the game's, where Swamp is 2, BlackForest 8, Ocean 256 and
    /// Mistlands 512, so numbers stored or combined here do not match the game's.
    /// </summary>
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Ocean = 8,
        Mountain = 16,
        Plains = 32,
        Mistlands = 64,
        AshLands = 128,
        DeepNorth = 256,
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public class ZoneVegetation
    {
        public bool m_enable = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// The game's list starts with Players and orders the others differently, so the numeric values
    /// differ.
    /// </summary>
    public enum Faction
    {
        AnimalsVeg,
        ForestMonsters,
        Undead,
        SeaMonsters,
        MountainMonsters,
        PlainsMonsters,
        MistlandsMonsters,
        Dverger,
        Demon,
        Boss,
    }

    public string m_name = "";
    public Faction m_faction;
    public string m_defeatSetGlobalKey = "";
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public string m_requiredGlobalKey = "";
    }
}

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
    }
}

/// <summary>The names table: "$key" words in a text are swapped for their translation, "[key]" where there is none.</summary>
public class Localization
{
    private static readonly Regex Word = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Null until the host assigns one, whereas the game creates its instance on first read.
    /// </summary>
    public static Localization instance;

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        return Word.Replace(text ?? "", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
    }
}

/// <summary>The component that localizes a UI text of the game's.</summary>
public class Localize : MonoBehaviour
{
}

public static class Utils
{
    /// <summary>An instance's name less the "(Clone)" that instantiating added.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        // Cuts only at "(Clone)", whereas the game cuts the name at its first space or opening
        // parenthesis.
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
