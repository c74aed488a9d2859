// The plugin's jobs, with the plugin loaded as the loader loads it and driven as the game drives it.
// The plugin keeps static state, so the tests stay in one class, which xunit runs one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PluginTests
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "norletia.REPO_CustomLastSong.cfg");

    /// <summary>Writes the config file and the BGM folder (a file named Empty* is empty), loads the plugin and returns its log.</summary>
    private static StringWriter Load(string config, params string[] files)
    {
        string bgm = Path.Combine(AppContext.BaseDirectory, "BGM");
        if (Directory.Exists(bgm)) Directory.Delete(bgm, true);
        Directory.CreateDirectory(bgm);
        foreach (string file in files)
            File.WriteAllText(Path.Combine(bgm, file), file.StartsWith("Empty") ? "" : "audio");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, config);

        StringWriter log = new();
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<REPO_CustomLastSong.REPO_CustomLastSong>();
        return log;
    }

    [Fact]
    public void LoadGivesEachTrackARepairedRangeAndDropsGoneSections()
    {
        StringWriter log = Load("[通用]\nVolume = 0.5\n[Song]\nMinLevel = 0\n[Bad]\nMinLevel = 5\nMaxLevel = 3\n[Gone]\nMinLevel = 2\nMaxLevel = 4\n",
            "Song.ogg", "song.mp3", "Bad.wav", "notes.txt");

        Assert.Contains("norletia.REPO_CustomLastSong v1.0 has loaded!", log.ToString());
        List<string> entries = new();
        string section = string.Empty;
        foreach (string line in File.ReadLines(ConfigPath))
            if (line.StartsWith('[')) section = line;
            else if (line.Contains(" = ")) entries.Add(section + line);
        Assert.Equal(new[]
        {
            "[Bad]MaxLevel = 5", "[Bad]MinLevel = 5", "[Song]MaxLevel = 99", "[Song]MinLevel = 1",
            "[song]MaxLevel = 99", "[song]MinLevel = 1", "[通用]Volume = 0.5"
        }, entries.Order(StringComparer.Ordinal));
    }
}
