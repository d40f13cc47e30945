/* Stand-in for MelonLoader written for this project: preference categories with typed entries,
   kept in UserData/MelonPreferences.cfg as "[Category]" lines followed by "Id = value" lines
   (invariant culture). A new entry starts from the saved value when the file has one, else from
   its default; SaveToFile writes every category created in this process. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader;

public static class MelonPreferences
{
    private static readonly OrderedDictionary<string, MelonPreferences_Category> categories = new();

    private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        if (!categories.TryGetValue(identifier, out var c)) categories[identifier] = c = new MelonPreferences_Category(identifier);
        return c;
    }

    // The saved text of one entry, or null when the file or the line is missing.
    internal static string ReadSaved(string category, string id)
    {
        if (!File.Exists(FilePath)) return null;
        string section = null;
        foreach (var raw in File.ReadAllLines(FilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (section == category && eq > 0 && line[..eq].Trim() == id) return line[(eq + 1)..].Trim();
        }
        return null;
    }

    internal static void Save()
    {
        var sb = new StringBuilder();
        foreach (var c in categories.Values)
        {
            sb.Append('[').Append(c.Identifier).Append("]\n");
            foreach (var e in c.Entries.Values) sb.Append(e.Identifier).Append(" = ").Append(e.SavedText).Append('\n');
            sb.Append('\n');
        }
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        File.WriteAllText(FilePath, sb.ToString());
    }
}

public class MelonPreferences_Category
{
    public string Identifier { get; }
    internal readonly OrderedDictionary<string, MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
    {
        var e = new MelonPreferences_Entry<T>(identifier, default_value);
        string saved = MelonPreferences.ReadSaved(Identifier, identifier);
        if (saved != null)
        {
            try { e.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
        Entries[identifier] = e;
        return e;
    }

    public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected set; }
    internal abstract string SavedText { get; }
}

public class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value { get; set; }

    internal MelonPreferences_Entry(string identifier, T value) { Identifier = identifier; Value = value; }

    internal override string SavedText => Value switch {
        bool b => b ? "true" : "false",
        _ => Convert.ToString(Value, CultureInfo.InvariantCulture)
    };
}
