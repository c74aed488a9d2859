// The host's part: loads the plugin as the loader does, then drives one level to its extraction and
// back to the lobby, printing every audio source after each step. Argument: the levels completed.
using System;
using UnityEngine;

int levelsCompleted = args.Length > 0 ? int.Parse(args[0]) : 0;

new GameObject("BepInEx_Manager").AddComponent<REPO_CustomLastSong.REPO_CustomLastSong>();

new GameObject("RunManager").AddComponent<RunManager>().levelsCompleted = levelsCompleted;
GameDirector director = new GameObject("GameDirector").AddComponent<GameDirector>();
RoundDirector round = new GameObject("RoundDirector").AddComponent<RoundDirector>();
new GameObject("LevelMusic").AddComponent<LevelMusic>();
new GameObject("ConstantMusic").AddComponent<ConstantMusic>();
new GameObject("MusicEnemyNear").AddComponent<MusicEnemyNear>().Volume = 0.8f;

Step($"Level {levelsCompleted + 1} running", () => { });
Step("All extraction points completed", round.ExtractionCompletedAllRPC);
Step("Back to the lobby", () => director.currentState = GameDirector.gameState.Outro);

void Step(string title, Action act)
{
    act();
    MonoBehaviour.PlayFrame();
    MonoBehaviour.PlayFrame();
    Console.WriteLine($"== {title}");
    foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
        Console.WriteLine($"   {source.gameObject.name,-26} {source.clip?.name ?? "(no clip)",-20} {(source.isPlaying ? "playing" : "stopped"),-8} volume {source.volume:0.##}");
}
