// Stand-in for the Unity engine's runtime (the engine is not rebuilt): logging to the console, the
// host-set paths, behaviours with their coroutines stepped by the host's frame loop, and asset
// bundles read from local files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogFormat(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: {0}", message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: {0}", message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }
    }

    public static class Application
    {
        public static string dataPath { get; set; }
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
    }

    public class Object
    {
        internal byte[] _data;
    }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T behaviour = new T();
            MonoBehaviour._behaviours.Add(behaviour);
            behaviour.Invoke("Awake");
            behaviour.Invoke("Start");
            return behaviour;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            _coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Invoke(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        /// <summary>
        /// One frame of the host's loop: every behaviour's Update, then each coroutine that is due.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in _behaviours.ToArray())
            {
                behaviour.Invoke("Update");
            }

            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                coroutine.Step();
            }

            _coroutines.RemoveAll(c => !c.keepWaiting);
        }
    }

    /// <summary>
    /// Waits in a coroutine while keepWaiting is true.
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public class WaitForSeconds : CustomYieldInstruction
    {
        private readonly DateTime _until;

        public WaitForSeconds(float seconds)
        {
            _until = DateTime.Now.AddSeconds(seconds);
        }

        public override bool keepWaiting { get { return DateTime.Now < _until; } }
    }

    /// <summary>
    /// Runs its routine up to the first yield at once, then a step each frame. A nested IEnumerator
    /// or Coroutine, or a CustomYieldInstruction, runs to its end before the routine goes on.
    /// </summary>
    public class Coroutine : CustomYieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();

        internal Coroutine(IEnumerator routine)
        {
            _stack.Push(routine);
            Step();
        }

        public override bool keepWaiting { get { return _stack.Count > 0; } }

        internal void Step()
        {
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();

                if (!top.MoveNext())
                {
                    _stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                }
                else
                {
                    return;
                }
            }
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get { return _data; } }
    }

    /// <summary>
    /// A stand-in bundle file holds one asset: its own bytes.
    /// </summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? new AssetBundle { _data = File.ReadAllBytes(path) } : null;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            return _data == null ? null : new T { _data = _data };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            _data = null;
        }
    }

    /// <summary>
    /// Read from the manifest bundle's text: one line a bundle, "name: dep dep".
    /// </summary>
    public class AssetBundleManifest : Object
    {
        public string[] GetAllDependencies(string assetBundleName)
        {
            foreach (string line in System.Text.Encoding.UTF8.GetString(_data).Split('\n'))
            {
                string[] parts = line.Split(':', 2);
                if (parts.Length == 2 && parts[0].Trim() == assetBundleName)
                {
                    return parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
            }

            return new string[0];
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}
