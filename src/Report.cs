/*
 * Builds a plain-text listing of every food and writes it to a report file in a folder under the
 * BepInEx config path, replacing any earlier report. Foods are sorted by biome rank, then by name.
 * Each food gets a header line, a line of figures, a source line and its notes, followed by the
 * Provenance explanation for the food itself and for each thing it needs. Any failure is caught
 * and logged as a warning only the first time, so a write that keeps failing does not fill the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TomeOfFoods
{
    // Writes the full data to disk as plain text, for pasting from.
    internal static class Report
    {
        /// <summary>
        /// Set by the first failed write and never cleared, so every later failure returns
        /// silently.
        /// </summary>
        private static bool _complained;

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "TomeOfFoods", "report.txt"); }
        }

        internal static void Write(List<Food> foods)
        {
            // A null or empty list writes nothing, so whatever report already exists is left
            // untouched.
            if (foods == null || foods.Count == 0) return;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // The copy is sorted, so the caller's list keeps its own order.
                List<Food> sorted = new List<Food>(foods);
                sorted.Sort(delegate(Food a, Food b)
                {
                    // Rank decides first, and equal ranks fall back to a case-insensitive name
                    // order; for example, two rank-2 foods "bread" and "Apple" come out Apple,
                    // then bread.
                    int c = a.Rank.CompareTo(b.Rank);
                    return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });

                StringBuilder sb = new StringBuilder();
                sb.Append("Tome of Foods ").Append(TomeOfFoodsMod.ModVersion)
                  .Append(" report, written ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv)).Append('\n');
                sb.Append(sorted.Count).Append(" foods. Figures are the game's own; the biome is worked out, and the indented\n");
                sb.Append("lines under each food say how.\n");
                sb.Append(Provenance.Summary()).Append("\n\n");
                foreach (Food f in sorted)
                {
                    // A rank of 0 or less prints NO BIOME instead of asking Biomes for a name.
                    sb.Append(f.Name).Append("  [").Append(f.Prefab).Append("]  ")
                      .Append(f.Rank > 0 ? Biomes.Name(f.Biome) : "NO BIOME").Append("  ").Append(f.Fork)
                      .Append(f.Feast ? " feast" : "").Append('\n');
                    sb.Append("    hp ").Append(Pantry.Number(f.Hp)).Append("  stamina ").Append(Pantry.Number(f.Stamina))
                      .Append("  eitr ").Append(Pantry.Number(f.Eitr)).Append("  heal ").Append(Pantry.Number(f.Heal))
                      .Append("  seconds ").Append(Pantry.Number(f.Duration)).Append("  weight ").Append(f.Weight.ToString("0.0", inv))
                      .Append("  stack ").Append(f.Stack).Append('\n');
                    // An empty source string is shown as "(none found)" so that the line is never
                    // blank after the label.
                    sb.Append("    source: ").Append(f.Source.Length > 0 ? f.Source : "(none found)");
                    if (f.Ingredients.Length > 0) sb.Append("  |  ").Append(f.Ingredients);
                    sb.Append('\n');
                    foreach (string n in f.Notes) sb.Append("    note: ").Append(n).Append('\n');
                    // Where the food was placed, and what goes into it, so that its place can be
                    // checked rather than taken on trust.
                    sb.Append("    ").Append(Provenance.Explain(f.Prefab)).Append('\n');
                    // NeedsOf may return null, which the next line checks, and then no indented
                    // need lines are written.
                    List<string> needs = Provenance.NeedsOf(f.Prefab);
                    if (needs != null) foreach (string need in needs) sb.Append("        ").Append(Provenance.Explain(need)).Append('\n');
                    sb.Append('\n');
                }

                // CreateDirectory does nothing when the folder already exists, so it is safe on
                // every write and is needed on the first one.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception ex)
            {
                // The report is only written on request, so a single warning per session is enough
                // to flag the problem.
                if (_complained) return;
                _complained = true;
                TomeOfFoodsMod.Log.LogWarning("Tome of Foods could not write its report: " + ex.Message);
            }
        }
    }
}
