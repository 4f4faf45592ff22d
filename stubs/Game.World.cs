/*
 * Stand-in for the game's world-side classes, in the global namespace: the local Player with the
 * inventory, the foods being eaten and the known items; Inventory; Container, whose Awake makes
 * its inventory; wards (PrivateArea.CheckAccess), TombStone, ZNetView; ZNet, whose Shutdown
 * leaves the world and which counts the other players connected; Game's pause, refused while
 * other players are connected; CraftingStation (the stations that exist, found by name in range,
 * their level from the extensions near them), StationExtension and CookingStation. The methods
 * the plug-in patches are NoInlining so the patches take hold.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    private readonly Inventory m_inventory = new Inventory();
    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public Inventory GetInventory() => m_inventory;

    public List<Food> GetFoods() => m_foods;

    public long GetPlayerID() => m_playerID;

    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

/// <summary>A ward: inside its radius only the player who built it has access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.isActiveAndEnabled || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            Piece piece = area.GetComponent<Piece>();
            if (piece == null || piece.GetCreator() != me) return false;
        }
        return true;
    }
}

public class TombStone : MonoBehaviour
{
}

/// <summary>An object's network view: valid while the object lives in the world.</summary>
public class ZNetView : MonoBehaviour
{
    private bool m_valid;

    private void Awake() => m_valid = true;

    private void OnDestroy() => m_valid = false;

    public bool IsValid() => m_valid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Other players connected to this world.</summary>
    public int m_otherPlayers;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Leaves the world: the connection is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_otherPlayers = 0;
        if (instance == this) instance = null;
    }
}

public static class Game
{
    private static bool m_paused;

    /// <summary>Refused while other players are connected.</summary>
    public static void Pause()
    {
        if (ZNet.instance != null && ZNet.instance.m_otherPlayers > 0) return;
        m_paused = true;
    }

    public static void Unpause() => m_paused = false;

    public static bool IsPaused() => m_paused;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation station in m_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= range) stations.Add(station);
    }

    /// <summary>1, and one more for each kind of extension of this station built near it.</summary>
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension ext in StationExtension.m_allExtensions)
        {
            if (ext.m_craftingStation == null || ext.m_craftingStation.m_name != m_name) continue;
            if (Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance) kinds.Add(Utils.GetPrefabName(ext.gameObject));
        }
        return 1 + kinds.Count;
    }
}

public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => m_allExtensions.Add(this);

    private void OnDestroy() => m_allExtensions.Remove(this);
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();
}
