/*
 * Harmony patches that link the game's music to the evacuation controller: a postfix starts the
 * evacuation music after the extraction-completed RPC, and two prefixes take over music updates
 * while that music is active.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace REPO_CustomLastSong;

/// <summary>
/// 撤离：当撤离成功时，播放撤离音乐
/// </summary>
[HarmonyPatch(typeof(RoundDirector))]
static class RoundDirector_ExtractionCompletedAllRPC_Patch
{
    [HarmonyPostfix]
    [HarmonyPatch("ExtractionCompletedAllRPC")]
    static void Postfix()
    {
        // 撤离成功
        if (EvacMusicController.Instance != null)
            EvacMusicController.Instance.StartEvacMusic();
    }
}

/// <summary>
/// 撤离：当撤离音乐播放时，取消播放关卡音乐
/// </summary>
[HarmonyPatch(typeof(LevelMusic))]
static class LevelMusic_Update_Patch
{
    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    static bool Prefix(LevelMusic __instance)
    {
        if (!EvacMusicController.Active)
            return true;

        AudioSource source = __instance.GetComponent<AudioSource>();
        if (source != null && source.isPlaying)
            source.Stop();

        // Returning false makes Harmony skip the original Update, so the level music stays stopped
        // each frame.
        return false;
    }
}

[HarmonyPatch(typeof(ConstantMusic))]
static class ConstantMusic_Update_Patch
{
    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    static bool Prefix(ConstantMusic __instance)
    {
        // ConstantMusic gets the same treatment as the level music.
        if (!EvacMusicController.Active)
            return true;

        AudioSource source = __instance.GetComponent<AudioSource>();
        if (source != null && source.isPlaying)
            source.Stop();

        return false;
    }
}
