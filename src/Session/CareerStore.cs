using System.Collections.Generic;
using System.IO;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Side;
using BepInEx;
using BepInEx.Configuration;
using Lc.Common;

namespace AfterlifeArcade.Session;

/// <summary>
/// Career histories that survive a host logout.
///
/// Each player's record is its own BepInEx config entry in a separate file under <c>config/</c>;
/// entries are written back whenever the career book reports changes.
/// </summary>
internal static class CareerStore
{
    private const string Section = "Careers";

    private static readonly Dictionary<string, ConfigEntry<string>> Entries = new();
    private static ConfigFile? _file;

    private static ConfigFile File()
    {
        if (_file != null) return _file;
        // Created lazily on first use. Automatic saving is off, so each batch of changes is saved
        // once.
        string path = Path.Combine(Paths.ConfigPath, "dev.valronex.AfterlifeArcade.career.cfg");
        _file = new ConfigFile(path, saveOnInit: true) { SaveOnConfigSet = false };
        return _file;
    }

    private static ConfigEntry<string> Entry(PlayerKey key)
    {
        // The prefix keeps Steam ids and client ids apart: the same number 7 becomes "steam_7" or
        // "client_7".
        string id = (key.IsSteam ? "steam_" : "client_") + key.Value;
        if (Entries.TryGetValue(id, out ConfigEntry<string>? entry)) return entry;
        entry = File().Bind(Section, id, "",
            "Written by AfterlifeArcade: this player's career in your lobby.");
        // Bound entries are cached, so each id is bound to the file only once.
        Entries[id] = entry;
        return entry;
    }

    /// <summary>Teach <paramref name="book"/> to persist into BepInEx configs.</summary>
    internal static void Attach(CareerBook book)
    {
        book.Load = key => ReflectionGuard.Run("Arcade.Career.Load", () => Entry(key).Value);
        book.Changed = list => ReflectionGuard.Run("Arcade.Career.Save", () =>
        {
            foreach ((PlayerKey key, CareerRecord value) in list) Entry(key).Value = value.Encode();
            // One file write per reported batch, after every entry is set.
            File().Save();
        });
    }
}
