// Stand-in for the Unity engine: the members that src/ calls, and the player loop that the host runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step())
            {
                PlayerLoop.Coroutines.Add(coroutine);
            }
            return coroutine;
        }

        internal void Call(string method)
        {
            // A Start returning IEnumerator is only called here and its enumerator dropped,
            // whereas Unity runs such a Start as a coroutine.
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class GameObject
    {
        public string name;
        public Transform transform;
        private readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => (T)(object)Components.Find(c => c is T);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As Unity's scene loading does, a new component's public string fields are "" rather than null.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            foreach (FieldInfo field in type.GetFields())
            {
                if (field.FieldType == typeof(string) && field.GetValue(component) == null)
                {
                    field.SetValue(component, "");
                }
            }
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Behaviours.Add(behaviour);
            }
            return component;
        }
    }

    public class Transform : Component
    {
        public Quaternion rotation = Quaternion.identity;
    }

    public struct Quaternion
    {
        public System.Numerics.Quaternion Value;

        public static Quaternion identity => new Quaternion { Value = System.Numerics.Quaternion.Identity };

        public static Quaternion Euler(float x, float y, float z)
        {
            float radians = MathF.PI / 180;
            return new Quaternion { Value = System.Numerics.Quaternion.CreateFromYawPitchRoll(y * radians, x * radians, z * radians) };
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { Value = a.Value * b.Value };
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        /// <summary>
        /// A settable field read once at startup, where Unity's is a read-only property queried
        /// live.
        /// </summary>
        public static NetworkReachability internetReachability = NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        // There is no browser here: the address is written to the console.
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
        /// <summary>
        /// Only sets a flag that stops PlayerLoop.Run and Main's read loop; nothing exits, where
        /// Unity's Quit closes the player.
        /// </summary>
        public static void Quit() => PlayerLoop.Quitting = true;
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    // No window: a fixed desktop size.
    public static class Screen
    {
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        /// <summary>
        /// Empty body, and currentResolution stays 1920 by 1080, where Unity resizes the window.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        // As in Unity, the upper bound is left out.
        public static int Range(int min, int max) => Generator.Next(min, max);
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class YieldInstruction
    {
        /// <summary>
        /// A yielded Coroutine keeps this false, so the caller resumes next frame, whereas Unity
        /// waits until the nested coroutine has ended.
        /// </summary>
        internal virtual bool Waiting => false;
    }

    public class WaitForSeconds : YieldInstruction
    {
        private readonly DateTime End;

        public WaitForSeconds(float seconds)
        {
            End = DateTime.Now.AddSeconds(seconds);
        }

        internal override bool Waiting => DateTime.Now < End;
    }

    public class Coroutine : YieldInstruction
    {
        private readonly IEnumerator Routine;

        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
        }

        // Runs the routine up to its next yield; false once it has ended. `null` waits a frame.
        internal bool Step()
        {
            if (Routine.Current is YieldInstruction instruction && instruction.Waiting)
            {
                return true;
            }
            try
            {
                return Routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return false;
            }
        }
    }

    // The host's entry: Start once on each enabled component of an active object, before its first Update,
    // in the order the components were added; then Update on those, and every waiting coroutine stepped.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        public static bool Quitting;

        public static void Reset()
        {
            Behaviours.Clear();
            Coroutines.Clear();
            Quitting = false;
        }

        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.Started && behaviour.enabled && behaviour.gameObject.activeSelf)
                {
                    behaviour.Started = true;
                    behaviour.Call("Start");
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.Started && behaviour.enabled && behaviour.gameObject.activeSelf)
                {
                    behaviour.Call("Update");
                }
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.Step())
                {
                    Coroutines.Remove(coroutine);
                }
            }
        }

        // Frames until no coroutine waits, Application.Quit is called or the seconds run out.
        public static void Run(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                Frame();
                System.Threading.Thread.Sleep(10);
            }
            while (Coroutines.Count > 0 && !Quitting && DateTime.Now < end);
        }
    }
}
