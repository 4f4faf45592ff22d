/*
 * Holds what is known and shown about one food as plain mutable fields: identity and icon, eating
 * stats, how it is obtained, and counts and ranking filled in elsewhere. A crafted food carries
 * its recipes in Made; a cooked one names its raw item, the recipes for that raw item and the
 * fires that cook it, which Larder.Makeable reads when working out Make and Lacking.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TomeOfFoods
{
    /// <summary>
    /// One food and what the table shows about it.
    /// </summary>
    internal sealed class Food
    {
        /// <summary>
        /// Strings start empty rather than null, so length checks such as Flagged and RawKey.Length
        /// need no null test.
        /// </summary>
        internal string Prefab = "";
        internal string NameKey = "";
        internal string Name = "";
        internal UnityEngine.Sprite Icon;

        internal float Hp;
        internal float Stamina;
        internal float Eitr;
        internal float Heal;
        internal float Duration;
        internal float Weight;
        internal int Stack;
        internal Fork Fork;
        internal bool Feast;

        /// <summary>Name key of the raw item this food is cooked from. Empty when it isn't cooked.</summary>
        internal string RawKey = "";
        /// <summary>The fire named when none of <see cref="Fires"/> is in reach.</summary>
        internal string FireName = "";

        /// <summary>Every recipe that makes this food. Null for a food that is not crafted.</summary>
        internal List<Recipe> Made;
        /// <summary>Every recipe that makes the raw item.</summary>
        internal List<Recipe> RawMade;
        /// <summary>Prefab names of cooking stations, any of which will do. Empty when uncooked.</summary>
        internal List<string> Fires;

        internal int Carried;
        internal float Total;
        internal float Score;

        internal bool Known;
        internal int Have;
        /// <summary>What can be made right now.</summary>
        internal int Make;

        internal string Source = "";
        internal string Ingredients = "";
        /// <summary>
        /// Readonly reference: the list is filled and cleared in place, never replaced.
        /// </summary>
        internal readonly List<string> Notes = new List<string>();
        internal int Rank;

        internal float EatenLeft = -1f;

        /// <summary>The player's flag for this food: unavailable, suboptimal, or empty.</summary>
        internal string Flag = "";
        /// <summary>
        /// Any non-empty flag counts as flagged.
        /// </summary>
        internal bool Flagged => Flag.Length > 0;

        /// <summary>
        /// Left at its default until set elsewhere.
        /// </summary>
        internal Heightmap.Biome Biome;
        /// <summary>Why <see cref="Make"/> is zero: the missing station or fire. Empty when makeable.</summary>
        internal string Lacking = "";

    }
}
