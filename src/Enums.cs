/*
 * The three choices the settings and the chips cycle through, in the order they cycle: the fork a
 * food leans to (the order the Types setting names them), which foods the list shows, and what
 * becomes of feasts.
 */
namespace TomeOfFoods
{
    internal enum Fork
    {
        Balanced,
        Health,
        Stamina,
        Eitr,
    }

    internal enum FoodList
    {
        All,
        Discovered,
        Carried,
        Available,
    }

    internal enum FeastChoice
    {
        Include,
        Exclude,
        Only,
    }
}
