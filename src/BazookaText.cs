using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace Peak.Bazooka;

/// <summary>
/// Plugin-owned translations, written straight into LocalizedText.mainTable.
/// </summary>
internal static class BazookaText
{
    internal const string BazookaItemName = "Bazooka";
    internal const string ShootPrompt = "SHOOT";

    /// <summary>
    /// Drop-in overlay next to the config file for your own language or word choices.
    /// </summary>
    internal const string OverrideFileName = "PeakBazooka.localization.csv";

    /// <summary>
    /// The bundled default table.
    /// </summary>
    const string ResourceName = "Peak.Bazooka.localization.strings.csv";

    static Dictionary<string, string[]> rows;
    static bool injecting;
    static bool reportedFailure;

    internal static void Inject()
    {
        // Guards against a nested inject while the table is being reloaded.
        if (injecting) return;
        injecting = true;

        try
        {
            // Parsed once and cached; each later reload reuses the rows, so edits to the overlay
            // file take effect only after a restart.
            rows ??= Load();
            Dictionary<string, List<string>> table = LocalizedText.mainTable;
            foreach (KeyValuePair<string, string[]> row in rows)
            {
                // Whole-row replacement, not cell merge.
                table[row.Key] = new List<string>(row.Value);
            }
        }
        catch (Exception e)
        {
            // Reported once, so a failure does not flood the log.
            if (!reportedFailure)
            {
                reportedFailure = true;
                Plugin.Log.LogWarning("Could not add bazooka translations; names may show in English or as LOC keys: " + e.Message);
            }
        }
        finally
        {
            injecting = false;
        }
    }

    /// <summary>
    /// Parses the executing assembly's embedded CSV, then the optional overlay file. Header row is the key column followed by language names (the enum spelling). An empty cell
    /// falls back to English, and an empty English cell to the key.
    /// </summary>
    static Dictionary<string, string[]> Load()
    {
        // The cell index is the enum's integer value, which assumes the language values run from 0
        // upward without gaps.
        int languages = Enum.GetValues(typeof(LocalizedText.Language)).Length;
        var table = new Dictionary<string, string[]>();

        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
        {
            if (stream == null)
            {
                Plugin.Log.LogWarning("Translation resource " + ResourceName + " was not found.");
            }
            else using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                Merge(table, reader.ReadToEnd(), languages, ResourceName);
            }
        }

        // The drop-in overlay last, so it wins for any language and key it mentions. A missing file is normal.
        string overlay = Path.Combine(BepInEx.Paths.ConfigPath, OverrideFileName);
        if (File.Exists(overlay))
        {
            Merge(table, File.ReadAllText(overlay, System.Text.Encoding.UTF8), languages, overlay);
            Plugin.Log.LogInfo("Loaded translation overrides from " + overlay + ".");
        }

        // A row missing a language must not unname the item in that language: English stands in.
        foreach (KeyValuePair<string, string[]> row in table)
        {
            // Index 0 is taken as English, that is, the enum value 0.
            string english = string.IsNullOrEmpty(row.Value[0]) ? row.Key : row.Value[0];
            for (int i = 0; i < row.Value.Length; i++)
            {
                if (string.IsNullOrEmpty(row.Value[i])) row.Value[i] = english;
            }
        }
        return table;
    }

    /// <summary>
    /// Folds one CSV file into the table, a later-written cell replacing an earlier one. Rows with an empty key or a key starting with # are skipped.
    /// </summary>
    static void Merge(Dictionary<string, string[]> into, string csv, int languages, string source)
    {
        List<List<string>> grid = ParseCsv(csv);
        if (grid.Count == 0) return;

        List<string> header = grid[0];
        int[] columns = new int[header.Count];
        for (int i = 0; i < header.Count; i++)
        {
            columns[i] = -1;
            // Language names match without regard to case; column 0 is always the key.
            if (i > 0 && Enum.TryParse(header[i].Trim(), true, out LocalizedText.Language language))
            {
                columns[i] = (int)language;
            }
            else if (i > 0)
            {
                Plugin.Log.LogWarning(source + ": column '" + header[i] + "' is not a PEAK language and is ignored.");
            }
        }

        for (int r = 1; r < grid.Count; r++)
        {
            List<string> row = grid[r];
            // Keys are upper-cased, so the CSV may use any case. A key that repeats a row fills
            // the same array.
            string key = row.Count > 0 ? row[0].Trim().ToUpperInvariant() : "";
            if (key.Length == 0 || key[0] == '#') continue;

            if (!into.TryGetValue(key, out string[] cells))
            {
                cells = new string[languages];
                into[key] = cells;
            }
            for (int c = 1; c < row.Count && c < columns.Length; c++)
            {
                int language = columns[c];
                // Empty cells never overwrite, so an overlay can set a single language and leave
                // the rest as they are.
                if (language >= 0 && language < languages && row[c].Length > 0) cells[language] = row[c];
            }
        }
    }

    /// <summary>
    /// A minimal CSV reader: comma separated, optional double quotes with "" as the one escape, CRLF tolerated, newlines allowed inside quotes. Not a full RFC 4180 implementation on purpose - this file is a translation table, nothing else.
    /// </summary>
    static List<List<string>> ParseCsv(string text)
    {
        var grid = new List<List<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool quoted = false;

        // A UTF-8 BOM would otherwise prefix the first cell and make the very first language header unmatched.
        int start = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes, commas and newlines are part of the cell.
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
                continue;
            }

            switch (c)
            {
                case '\r':
                    break;
                case '"':
                    // A quote opens quoted mode even in the middle of a cell; the characters
                    // before it stay in that cell.
                    quoted = true;
                    break;
                case ',':
                    row.Add(cell.ToString());
                    cell.Clear();
                    break;
                case '\n':
                    row.Add(cell.ToString());
                    cell.Clear();
                    grid.Add(row);
                    row = new List<string>();
                    break;
                default:
                    cell.Append(c);
                    break;
            }
        }

        // Handles a last line with no newline; a trailing newline yields no empty row.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            grid.Add(row);
        }
        return grid;
    }

}

/// <summary>
/// Re-applies the translations each time the game reloads its main table.
/// </summary>
[HarmonyPatch(typeof(LocalizedText), "LoadMainTable")]
static class LocalizedTextReloadPatch
{
    [HarmonyPostfix]
    static void Postfix() => BazookaText.Inject();
}
