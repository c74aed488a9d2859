// Stand-in for the Unity engine: only the members that the plugin, the game's stand-in and the start
// call. Nothing is rendered, decoded or heard; a clip carries its name and a source its state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum AudioType { UNKNOWN, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV, XM }

    public class Object
    {
        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        // Nothing is unloaded here, so every object already outlives a scene change.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component => Component.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this, name = name };
            _components.Add(component);
            Component.Live.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal static readonly List<Component> Live = new();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its end at once, nested routines included.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested)
                    StartCoroutine(nested);
        }

        /// <summary>One frame of the player loop: Update on every live component, oldest first.</summary>
        public static void PlayFrame()
        {
            foreach (MonoBehaviour behaviour in Live.OfType<MonoBehaviour>().ToArray())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        /// <summary>The upper bound is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        private readonly string _url;
        internal AudioClip Clip;

        internal UnityWebRequest(string url) => _url = url;

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file behind a file:/// address; a missing or empty file fails.</summary>
        public UnityWebRequest SendWebRequest()
        {
            string path = _url.Substring("file:///".Length);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                result = Result.ConnectionError;
                error = File.Exists(path) ? "Empty file" : "Cannot read file";
                return this;
            }
            Clip = new AudioClip();
            result = Result.Success;
            return this;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
