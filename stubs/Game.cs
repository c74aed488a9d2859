// Stand-in for the game's classes that the plugin reads and patches: each sets its instance in Awake
// and does the least that lets the plugin's code run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Main, Outro }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;

    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    /// <summary>Sent to every client once all extraction points are done; kept whole so its postfix runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompletedAllRPC() { }
}

/// <summary>The level's music: its own source, started whenever it is not playing.</summary>
public class LevelMusic : MonoBehaviour
{
    public static LevelMusic instance;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<AudioSource>().clip = new AudioClip { name = "level music" };
    }

    private void Update()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (!source.isPlaying) source.Play();
    }
}

/// <summary>The same, for ambient music.</summary>
public class ConstantMusic : MonoBehaviour
{
    private void Awake()
    {
        gameObject.AddComponent<AudioSource>().clip = new AudioClip { name = "ambient music" };
    }

    private void Update()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (!source.isPlaying) source.Play();
    }
}

/// <summary>Music for an enemy nearby, played at Volume while Volume is above 0.</summary>
public class MusicEnemyNear : MonoBehaviour
{
    public static MusicEnemyNear instance;
    public AudioSource Source;
    public float Volume;

    private void Awake()
    {
        instance = this;
        Source = gameObject.AddComponent<AudioSource>();
        Source.clip = new AudioClip { name = "enemy near music" };
    }

    private void Update()
    {
        if (Volume <= 0f) return;
        Source.volume = Volume;
        if (!Source.isPlaying) Source.Play();
    }
}
