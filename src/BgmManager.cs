/*
 * Scans a BGM folder next to the plugin assembly for audio files and gives each file a
 * MinLevel/MaxLevel pair in the plugin config. It then loads the clips asynchronously and hands
 * out a random clip whose range contains the current level. Initialize has to run first, because
 * ReloadFromDisk returns at once while no config is stored. The loading coroutine fills in Clip on
 * the Track objects that ReloadFromDisk put in the shared Tracks dictionary, and the picker only
 * considers tracks whose clip has loaded.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace REPO_CustomLastSong;

internal static class BgmManager
{
    /// <summary>
    /// One audio file: Clip stays null until the loading coroutine succeeds for it, and the two
    /// config entries hold that file's level range.
    /// </summary>
    internal sealed class Track
    {
        internal AudioClip Clip;
        internal string FileName = string.Empty;
        internal string FullPath = string.Empty;
        internal ConfigEntry<int> MinLevel = null!;
        internal ConfigEntry<int> MaxLevel = null!;
    }

    private static ConfigFile _config;
    private static ManualLogSource _logger;
    /// <summary>
    /// Keyed by file name without extension and compared case-insensitively, so song.ogg and
    /// SONG.wav share one key and the later one in the scan replaces the earlier.
    /// </summary>
    private static readonly Dictionary<string, Track> Tracks = new(StringComparer.OrdinalIgnoreCase);

    internal static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        _config = config;
        _logger = logger;

        // 从磁盘读取
        ReloadFromDisk();
    }

    // 从磁盘重新扫描 BGM 文件并绑定配置
    internal static void ReloadFromDisk()
    {
        if (_config == null)
            return;

        // Clearing drops every Track, loaded clips included, so the loading coroutine has to run
        // again after a reload.
        Tracks.Clear();

        string assemblyLocation = Assembly.GetExecutingAssembly().Location;
        string modFolder = Path.GetDirectoryName(assemblyLocation) ?? string.Empty;
        if (modFolder.Length == 0)
            return;

        string bgmFolder = Path.Combine(modFolder, "BGM");
        if (!Directory.Exists(bgmFolder))
            Directory.CreateDirectory(bgmFolder);

        string[] files = Directory.GetFiles(bgmFolder, "*.*", SearchOption.TopDirectoryOnly);

        HashSet<string> supportedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".wav", ".ogg", ".mp3", ".aiff", ".aif", ".flac",
            ".xm", ".mod", ".it", ".s3m"
        };

        HashSet<ConfigDefinition> seenDefinitions = new();

        for (int i = 0; i < files.Length; i++)
        {
            string fullPath = files[i];
            string ext = Path.GetExtension(fullPath);
            if (!supportedExtensions.Contains(ext))
                continue;

            string fileName = Path.GetFileNameWithoutExtension(fullPath);

            // Each file gets its own config section named after it; Bind returns the existing
            // entry when that section was saved before, so edited ranges survive restarts.
            ConfigDefinition minDef = new(fileName, "MinLevel");
            ConfigDefinition maxDef = new(fileName, "MaxLevel");

            ConfigEntry<int> minLevel = _config.Bind(minDef, 1, new ConfigDescription("最小使用关卡数 / Min level index (integer > 0)"));
            ConfigEntry<int> maxLevel = _config.Bind(maxDef, 99, new ConfigDescription("最大使用关卡数 / Max level index (integer > 0)"));

            // Stored values are repaired in place: min 0 with max -3 becomes 1 and 1, and min 5
            // with max 3 becomes 5 and 5, so both are at least 1 and min never exceeds max.
            if (minLevel.Value < 1) minLevel.Value = 1;
            if (maxLevel.Value < 1) maxLevel.Value = 1;
            if (maxLevel.Value < minLevel.Value) maxLevel.Value = minLevel.Value;

            seenDefinitions.Add(minDef);
            seenDefinitions.Add(maxDef);

            Track track = new()
            {
                FileName = fileName,
                FullPath = fullPath,
                MinLevel = minLevel,
                MaxLevel = maxLevel
            };

            Tracks[fileName] = track;
        }

        // 清理不存在文件的残留配置
        List<ConfigDefinition> toRemove = new();
        // Definitions are only collected here and removed afterwards, so the config isn't changed
        // while it is being enumerated; the volume section and keys other than the two level keys
        // are left alone.
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kvp in _config)
        {
            ConfigDefinition def = kvp.Key;
            if (def.Section == "通用")
                continue;

            if (def.Key != "MinLevel" && def.Key != "MaxLevel")
                continue;

            if (!seenDefinitions.Contains(def))
                toRemove.Add(def);
        }

        for (int i = 0; i < toRemove.Count; i++)
            _config.Remove(toRemove[i]);
    }

    /// <summary>
    /// Loads one file at a time and waits for each request before starting the next; tracks that
    /// already hold a clip are skipped, and a failed request or an unmapped extension leaves Clip
    /// null.
    /// </summary>
    internal static IEnumerator LoadAllClipsCoroutine()
    {
        if (Tracks.Count == 0)
            yield break;

        foreach (Track track in Tracks.Values)
        {
            if (track.Clip != null)
                continue;

            AudioType type = GetAudioTypeFromExtension(Path.GetExtension(track.FullPath));
            if (type == AudioType.UNKNOWN)
                continue;

            // Backslashes become forward slashes so a Windows path forms a valid file URL.
            string url = "file:///" + track.FullPath.Replace("\\", "/");
            using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, type);
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                _logger?.LogWarning($"Failed to load BGM {track.FileName} from {track.FullPath}: {req.error}");
                continue;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null)
                continue;

            clip.name = track.FileName;

            track.Clip = clip;
        }
    }

    internal static AudioClip GetRandomClipForCurrentLevel()
    {
        if (Tracks.Count == 0)
            return null;

        // The level index is one past the levels completed and never below 1: after 2 completed
        // levels it is 3, which matches a track set to 2–5 but not one set to 4–6.
        int levelIndex = 1;
        if (RunManager.instance != null)
            levelIndex = Mathf.Max(1, RunManager.instance.levelsCompleted + 1);

        List<AudioClip> candidates = new();

        foreach (Track track in Tracks.Values)
        {
            if (track.Clip == null)
                continue;

            int min = track.MinLevel.Value;
            int max = track.MaxLevel.Value;
            if (levelIndex < min || levelIndex > max)
                continue;

            candidates.Add(track.Clip);
        }

        if (candidates.Count == 0)
            return null;

        // With integer bounds, Range excludes the upper bound, so idx always falls inside the
        // list.
        int idx = UnityEngine.Random.Range(0, candidates.Count);
        return candidates[idx];
    }

    /// <summary>
    /// Maps an extension to Unity's decoder type; any extension not listed gives UNKNOWN, and the
    /// loader then skips that file.
    /// </summary>
    private static AudioType GetAudioTypeFromExtension(string ext)
    {
        if (string.IsNullOrEmpty(ext))
            return AudioType.UNKNOWN;

        switch (ext.ToLowerInvariant())
        {
            case ".wav":
                return AudioType.WAV;
            case ".ogg":
                return AudioType.OGGVORBIS;
            case ".mp3":
                return AudioType.MPEG;
            case ".aif":
            case ".aiff":
                return AudioType.AIFF;
            case ".mod":
                return AudioType.MOD;
            case ".it":
                return AudioType.IT;
            case ".s3m":
                return AudioType.S3M;
            case ".xm":
                return AudioType.XM;
            default:
                return AudioType.UNKNOWN;
        }
    }
}
