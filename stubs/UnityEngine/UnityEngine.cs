// A plain stand-in for the Unity engine, which can't run here: the members GADgetClientDLL calls, and a player loop for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class GameObject
    {
        private readonly List<object> m_components = new List<object>();
        public string name;

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : class, new()
        {
            T component = new T();
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.s_behaviours.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class => m_components.Find(c => c is T) as T;

        // Calls the method of that name, private or public, on each component that has one
        public void SendMessage(string methodName, object value) => m_components.ForEach(c => Call(c, methodName, value));

        /// <summary>
        /// A missing method is skipped silently here, while Unity's SendMessage logs an error by
        /// default when no component receives it.
        /// </summary>
        internal static void Call(object target, string methodName, params object[] args) =>
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, args);
    }

    public class MonoBehaviour
    {
        private readonly List<IEnumerator> m_routines = new List<IEnumerator>();
        internal bool m_started = false;

        // Runs at once up to the first yield; a stopped enumerator goes on where it stood
        public void StartCoroutine(IEnumerator routine)
        {
            m_routines.Add(routine);
            if (!routine.MoveNext()) m_routines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine) => m_routines.Remove(routine);

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in m_routines.ToArray())
            {
                if ((routine.Current as YieldInstruction)?.KeepWaiting == true) continue;
                m_routines.Remove(routine);
                StartCoroutine(routine);
            }
        }
    }

    // Not engine API: calls each new behaviour's Start once, then steps its coroutines a frame at a time
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        public static void Remove(MonoBehaviour behaviour) => s_behaviours.Remove(behaviour);

        public static void Run(float seconds) => RunUntil(() => false, seconds);

        // Plays frames a few ms apart until the condition holds (true) or the time is up (false)
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow >= end) return false;
                foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
                {
                    if (behaviour.m_started) behaviour.StepCoroutines();
                    else { behaviour.m_started = true; GameObject.Call(behaviour, "Start"); }
                }
                Thread.Sleep(5);
            }
            return true;
        }
    }

    public class YieldInstruction
    {
        internal virtual bool KeepWaiting => false;
    }

    public class WaitForSeconds : YieldInstruction
    {
        private readonly DateTime m_end;
        public WaitForSeconds(float seconds) { m_end = DateTime.UtcNow.AddSeconds(seconds); }
        internal override bool KeepWaiting => DateTime.UtcNow < m_end;
    }

    public class WWW : YieldInstruction
    {
        private readonly UnityWebRequest m_request = new UnityWebRequest();
        public WWW(string url) { m_request.SendWebRequest(url); }
        internal override bool KeepWaiting => !m_request.isDone;
        private bool Succeeded => m_request.isDone && m_request.error == null;
        public string text => Succeeded ? System.Text.Encoding.UTF8.GetString(m_request.data) : "";
        public Texture2D texture => Succeeded ? new Texture2D(m_request.data) : null;
    }

    public class Texture
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        // Width and height from the PNG header
        internal Texture2D(byte[] png)
        {
            width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
            height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
        }
    }

    public class Material
    {
        public Texture mainTexture;
    }

    public class MeshRenderer
    {
        public Material material;
        public Bounds bounds;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Bounds
    {
        public Vector3 min, max;

        public Bounds(Vector3 center, Vector3 size)
        {
            min = new Vector3(center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2);
            max = new Vector3(center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2);
        }
    }

    // A camera at the origin looking along +z
    public class Camera
    {
        /// <summary>
        /// A settable field in this stub; Unity's Camera.main is read-only and finds the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main;
        public float fieldOfView = 60, aspect = 16f / 9;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            float half = p.z * (float)Math.Tan(fieldOfView * Math.PI / 360);
            return new Vector3(0.5f + p.x / (2 * half * aspect), 0.5f + p.y / (2 * half), p.z);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// Never returns max here, since NextDouble is below 1, while Unity's float Range includes
        /// both ends.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        private static readonly string s_advertisingId = Guid.NewGuid().ToString();
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string error);
        /// <summary>
        /// Settable here so tests can go offline; in Unity it is read-only and reports the device's
        /// state.
        /// </summary>
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// Always calls back on a thread-pool thread with tracking on, an empty error and one
        /// random id per run, and returns nothing, while Unity returns whether the platform
        /// supports the request.
        /// </summary>
        public static void RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback callback) => ThreadPool.QueueUserWorkItem(_ => callback(s_advertisingId, true, ""));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        private static readonly HttpClient s_client = new HttpClient();
        public volatile bool isDone;
        public string error;
        public byte[] data;

        public async void SendWebRequest(string url)
        {
            try
            {
                HttpResponseMessage response = await s_client.GetAsync(url).ConfigureAwait(false);
                data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                error = response.IsSuccessStatusCode ? null : "HTTP " + (int)response.StatusCode;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            isDone = true;
        }
    }
}
