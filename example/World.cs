/*
 * The stand-in game's data and world, as the start sets them up. SetUpGame makes what the game has
 * before any mod loads: the names table, the item database and the prefab registry (prefabs are
 * assets, kept inactive so they never wake), vegetation, the GUI canvas with the game's text
 * prompt, and the game's own singletons. Load then makes the world, as the game does after its
 * mods: the player with what they carry, eat and know, four chests, the cooking station and the
 * fire, all waking as they are made. Leave shuts the world down and takes it away again.
 *
 * Its foods cover every kind of source the plug-in tells apart: recipes at a station (one needing
 * the station's upgrade, one taking any one of two ingredients, one giving eitr), a feast served
 * from its piece, meat cooked on a fire from what a boar drops, a farmed carrot, wild berries,
 * honey from a hive, sweetbread sold after a boss is beaten, cheese a goat drops; and a soup with
 * no icon that must be left out.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TomeOfFoods.Example
{
    /// <summary>
    /// SetUpGame builds inactive registry prefabs and game data, Load builds live objects, and
    /// Leave removes only the live ones. The prefabs stay until Host.Dispose.
    /// </summary>
    public sealed class World
    {
        /// <summary>The player's own id; the private chest is another player's.</summary>
        public const long PlayerId = 1;
        /// <summary>
        /// Made the creator of the private chest in Load.
        /// </summary>
        public const long OtherPlayerId = 999;

        /// <summary>
        /// Prefabs by name. A second NewPrefab with the same name replaces the entry here, while
        /// the scene list keeps both.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Every object Load makes, so that Leave can destroy them. Prefabs are never added.
        /// </summary>
        private readonly List<GameObject> _live = new List<GameObject>();
        private ObjectDB _db;
        private ZNetScene _scene;
        private ZoneSystem _zones;
        /// <summary>
        /// Filled in MakeData and handed to the live spawn system in Load.
        /// </summary>
        private SpawnSystemList _spawns;

        /// <summary>
        /// The root named "GUI". Host searches it for everything shown.
        /// </summary>
        public GameObject Canvas { get; private set; }

        /// <summary>
        /// Null before Load and after Leave.
        /// </summary>
        public Player Player { get; private set; }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary.
        /// </summary>
        public GameObject Prefab(string name) => _prefabs[name];

        public ItemDrop Item(string name) => _prefabs[name].GetComponent<ItemDrop>();

        // ----- the game, before any mod ----------------------------------------------------

        public void SetUpGame()
        {
            // Made first, because Word adds every name to it while MakeData runs.
            Localization.instance = new Localization();
            // One active object carries the database, the scene, the zones and the singletons, so
            // each component wakes as it is added.
            GameObject main = new GameObject("_GameMain");
            _db = main.AddComponent<ObjectDB>();
            _scene = main.AddComponent<ZNetScene>();
            _zones = main.AddComponent<ZoneSystem>();
            // The singletons Host reads through instance fields or static calls, among them
            // Console, Chat, GameCamera and Menu.
            foreach (Type t in new[] { typeof(EventSystem), typeof(GameCamera), typeof(Menu), typeof(Console), typeof(Chat),
                         typeof(Minimap), typeof(Hud), typeof(MessageHud) })
                main.AddComponent(t);
            Game.Unpause();
            // The game starts running with the cursor locked, so the first Screen reads "cursor
            // locked, running".
            ZCursor.LockState = CursorLockMode.Locked;
            MakeCanvas();
            MakeData();
        }

        /// <summary>
        /// Builds the game's text prompt: a TextInput on a child that fills the canvas, and an
        /// inactive panel holding a background, a topic, an input field and an OK button.
        /// </summary>
        private void MakeCanvas()
        {
            Canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            // A single font asset is shared by the prompt's three texts.
            TMP_FontAsset font = new TMP_FontAsset { name = "GameFont" };

            GameObject prompt = Child(Canvas, "TextInput");
            RectTransform room = (RectTransform)prompt.transform;
            // Anchors stretched from 0 to 1 with a zero size delta make the prompt fill the whole
            // canvas.
            room.anchorMin = Vector2.zero;
            room.anchorMax = Vector2.one;
            room.sizeDelta = Vector2.zero;
            GameObject panel = new GameObject("panel", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(Localize));
            // Made inactive before it is parented, so it stays hidden until shown.
            panel.SetActive(false);
            panel.transform.SetParent(prompt.transform, false);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(500f, 200f);
            Child(panel, "bkg", typeof(Image));
            Child(panel, "topic", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().font = font;
            Child(Child(panel, "InputField", typeof(Image), typeof(TMP_InputField)), "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().font = font;
            Child(Child(panel, "OK", typeof(Image), typeof(Button)), "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().font = font;
            // The TextInput finds its panel through this field.
            prompt.AddComponent<TextInput>().m_panel = panel;
        }

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            // Every UI child gets a RectTransform, which Host's RectTransform casts rely on.
            GameObject go = new GameObject(name, typeof(RectTransform));
            // false keeps the child's local values instead of its world position.
            go.transform.SetParent(parent.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Items come first, because pieces, recipes, creatures and vegetation all refer to them.
        /// </summary>
        private void MakeData()
        {
            // What things are made of, and where they are found.
            ItemDrop wood = Material("Wood", "Wood");
            // Materials are not consumables, so Pantry leaves them out, the feast platter among
            // them.
            ItemDrop queen = Material("QueenBee", "Queen Bee");
            ItemDrop mushroom = Material("MushroomYellow", "Yellow Mushroom");
            ItemDrop fish = Material("FishRaw", "Raw Fish");
            ItemDrop iron = Material("IronScrap", "Scrap Iron");
            ItemDrop sap = Material("Sap", "Sap");
            ItemDrop seeds = Material("CarrotSeeds", "Carrot Seeds");
            ItemDrop rawMeat = Material("RawMeat", "Raw Meat");
            ItemDrop cloudberries = Material("Cloudberries", "Cloudberries");
            ItemDrop platter = Material("FeastPlatter", "Meadow Platter");

            // Arguments after the names: health, stamina, eitr, heal, seconds, weight, stack.
            // Example: Pantry's ForkOf finds 20 < 3.5 false, then 7 < 10 true, so raspberries lean
            // to Stamina. Cooked meat (30, 10) leans to Health.
            ItemDrop berries = Food("Berries", "Raspberries", 7, 20, 0, 1, 600, 0.1f, 50);
            ItemDrop honey = Food("Honey", "Honey", 8, 35, 0, 1, 900, 0.2f, 50);
            ItemDrop cookedMeat = Food("CookedMeat", "Cooked Meat", 30, 10, 0, 2, 1200, 1f, 20);
            ItemDrop carrot = Food("Carrot", "Carrot", 10, 32, 0, 1, 900, 0.3f, 50);
            ItemDrop carrotSoup = Food("CarrotSoup", "Carrot Soup", 15, 45, 0, 2, 1500, 1f, 10);
            ItemDrop fishStew = Food("FishStew", "Fish Stew", 45, 15, 0, 3, 1800, 1f, 10);
            ItemDrop jam = Food("BerryJam", "Berry Jam", 12, 28, 0, 1, 1200, 0.5f, 20);
            // Health 20 and stamina 12 both lie below 30, half of the eitr, so sap bread leans to
            // Eitr.
            ItemDrop bread = Food("SapBread", "Sap Bread", 20, 12, 60, 2, 1800, 0.5f, 10);
            ItemDrop feast = Food("MeadowsFeast", "Meadows Feast", 30, 30, 0, 2, 2400, 10f, 1);
            ItemDrop sweetbread = Food("Sweetbread", "Sweetbread", 25, 25, 0, 2, 1500, 0.5f, 20);
            ItemDrop cheese = Food("GoatCheese", "Goat Cheese", 20, 40, 0, 2, 1500, 0.5f, 20);
            // An empty icon array, so Pantry finds no first icon and skips this food.
            Food("GhostSoup", "Ghost Soup", 50, 50, 0, 3, 1800, 1f, 10).m_itemData.m_shared.m_icons = new Sprite[0];

            // Stations, the fire and the other pieces.
            Piece cauldronPiece = Piece("piece_cauldron", "Cauldron", Needs(wood, 10));
            // Recipes refer to this component as their station.
            CraftingStation cauldron = cauldronPiece.gameObject.AddComponent<CraftingStation>();
            // The piece's "$" key is copied, so the station localizes to "Cauldron".
            cauldron.m_name = cauldronPiece.m_name;
            Piece rack = Piece("piece_spicerack", "Spice Rack", Needs(iron, 4));
            // The spice rack extends the cauldron. Fish stew's recipe below asks for station level
            // 2.
            rack.gameObject.AddComponent<StationExtension>().m_craftingStation = cauldron;
            Piece fire = Piece("fire_pit", "Campfire", Needs(wood, 5));
            CookingStation cooking = fire.gameObject.AddComponent<CookingStation>();
            cooking.m_name = fire.m_name;
            // Raw meat cooks into cooked meat. The boar below drops the raw meat.
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = rawMeat, m_to = cookedMeat });
            fire.gameObject.AddComponent<ZNetView>();
            Piece hive = Piece("piece_beehive", "Beehive", Needs(wood, 10), Needs(queen, 1));
            // The hive yields honey.
            hive.gameObject.AddComponent<Beehive>().m_honeyItem = honey;
            Piece sapling = Piece("sapling_carrot", "Carrot Seedling", Needs(seeds, 1));
            Plant plant = sapling.gameObject.AddComponent<Plant>();
            // The two biome flags are combined, so the plant grows in either biome.
            plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest;
            // This carrot pickable is never passed to Wild, so carrots come only from the crop.
            plant.m_grownPrefabs = new[] { Picked("Pickable_Carrot", carrot) };
            Piece table = Piece("piece_feast_meadows", "Meadows Feast Table", Needs(platter, 1));
            // The table serves the feast and needs the platter, which has a recipe. Pantry
            // therefore describes the feast by the platter's recipe.
            table.gameObject.AddComponent<Feast>().m_foodItem = feast;
            Piece chest = Piece("piece_chest_wood", "Chest", Needs(wood, 10));
            chest.gameObject.AddComponent<Container>();
            chest.gameObject.AddComponent<ZNetView>();
            GameObject tomb = NewPrefab("Player_tombstone", typeof(Container), typeof(TombStone), typeof(ZNetView));
            // The tombstone's privacy is public.
            tomb.GetComponent<Container>().m_privacy = Container.PrivacySetting.Public;

            // Recipes.
            Recipe("Recipe_CarrotSoup", carrotSoup, cauldron, 1, false, Needs(carrot, 3), Needs(mushroom, 1));
            Recipe("Recipe_FishStew", fishStew, cauldron, 2, false, Needs(fish, 2), Needs(mushroom, 1));
            // Any one ingredient is enough and the recipe yields 2. Pantry writes "2 Raspberries
            // or 2 Cloudberries" and notes "Recipe makes 2.".
            Recipe("Recipe_BerryJam", jam, cauldron, 1, true, Needs(berries, 2), Needs(cloudberries, 2)).m_amount = 2;
            Recipe("Recipe_SapBread", bread, cauldron, 1, false, Needs(sap, 1), Needs(honey, 2));
            Recipe("Recipe_FeastPlatter", platter, cauldron, 1, false, Needs(cookedMeat, 1), Needs(honey, 2));

            // Creatures: a boar that drops meat, a goat that drops cheese, and a boss.
            GameObject boar = Creature("Boar", "Boar", Character.Faction.AnimalsVeg, "", rawMeat);
            Creature("Goat", "Goat", Character.Faction.MountainMonsters, "", cheese);
            // Defeating the boss sets the key that the trader's sweetbread requires. The boss
            // drops nothing.
            Creature("ForestGiant", "The Forest Giant", Character.Faction.Boss, "defeated_gdking");

            // A trader who sells sweetbread once the boss is beaten.
            GameObject trader = NewPrefab("TraderHildir", typeof(Trader));
            Trader sells = trader.GetComponent<Trader>();
            sells.m_name = Word("npc_hildir", "Hildir");
            // The sweetbread is sold only once that global key is set.
            sells.m_items.Add(new Trader.TradeItem { m_prefab = sweetbread, m_requiredGlobalKey = "defeated_gdking" });

            // What grows wild, and where.
            Wild(Heightmap.Biome.Meadows, Picked("RaspberryBush", berries));
            Wild(Heightmap.Biome.Meadows, Picked("Pickable_MushroomYellow", mushroom));
            Wild(Heightmap.Biome.BlackForest, Picked("Pickable_SeedCarrot", seeds));
            Wild(Heightmap.Biome.Plains, Picked("Pickable_Cloudberry", cloudberries));
            GameObject beech = NewPrefab("Beech", typeof(TreeBase));
            // The beech drops wood when destroyed.
            beech.GetComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject });
            Wild(Heightmap.Biome.Meadows, beech);

            // Registered as a prefab like the rest. Load hands it to the live spawn system.
            _spawns = NewPrefab("SpawnLists", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
            // No required key, so the boar may spawn in the Meadows from the start.
            Spawn(boar, Heightmap.Biome.Meadows);
        }

        private static string Word(string key, string text)
        {
            // Returns the key with a leading "$", the form in which item, piece and creature names
            // are stored. Example: ("item_honey", "Honey") gives "$item_honey".
            Localization.instance.AddWord(key, text);
            return "$" + key;
        }

        /// <summary>A prefab in the registry: inactive, so that it never wakes.</summary>
        public GameObject NewPrefab(string name, params Type[] components)
        {
            GameObject go = new GameObject(name);
            // Deactivated before any component is added, so none of their Awake methods run.
            go.SetActive(false);
            foreach (Type t in components) go.AddComponent(t);
            // Kept both in the scene's prefab list, which Pantry scans for feasts, and by name for
            // Prefab and Item.
            _scene.m_prefabs.Add(go);
            _prefabs[name] = go;
            return go;
        }

        public ItemDrop Material(string name, string shown)
        {
            GameObject go = NewPrefab(name, typeof(ItemDrop));
            // Added to the database's item list, which Pantry's Build reads.
            _db.m_items.Add(go);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = Word("item_" + name.ToLowerInvariant(), shown);
            shared.m_maxStackSize = 50;
            // One 32x32 icon, named after the prefab so that Host's Screen can print it in
            // brackets.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
            shared.m_icons[0].name = name;
            return go.GetComponent<ItemDrop>();
        }

        /// <summary>
        /// Builds on Material, then overrides its type and stack and sets the food stats.
        /// </summary>
        public ItemDrop Food(string name, string shown, float hp, float stamina, float eitr, float heal, float seconds, float weight, int stack)
        {
            ItemDrop item = Material(name, shown);
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = hp;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = eitr;
            shared.m_foodRegen = heal;
            shared.m_foodBurnTime = seconds;
            shared.m_weight = weight;
            shared.m_maxStackSize = stack;
            return item;
        }

        public static Piece.Requirement Needs(ItemDrop item, int amount) => new Piece.Requirement { m_resItem = item, m_amount = amount };

        public Piece Piece(string name, string shown, params Piece.Requirement[] needs)
        {
            Piece piece = NewPrefab(name, typeof(Piece)).GetComponent<Piece>();
            piece.m_name = Word(name, shown);
            piece.m_resources = needs;
            return piece;
        }

        /// <summary>
        /// Added to the database's recipe list, where level is the minimum station level.
        /// </summary>
        public Recipe Recipe(string name, ItemDrop made, CraftingStation station, int level, bool anyOne, params Piece.Requirement[] needs)
        {
            Recipe recipe = new Recipe { name = name, m_item = made, m_craftingStation = station, m_minStationLevel = level, m_requireOnlyOneIngredient = anyOne, m_resources = needs };
            _db.m_recipes.Add(recipe);
            return recipe;
        }

        public GameObject Creature(string name, string shown, Character.Faction faction, string defeatKey, params ItemDrop[] drops)
        {
            GameObject go = NewPrefab(name, typeof(Character), typeof(CharacterDrop));
            Character character = go.GetComponent<Character>();
            character.m_name = Word("enemy_" + name.ToLowerInvariant(), shown);
            character.m_faction = faction;
            character.m_defeatSetGlobalKey = defeatKey;
            // Each dropped item is stored as its prefab object.
            foreach (ItemDrop drop in drops) go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drop.gameObject });
            return go;
        }

        public GameObject Picked(string name, ItemDrop item)
        {
            GameObject go = NewPrefab(name, typeof(Pickable));
            go.GetComponent<Pickable>().m_itemPrefab = item.gameObject;
            return go;
        }

        public void Wild(Heightmap.Biome biome, GameObject prefab)
        {
            _zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = prefab, m_biome = biome });
        }

        public void Spawn(GameObject creature, Heightmap.Biome biome, string requiredKey = "")
        {
            // An empty required key means the spawn needs no global key.
            _spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creature, m_biome = biome, m_requiredGlobalKey = requiredKey });
        }

        // ----- the world, after the mods -----------------------------------------------------

        public void Load()
        {
            // Each object goes through Live so that Leave destroys it. Each is active, so its
            // components wake as they are added.
            Live(new GameObject("_NetScene")).AddComponent<ZNet>();
            Live(new GameObject("_SpawnSystem")).AddComponent<SpawnSystem>().m_spawnLists.Add(_spawns);

            GameObject body = Live(new GameObject("Player"));
            Player = body.AddComponent<Player>();
            body.AddComponent<PlayerController>();
            Player.m_playerID = PlayerId;
            // The player carries 4 honey and 5 raw meat.
            Give(Player.GetInventory(), "Honey", 4);
            Give(Player.GetInventory(), "RawMeat", 5);
            // Cooked meat is being eaten with 600 s left, which Pantry's Tip shows as "eaten, 10
            // min left".
            Player.GetFoods().Add(new Player.Food { m_item = Item("CookedMeat").m_itemData, m_time = 600f });
            foreach (string known in new[] { "Honey", "RawMeat", "Berries", "CookedMeat", "Carrot" }) Player.AddKnownItem(Item(known).m_itemData);

            // An open chest 5 m away holds the makings of several recipes.
            Container open = Place("piece_chest_wood", 5f, 0f).GetComponent<Container>();
            Give(open.GetInventory(), "Carrot", 6);
            Give(open.GetInventory(), "MushroomYellow", 2);
            Give(open.GetInventory(), "FishRaw", 4);
            Give(open.GetInventory(), "Berries", 5);
            Give(open.GetInventory(), "Sap", 3);

            GameObject theirs = Place("piece_chest_wood", 8f, 0f);
            theirs.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
            // The chest is made private and given another player as its creator.
            theirs.GetComponent<Piece>().SetCreator(OtherPlayerId);
            Give(theirs.GetComponent<Container>().GetInventory(), "CookedMeat", 10);
            Give(theirs.GetComponent<Container>().GetInventory(), "Sweetbread", 3);

            // A public tombstone 3 m away holds honey and cheese.
            Container tomb = Place("Player_tombstone", 3f, 0f).GetComponent<Container>();
            Give(tomb.GetInventory(), "Honey", 7);
            Give(tomb.GetInventory(), "GoatCheese", 2);

            // A chest 60 m away, much farther than the others.
            Container far = Place("piece_chest_wood", 60f, 0f).GetComponent<Container>();
            Give(far.GetInventory(), "Carrot", 20);
            Give(far.GetInventory(), "GoatCheese", 4);

            Place("piece_cauldron", 10f, 0f);
            // The fire is placed 30 m along z, not along x.
            Place("fire_pit", 0f, 30f);
        }

        private GameObject Live(GameObject go)
        {
            _live.Add(go);
            return go;
        }

        /// <summary>A woken copy of a prefab, x and z metres from the player.</summary>
        public GameObject Place(string prefab, float x, float z)
        {
            // Instantiate copies the inactive prefab, so the copy starts inactive. Its position is
            // set before activation, so it wakes where it belongs.
            GameObject go = Live(UnityEngine.Object.Instantiate(Prefab(prefab)));
            go.transform.position = new Vector3(x, 0f, z);
            go.SetActive(true);
            return go;
        }

        public void Give(Inventory inventory, string item, int stack)
        {
            // Appended straight to the item list, sharing the prefab's shared data so that name
            // keys match. The stack size is not checked against the maximum.
            inventory.GetAllItems().Add(new ItemDrop.ItemData { m_shared = Item(item).m_itemData.m_shared, m_stack = stack });
        }

        /// <summary>Leaves the world as the game does, and takes its objects away.</summary>
        public void Leave()
        {
            // ZNet is shut down only when it exists.
            if (ZNet.instance != null) ZNet.instance.Shutdown();
            foreach (GameObject go in _live) UnityEngine.Object.Destroy(go);
            _live.Clear();
            // The player is cleared, so Host's Screen sees no local player through this property.
            Player = null;
        }
    }
}
