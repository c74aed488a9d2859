/*
 * Plays the evacuation music on its own looping, non-spatial AudioSource. While the static Active
 * flag is set, it keeps enemy-proximity music silent and ends playback once the game leaves its
 * Main state. Only StartEvacMusic and StopEvacMusic change Active, which the Harmony prefixes
 * read.
 */
using UnityEngine;

namespace REPO_CustomLastSong;

/// <summary>
/// 撤离音乐控制器
/// </summary>
internal class EvacMusicController : MonoBehaviour
{
    internal static EvacMusicController Instance;
    private AudioSource _source;

    internal static bool Active { get; private set; }

    private void Awake()
    {
        Instance = this;

        // 障碍围墙播放bgm
        _source = gameObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = true;
        _source.spatialBlend = 0f;
    }

    private void Update()
    {
        if (!Active) return;

        // 返回大厅
        if (GameDirector.instance != null && GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            StopEvacMusic();
            return;
        }

        // 敌人停止播放bgm
        if (MusicEnemyNear.instance != null)
        {
            // This runs every frame while Active, so the enemy music stays silent through the
            // evacuation.
            var source = MusicEnemyNear.instance.Source;
            if (source != null && source.isPlaying) source.Stop();
            MusicEnemyNear.instance.Volume = 0f;
        }
    }

    internal void StartEvacMusic()
    {
        if (Active) return;

        EnsureSource();

        var clip = BgmManager.GetRandomClipForCurrentLevel();
        // When no custom track fits the level, the level's own clip is used instead; if there is
        // neither, nothing plays and Active stays false.
        if (clip == null && LevelMusic.instance != null)
        {
            var levelSource = LevelMusic.instance.GetComponent<AudioSource>();
            if (levelSource != null && levelSource.clip != null)
                clip = levelSource.clip;
        }

        if (_source != null && clip != null)
        {
            _source.clip = clip;
            // The config volume is clamped to 0–1, so 1.5 plays at 1.
            _source.volume = REPO_CustomLastSong.EvacVolume != null ? Mathf.Clamp01(REPO_CustomLastSong.EvacVolume.Value) : 1f;
            _source.Play();
            Active = true;
        }
    }

    internal void StopEvacMusic()
    {
        if (!Active) return;

        // Active is cleared first, which lets the music patches resume their Update calls even if
        // the source had already stopped.
        Active = false;
        if (_source != null && _source.isPlaying)
            _source.Stop();
    }

    /// <summary>
    /// Recreates the AudioSource if it has been destroyed since Awake.
    /// </summary>
    private void EnsureSource()
    {
        if (_source == null)
        {
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            _source.spatialBlend = 0f;
        }
    }
}
