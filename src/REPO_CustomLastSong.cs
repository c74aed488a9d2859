/*
 * Plugin entry point: it binds the volume setting, has BgmManager scan and load the tracks,
 * creates one persistent controller object and applies every Harmony patch in this assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
namespace REPO_CustomLastSong;

// 插件元数据
[BepInPlugin("norletia.REPO_CustomLastSong", "REPO_CustomLastSong", "1.0")]

// 插件类
public class REPO_CustomLastSong : BaseUnityPlugin
{
    internal static ConfigEntry<float> EvacVolume;
    private static GameObject _controllerObject;

    internal static REPO_CustomLastSong Instance { get; private set; }
    private ManualLogSource _logger => base.Logger;
    internal static ManualLogSource Logger => Instance._logger;
    internal Harmony Harmony { get; set; }

    private void Awake()
    {
        Instance = this;

        // 确保插件不会被 ModDisabler 重新挂载到其他对象上。首次进游戏可能闪一下上个音乐
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        EvacVolume = Config.Bind("通用", "Volume", 1f, "撤离BGM音量 / Evac BGM volume (0-1)");

        BgmManager.Initialize(Config, Logger);
        // Initialize must fill the track list before this coroutine starts, and the clips then
        // load on this object over the following frames.
        StartCoroutine(BgmManager.LoadAllClipsCoroutine());

        // 创建单例控制器
        if (_controllerObject == null)
        {
            // The static guard stops a second Awake from adding another controller, and
            // DontDestroyOnLoad keeps it alive across scene changes.
            _controllerObject = new GameObject("CustomLastSongController");
            DontDestroyOnLoad(_controllerObject);
            _controllerObject.hideFlags = HideFlags.HideAndDontSave;
            _controllerObject.AddComponent<EvacMusicController>();
        }

        Patch();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    internal void Patch()
    {
        // The Harmony instance is created only once, so calling Patch again reuses it.
        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();
    }

    internal void Unpatch()
    {
        Harmony?.UnpatchSelf();
    }
}
