/*
 * Builds, once per world, the list of Food records from the game's item database, tags each record
 * with a fork and a biome rank, and works out where each food comes from. Build and Describe do
 * the reading. Observe is then called again and again to fill in the character's side, taking
 * counts from Larder and marks from Flags. Tip turns one record into its rich-text tooltip. Flags
 * keeps the player's marks in one configuration string and parses it again only when that string
 * changes. Reset must run when the world is left, so that the next All call reads the new world's
 * database.
 */
namespace TomeOfFoods;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

// Every food the game has, read once from its own data: the stats, where each food
// comes from, the station and level each recipe needs, and whether it is a feast.
// The character's side of it (carried, stored, makeable, eaten) is added on top.
internal static class Pantry
{
    // The weight of a food's healing in its score.
    internal const float HealTicks = 3f;

    // Emptied when the world is left.
    private static readonly List<Food> _all = new();

    /// <summary>
    /// This flag, not the list's contents, decides whether All builds, so an empty or partial list
    /// is never rebuilt until Reset.
    /// </summary>
    private static bool _built;

    internal static void Reset()
    {
        // Provenance is reset as well, so its lookups are rebuilt by Provenance.Ensure on the next
        // Build instead of coming from the old world.
        _built = false;
        _all.Clear();
        Provenance.Reset();
    }

    internal static List<Food> All()
    {
        if (!_built)
        {
            // The flag is set before Build runs, so a Build that throws is not retried on later
            // calls. The list keeps whatever foods were added before the failure.
            _built = true;
            try
            {
                Build();
            }
            catch (Exception ex)
            {
                TomeOfFoodsMod.Log.LogError($"Tome of Foods could not read the foods: {ex}");
            }

            // Report.Write is reached even after a failure, or when there was no database and the
            // list is empty.
            Report.Write(_all);
        }

        // The shared list itself is returned, not a copy, so a caller holding it sees it emptied
        // by Reset.
        return _all;
    }

    // The game's word for a key when it has one, the fallback or the key itself when it has none.
    internal static string Localize(string key, string fallback)
    {
        // An empty key gives the fallback, or an empty string, so the result is never null.
        if (string.IsNullOrEmpty(key))
        {
            return fallback ?? "";
        }

        if (Localization.instance != null)
        {
            var translated = Localization.instance.Localize(key);
            // A translation is used only when it is not empty, differs from the key and does not
            // start with "["; anything else falls through to the rules below.
            if (!string.IsNullOrEmpty(translated) && translated != key
                                                  && !translated.StartsWith("[", StringComparison.Ordinal))
            {
                return translated;
            }
        }

        // An untranslated key that starts with "$" gives the fallback when there is one, and
        // otherwise the key with all its leading dollar signs removed. Any other key is returned
        // unchanged.
        return key.StartsWith("$", StringComparison.Ordinal) ? (fallback ?? key.TrimStart('$')) : key;
    }

    // Written the way the game writes numbers: whole, or to one place.
    internal static string Number(float value)
    {
        // Example: 12.97 rounds to 13 and is within 0.05 of it, so it is written "13". 12.46 is
        // written "12.5" through the "0.#" format. The invariant culture always puts a dot before
        // the decimal.
        var whole = Mathf.Round(value);
        return Mathf.Abs(value - whole) < 0.05f
            ? ((int)whole).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    // The name of a fork, as its enum spells it.
    internal static string ForkName(Fork fork) => fork.ToString();

    /// <summary>
    /// A balanced fork, and any other value, gets the warm grey.
    /// </summary>
    internal static Color ForkColor(Fork fork) => fork switch
    {
        Fork.Health => new Color(1f, 0.5f, 0.5f),
        Fork.Stamina => new Color(1f, 1f, 0.5f),
        Fork.Eitr => new Color(0.6f, 0.6f, 1f),
        _ => new Color(0.82f, 0.8f, 0.76f)
    };

    /// <summary>
    /// The eitr test comes first and needs both other stats below half of eitr. The health and
    /// stamina tests compare only those two stats. Example: hp 30, stamina 10, eitr 0 fails the
    /// eitr test, then 10 &lt; 15 gives Health. With hp 20 and stamina 10, 10 is not below 10, so
    /// the food is Balanced.
    /// </summary>
    private static Fork ForkOf(float hp, float stamina, float eitr)
    {
        // A food leans to a fork when that stat is more than twice the others;
        // otherwise it is balanced.
        if (hp < eitr / 2f && stamina < eitr / 2f)
        {
            return Fork.Eitr;
        }

        if (stamina < hp / 2f)
        {
            return Fork.Health;
        }

        if (hp < stamina / 2f)
        {
            return Fork.Stamina;
        }

        return Fork.Balanced;
    }

    private static void Build()
    {
        // The list is cleared here too, so it only ever holds the foods of this one pass.
        _all.Clear();

        var db = ObjectDB.instance;
        if (db == null)
        {
            // With no database the list stays empty, and because _built is already set it stays
            // empty until Reset.
            return;
        }

        // Provenance must be ready before BiomeOf and Describe look anything up in it.
        Provenance.Ensure();
        var feasts = Feasts();
        // When the database lists a prefab name twice, only the first entry that passes the checks
        // below is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var go in db.m_items)
        {
            if (go == null)
            {
                continue;
            }

            var drop = go.GetComponent<ItemDrop>();
            var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (shared == null)
            {
                continue;
            }

            // A feast counts as food even when it is not a consumable.
            var feast = feasts.Contains(go.name) || go.GetComponent<Feast>() != null;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable && !feast)
            {
                continue;
            }

            // A food must raise at least one of the three stats, so a feast with no stats is left
            // out as well.
            if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f)
            {
                continue;
            }

            if (!seen.Add(go.name))
            {
                continue;
            }

            var name = Localize(shared.m_name, "");
            // Foods whose name is empty (an untranslated "$" key gives the empty fallback), or still
            // reads as a "$" key, are left out of the list.
            if (string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal))
            {
                continue;
            }

            var icon = shared.m_icons;
            // Only the first icon is used, and a food without one is left out.
            if (icon == null || icon.Length == 0 || icon[0] == null)
            {
                continue;
            }

            var food = new Food
            {
                Prefab = go.name,
                NameKey = shared.m_name,
                Name = name,
                Icon = icon[0],
                Hp = shared.m_food,
                Stamina = shared.m_foodStamina,
                Eitr = shared.m_foodEitr,
                Heal = shared.m_foodRegen,
                Duration = shared.m_foodBurnTime,
                Weight = shared.m_weight,
                Stack = shared.m_maxStackSize,
                Fork = ForkOf(shared.m_food, shared.m_foodStamina, shared.m_foodEitr),
                Feast = feast,
                Biome = Provenance.BiomeOf(go.name)
            };
            // The rank is 0 when the food has no known biome.
            food.Rank = Biomes.Rank(food.Biome);

            // A failure here only logs a warning. The food is still added, keeping whatever source
            // fields Describe set before it threw.
            try
            {
                Describe(food);
            }
            catch (Exception ex)
            {
                TomeOfFoodsMod.Log.LogWarning($"Tome of Foods could not tell where {go.name} comes from: {ex.Message}");
            }

            _all.Add(food);
        }
    }

    // The item names of every feast, from its food item or its own ItemDrop.
    private static HashSet<string> Feasts()
    {
        // The names collected are object names, the same kind of name Build compares against
        // go.name.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var scene = ZNetScene.instance;
        if (scene == null)
        {
            return names;
        }

        foreach (var go in scene.m_prefabs)
        {
            if (go == null)
            {
                continue;
            }

            var feast = go.GetComponent<Feast>();
            if (feast == null)
            {
                continue;
            }

            // The feast's own food item is used when it is set; otherwise the ItemDrop on the
            // feast prefab itself is used.
            var food = feast.m_foodItem != null ? feast.m_foodItem : go.GetComponent<ItemDrop>();
            if (food != null)
            {
                names.Add(food.name);
            }
        }

        return names;
    }

    /// <summary>
    /// A null item gives an empty string. Without shared data the item gives its object name.
    /// Otherwise it gives the localized name, with the object name as fallback.
    /// </summary>
    private static string ItemName(ItemDrop item)
    {
        if (item == null)
        {
            return "";
        }

        var shared = item.m_itemData != null ? item.m_itemData.m_shared : null;
        return shared == null ? item.name : Localize(shared.m_name, item.name);
    }

    /// <summary>
    /// When several recipes make an item, the first one listed is the one described. An empty list
    /// counts as no recipe.
    /// </summary>
    private static Recipe? RecipeFor(string item)
    {
        if (Provenance.Recipes.TryGetValue(item, out var recipes) && recipes.Count > 0)
        {
            return recipes[0];
        }

        return null;
    }

    // The recipes that make a thing, every one of them.
    private static List<Recipe>? RecipesFor(string item)
    {
        return Provenance.Recipes.TryGetValue(item, out var recipes) && recipes.Count > 0 ? recipes : null;
    }

    /// <summary>
    /// A station with upgrades gets its level in brackets, raised to at least 1. Example: a minimum
    /// level of 0 is written "(1)". A station missing from Upgrades gets the default of 0 from
    /// TryGetValue, so only its name is written.
    /// </summary>
    internal static string StationText(Recipe recipe)
    {
        var station = recipe.m_craftingStation;
        if (station == null)
        {
            return "By hand";
        }

        var name = Localize(station.m_name, station.name);
        Provenance.Upgrades.TryGetValue(Provenance.StationPiece(station), out var levels);

        // A station without upgrades has no level worth naming.
        if (levels <= 0)
        {
            return name;
        }

        return name + " (" + Mathf.Max(1, recipe.m_minStationLevel).ToString() + ")";
    }

    /// <summary>
    /// Requirements with no item, or with an amount of zero or less, are skipped. An amount of 1 is
    /// written without a number. Example: 2 of one item and 1 of another give "2 A, B", or "2 A or
    /// B" when any one ingredient is enough.
    /// </summary>
    private static string IngredientText(Recipe recipe)
    {
        var text = new StringBuilder();
        var needs = recipe.m_resources;
        if (needs == null)
        {
            return "";
        }

        foreach (var need in needs)
        {
            if (need == null || need.m_resItem == null || need.m_amount <= 0)
            {
                continue;
            }

            if (text.Length > 0)
            {
                text.Append(recipe.m_requireOnlyOneIngredient ? " or " : ", ");
            }

            if (need.m_amount > 1)
            {
                text.Append(need.m_amount).Append(' ');
            }

            text.Append(ItemName(need.m_resItem));
        }

        return text.ToString();
    }

    /// <summary>
    /// Two kinds of note are added: one for a recipe that yields more than one, and one for each
    /// ingredient whose only source is a trader.
    /// </summary>
    private static void RecipeNotes(Food food, Recipe recipe)
    {
        if (recipe.m_amount > 1)
        {
            food.Notes.Add("Recipe makes " + recipe.m_amount + ".");
        }

        var needs = recipe.m_resources;
        if (needs == null)
        {
            return;
        }

        foreach (var need in needs)
        {
            if (need == null || need.m_resItem == null)
            {
                continue;
            }

            // Where an ingredient is bought and not got any other way, say who sells it.
            var ingredient = need.m_resItem.name;
            if (!Provenance.Sellers.TryGetValue(ingredient, out var sells) || sells.Count == 0)
            {
                continue;
            }

            // An ingredient with any recipe, pickable, drop, hive or cooking source gets no seller
            // note, even when a trader also sells it.
            if (Provenance.Recipes.ContainsKey(ingredient) || Provenance.Pickables.ContainsKey(ingredient)
                                                           || Provenance.Droppers.ContainsKey(ingredient)
                                                           || Provenance.Hives.ContainsKey(ingredient)
                                                           || Provenance.Cooked.ContainsKey(ingredient))
            {
                continue;
            }

            // Only the first seller listed is named.
            food.Notes.Add(ItemName(need.m_resItem) + ": " + SoldBy(sells[0]) + ".");
        }
    }

    // The whole of where a character can buy something: the trader, and the boss to
    // beat first where the trader will not sell it before then.
    private static string SoldBy(Provenance.Seller seller)
    {
        var sells = "sold by " + seller.Trader;
        // An empty key means the trader sells it from the start.
        if (seller.Key.Length == 0)
        {
            return sells;
        }

        var owner = Provenance.KeyOwnerName(seller.Key);
        // When the key has no owner name, a neutral "once unlocked" is written.
        return owner.Length > 0
            ? sells + " after defeating " + owner
            : sells + " once unlocked";
    }

    /// <summary>
    /// The steps are tried in order, and the first one that matches sets the source and returns, so
    /// a later step never overrides an earlier one. When no step matches, Describe sets nothing.
    /// </summary>
    private static void Describe(Food food)
    {
        var prefab = food.Prefab;

        // 1. A recipe that makes it.
        var recipe = RecipeFor(prefab);
        if (recipe != null)
        {
            food.Source = StationText(recipe);
            food.Ingredients = IngredientText(recipe);
            RecipeNotes(food, recipe);
            // Made holds every recipe, while the source and ingredient texts describe only the
            // first one.
            food.Made = RecipesFor(prefab);
            return;
        }

        // 2. Served: the piece that sets it down, where one of that piece's
        //    requirements is made by a recipe.
        if (Provenance.Served.TryGetValue(prefab, out var served) && served != null)
        {
            var servedBy = served.GetComponent<Piece>();
            if (servedBy != null && servedBy.m_resources != null)
            {
                // The first requirement of the serving piece that has a recipe wins, and the food
                // is described by that item's recipe.
                foreach (var need in servedBy.m_resources)
                {
                    if (need?.m_resItem == null)
                    {
                        continue;
                    }

                    var by = RecipeFor(need.m_resItem.name);
                    if (by == null)
                    {
                        continue;
                    }

                    food.Source = StationText(by);
                    food.Ingredients = IngredientText(by);
                    RecipeNotes(food, by);
                    food.Made = RecipesFor(need.m_resItem.name);
                    return;
                }
            }
        }

        // 3. Cooked on a station from a raw item: where more than one station cooks it,
        //    the one of the earliest biome is named, and the raw item's own recipe
        //    comes before it where it has one.
        if (Provenance.Cooked.TryGetValue(prefab, out var cooking) && cooking.Count > 0)
        {
            Provenance.Cooking? chosen = null;
            var chosenRank = int.MaxValue;
            // Only a lower rank replaces the current choice, so on a tie the station listed first
            // is kept. Example: a station of unknown biome (rank 99) and one in the Meadows (rank
            // 1) give the Meadows station.
            foreach (var cook in cooking)
            {
                var rank = Biomes.Rank(Provenance.BiomeOf("piece:" + cook.Station.name));
                // Rank 0 would otherwise sort before every known biome.
                if (rank == 0)
                {
                    // A station of no known biome comes last.
                    rank = 99;
                }

                if (rank < chosenRank)
                {
                    chosenRank = rank;
                    chosen = cook;
                }
            }

            // chosen is always set here, because the list is not empty and every rank, at most 99,
            // is below int.MaxValue.
            var station = Localize(chosen!.StationName, chosen.Station.name);
            var raw = RecipeFor(chosen.From.name);
            // RawKey is empty when the raw item has no item data or shared data.
            food.RawKey = chosen.From.m_itemData?.m_shared?.m_name ?? "";
            food.RawMade = RecipesFor(chosen.From.name);

            // The stations that cook it from the same raw item.
            food.FireName = station;
            food.Fires = new List<string>();
            // Stations that cook the same food from a different raw item are not listed; the
            // chosen station itself is.
            foreach (var cook in cooking)
            {
                if (cook.From == chosen.From && cook.Station != null)
                {
                    food.Fires.Add(cook.Station.name);
                }
            }

            if (raw != null)
            {
                // The raw item's station comes first, then the cooking station, joined by " + ".
                food.Source = StationText(raw) + " + " + station;
                food.Ingredients = IngredientText(raw);
                RecipeNotes(food, raw);
            }
            else
            {
                food.Source = station;
                // Without a recipe for the raw item, the raw item itself is listed as the only
                // ingredient.
                food.Ingredients = ItemName(chosen.From);
            }
            return;
        }

        // 4. Farmed: a plant grown from what its piece requires. A wild pickable is
        //    foraged, not farmed, even where the same prefab also exists as a crop.
        if (!Provenance.Wild.Contains(prefab) && Provenance.Plants.TryGetValue(prefab, out var grown)
                                              && grown.Count > 0)
        {
            food.Source = "Farmed";
            // Only the first plant is read, and only its first requirement with a positive amount
            // is named.
            var seedPiece = grown[0].GetComponent<Piece>();
            if (seedPiece != null && seedPiece.m_resources != null)
            {
                foreach (var need in seedPiece.m_resources)
                {
                    if (need?.m_resItem == null || need.m_amount <= 0)
                    {
                        continue;
                    }

                    food.Notes.Add("Grown from " + ItemName(need.m_resItem) + ".");
                    break;
                }
            }

            return;
        }

        // 5. Foraged from a pickable.
        if (Provenance.Pickables.ContainsKey(prefab))
        {
            food.Source = "Foraged";
            return;
        }

        // 5b. Taken from a place that stores it, a beehive and the like: named after
        //     that place's piece.
        if (Provenance.Hives.TryGetValue(prefab, out var place) && place != null)
        {
            var piece = place.GetComponent<Piece>();
            // A place with no Piece component is called "Beehive".
            food.Source = piece != null ? Localize(piece.m_name, place.name) : "Beehive";
            return;
        }

        // 6. Bought from a trader.
        if (Provenance.Sellers.TryGetValue(prefab, out var sells) && sells.Count > 0)
        {
            food.Source = "Bought";
            // The seller text starts in lower case, so its first letter is upper-cased for a note
            // of its own. Example: "sold by X" becomes "Sold by X.".
            food.Notes.Add(char.ToUpperInvariant(SoldBy(sells[0])[0]) + SoldBy(sells[0]).Substring(1) + ".");
            return;
        }

        // 7. Dropped by a defeated creature.
        if (Provenance.Droppers.TryGetValue(prefab, out var droppedBy) && droppedBy.Count > 0)
        {
            // Only the first creature listed is named, by its localized name when it has a
            // Character component and otherwise by its prefab name.
            var creature = droppedBy[0].GetComponent<Character>();
            food.Source = "Dropped by " + (creature != null ? Localize(creature.m_name, droppedBy[0].name) : droppedBy[0].name);
        }
    }

    // Reads the character's side of every food: what they hold and can make, its
    // total and score, its mark, whether they know it and how long it has left if
    // they are eating it.
    internal static void Observe(Player player)
    {
        // The first call builds the list through All. Later calls only refresh these per-character
        // fields on the same records.
        var foods = All();
        var eitr = TomeOfFoodsMod.CountEitr.Value;
        var bag = player != null ? player.GetInventory() : null;
        var eaten = player != null ? player.GetFoods() : null;

        // Larder.Count runs once, before the loop that asks Larder.Of and Larder.Makeable about
        // each food.
        Larder.Count(player);
        foreach (var food in foods)
        {
            food.Have = Larder.Of(food.NameKey);
            food.Make = Larder.Makeable(food, out food.Lacking);
            // Example: hp 30, stamina 20 and eitr 10 give a total of 50 when eitr is not counted.
            // With a heal of 2, the score is 50 + 2 × 3 = 56.
            food.Total = food.Hp + food.Stamina + (eitr ? food.Eitr : 0f);
            food.Score = food.Total + (food.Heal * Pantry.HealTicks);
            food.Flag = Flags.Get(food.Prefab);
            // Carried counts only the character's own inventory, by name key, and is 0 when there
            // is no player.
            food.Carried = bag != null ? bag.CountItems(food.NameKey) : 0;
            food.Known = player != null && player.IsKnownMaterial(food.NameKey);
            // -1 stands for "not being eaten"; Tip tests for 0 or more. When several eaten entries
            // match, the last one's time is kept.
            food.EatenLeft = -1f;
            if (eaten != null)
            {
                foreach (var meal in eaten)
                {
                    if (meal == null || meal.m_item == null || meal.m_item.m_shared == null
                        || meal.m_item.m_shared.m_name != food.NameKey)
                    {
                        continue;
                    }

                    food.EatenLeft = meal.m_time;
                }
            }
        }
    }

    // A duration in minutes and seconds, leaving out a part that is zero.
    internal static string Minutes(float seconds)
    {
        // Example: 125.4 s rounds to 125, giving "2 min 5 s". 120 gives "2 min", 45 gives "45 s",
        // and 0 gives "0 min".
        var whole = Mathf.RoundToInt(seconds);
        var minutes = whole / 60;
        var rest = whole % 60;
        if (rest == 0)
        {
            return minutes + " min";
        }

        return minutes > 0 ? minutes + " min " + rest + " s" : rest + " s";
    }

    // The full tooltip for one food: stats, duration, healing, where it comes from
    // (station, ingredients, level), and the flag hint line, with an availability
    // line when the character has that food, can make it or is eating it.
    internal static string Tip(Food food)
    {
        var text = new StringBuilder();
        text.Append("<b>").Append(food.Name).Append("</b>");
        if (food.Flagged)
        {
            text.Append("  <color=#c7bfb3>(").Append(Flags.Label(food.Flag).ToLowerInvariant()).Append(")</color>");
        }

        text.Append('\n');
        text.Append("<color=#ff8080>Health ").Append(Number(food.Hp)).Append("</color>   ");
        text.Append("<color=#ffff80>Stamina ").Append(Number(food.Stamina)).Append("</color>");
        // Health and stamina are always shown; eitr is shown only when the food gives some.
        if (food.Eitr > 0f)
        {
            text.Append("   <color=#9999ff>Eitr ").Append(Number(food.Eitr)).Append("</color>");
        }

        text.Append('\n').Append("Lasts ").Append(Minutes(food.Duration));
        if (food.Heal > 0f)
        {
            text.Append(", heals ").Append(Number(food.Heal)).Append(" every 10 s");
        }

        // The source, with the ingredients where there are some to list.
        if (food.Source.Length > 0)
        {
            text.Append('\n').Append(food.Source);
            if (food.Ingredients.Length > 0)
            {
                text.Append(": ").Append(food.Ingredients);
            }
        }

        foreach (var note in food.Notes)
        {
            text.Append('\n').Append(note);
        }

        if (food.Feast)
        {
            text.Append('\n').Append("A feast: set on a table and eaten from there.");
        }

        // The availability line: how many of it the character carries, how many more
        // their chests hold, how many they could make, and how long it has left if
        // they are eating it, whichever of those is true.
        if (food.Have > 0 || food.Make > 0 || food.EatenLeft >= 0f)
        {
            // Each condition in the test above adds at least one bit below, so the joined text is
            // never empty when its first letter is upper-cased.
            var bits = new List<string>();
            if (food.Carried > 0)
            {
                bits.Add("Carrying " + food.Carried);
            }

            if (food.Have > food.Carried)
            {
                // The chest count is Have minus Carried. Example: Have 5 and Carried 2 give
                // "Carrying 2, 3 in chests".
                bits.Add((food.Have - food.Carried) + " in chests");
            }

            if (food.Make > 0)
            {
                bits.Add("can make " + food.Make);
            }

            if (food.EatenLeft >= 0f)
            {
                bits.Add("eaten, " + Minutes(food.EatenLeft) + " left");
            }

            var availability = string.Join(", ", bits.ToArray());
            text.Append('\n').Append("<color=#ffd973>").Append(char.ToUpperInvariant(availability[0]))
                .Append(availability.Substring(1)).Append("</color>");
        }

        // Lacking is filled by Larder.Makeable during Observe. Any text in it is written straight
        // into the warning.
        if (food.Lacking.Length > 0)
        {
            text.Append('\n').Append("<color=#ff7366>The ingredients are in reach, but no ").Append(food.Lacking)
                .Append(".</color>");
        }

        text.Append('\n').Append("<color=#c7bfb3>Right-click to flag.</color>");
        return text.ToString();
    }
}

// The player's own marks on the foods, unavailable or suboptimal, kept in the
// configuration as a list of prefab:letter pairs.
internal static class Flags
{
    internal const string Unavailable = "unavailable";
    internal const string Suboptimal = "suboptimal";

    /// <summary>
    /// Maps a prefab name to one of the two constants above. A prefab that is not marked has no
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, string> _flags = new(StringComparer.Ordinal);
    /// <summary>
    /// This is the configuration text last parsed or written. It starts as null, and the stored
    /// value is never null, so the first Load always parses.
    /// </summary>
    private static string? _loadedFrom;

    internal static string Label(string flag)
    {
        return flag switch
        {
            Unavailable => "Not Available",
            Suboptimal => "Not Optimal",
            _ => ""
        };
    }

    private static void Load()
    {
        // Re-read only when the stored value has changed.
        var stored = TomeOfFoodsMod.Flagged.Value ?? "";
        if (stored == _loadedFrom)
        {
            return;
        }

        _loadedFrom = stored;
        _flags.Clear();
        foreach (var mark in stored.Split(','))
        {
            // The last colon splits the pair, so a prefab name that contains a colon stays whole.
            // An entry with no colon, or with the colon first, is skipped.
            var colon = mark.LastIndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var prefab = mark.Substring(0, colon).Trim();
            var which = mark.Substring(colon + 1).Trim();
            if (prefab.Length == 0)
            {
                continue;
            }

            // Any letter other than "s" reads as unavailable. Example: "A:s" is suboptimal, while
            // "A:u" and "A:x" are both unavailable. When a prefab appears twice, the later pair
            // wins.
            _flags[prefab] = which == "s" ? Suboptimal : Unavailable;
        }
    }

    internal static string Get(string prefab)
    {
        Load();
        // An unmarked prefab gives an empty string, which Label also maps to an empty label.
        return _flags.TryGetValue(prefab, out var flag) ? flag : "";
    }

    // How many foods are marked at all.
    internal static int Count
    {
        get
        {
            Load();
            return _flags.Count;
        }
    }

    // Sets or clears a mark, and writes the whole set back to the configuration,
    // sorted so the text is the same whatever order the marks were made in.
    internal static void Set(string prefab, string flag)
    {
        // Loading first means a change made to the configuration since the last read is kept, not
        // overwritten by the write below.
        Load();
        if (string.IsNullOrEmpty(flag))
        {
            _flags.Remove(prefab);
        }
        else
        {
            _flags[prefab] = flag;
        }

        var prefabs = new List<string>(_flags.Keys);
        prefabs.Sort(StringComparer.Ordinal);
        var text = new StringBuilder();
        foreach (var one in prefabs)
        {
            if (text.Length > 0)
            {
                text.Append(',');
            }

            // Any flag other than Suboptimal is written as 'u'.
            text.Append(one).Append(':').Append(_flags[one] == Suboptimal ? 's' : 'u');
        }

        // Recording the written text keeps the next Load from parsing the same string again.
        _loadedFrom = text.ToString();
        TomeOfFoodsMod.Flagged.Value = _loadedFrom;
    }
}
