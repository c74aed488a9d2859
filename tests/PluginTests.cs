// The plugin's jobs, with the plugin loaded as the loader loads it and driven as the game drives it.
// The plugin keeps static state, so the tests stay in one class, which xunit runs one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PluginTests : IDisposable
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "norletia.REPO_CustomLastSong.cfg");
    private RoundDirector _round;
    private GameDirector _director;
    private AudioSource _ambient;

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

    /// <summary>Creates the game's objects for a level with an enemy near, and plays a frame.</summary>
    private void StartLevel(int levelsCompleted)
    {
        new GameObject("RunManager").AddComponent<RunManager>().levelsCompleted = levelsCompleted;
        _director = new GameObject("GameDirector").AddComponent<GameDirector>();
        _round = new GameObject("RoundDirector").AddComponent<RoundDirector>();
        new GameObject("LevelMusic").AddComponent<LevelMusic>();
        _ambient = new GameObject("ConstantMusic").AddComponent<ConstantMusic>().GetComponent<AudioSource>();
        new GameObject("MusicEnemyNear").AddComponent<MusicEnemyNear>().Volume = 1f;
        MonoBehaviour.PlayFrame();
    }

    private static AudioSource EvacSource() =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.gameObject.name == "CustomLastSongController");

    /// <summary>Back to the lobby, so that no evac music is left playing for the next test.</summary>
    public void Dispose()
    {
        if (_director == null) return;
        _director.currentState = GameDirector.gameState.Outro;
        MonoBehaviour.PlayFrame();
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

    [Fact]
    public void EvacPlaysACoveringTrackOverSilencedMusicUntilTheLobby()
    {
        Load("[通用]\nVolume = 0.4\n[Early]\nMaxLevel = 2\n[Late A]\nMinLevel = 3\n[Late B]\nMinLevel = 3\n", "Early.wav", "Late A.ogg", "Late B.mp3");
        StartLevel(2);
        AudioSource level = LevelMusic.instance.GetComponent<AudioSource>();
        Assert.True(level.isPlaying && _ambient.isPlaying && MusicEnemyNear.instance.Source.isPlaying);

        _round.ExtractionCompletedAllRPC();
        AudioSource evac = EvacSource();
        AudioClip chosen = evac.clip;
        Assert.StartsWith("Late", chosen.name);
        Assert.True(evac.isPlaying && evac.loop);
        Assert.Equal(0.4f, evac.volume);
        for (int frame = 0; frame < 10; frame++)
        {
            // Each further RPC keeps the track that plays, though two tracks cover the level.
            _round.ExtractionCompletedAllRPC();
            MonoBehaviour.PlayFrame();
            Assert.Same(chosen, evac.clip);
            Assert.False(level.isPlaying || _ambient.isPlaying || MusicEnemyNear.instance.Source.isPlaying);
            Assert.Equal(0f, MusicEnemyNear.instance.Volume);
        }

        _director.currentState = GameDirector.gameState.Outro;
        MonoBehaviour.PlayFrame();
        Assert.False(evac.isPlaying);
        Assert.True(level.isPlaying && _ambient.isPlaying);
    }

    [Fact]
    public void UnloadableTracksLeaveTheLevelClipPlayingAtClampedVolume()
    {
        StringWriter log = Load("[通用]\nVolume = 1.5\n", "Empty.ogg", "Lossless.flac");
        StartLevel(0);

        _round.ExtractionCompletedAllRPC();
        AudioSource evac = EvacSource();
        Assert.Contains("Failed to load BGM Empty", log.ToString());
        // Neither the failed track nor the .flac one was loaded, so the level's own clip is reused.
        Assert.Same(LevelMusic.instance.GetComponent<AudioSource>().clip, evac.clip);
        Assert.True(evac.isPlaying);
        Assert.Equal(1f, evac.volume);
    }
}
