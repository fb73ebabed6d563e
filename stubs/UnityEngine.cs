// Stand-in for the Unity engine: a plain replacement with only the members that src/, the example
// and the tests use, so that the scripts build and run outside the engine. Not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A named object in the scene with its transform and components.
    /// </summary>
    public class GameObject
    {
        public string name;
        public readonly Transform transform = new Transform();
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Adds a component; a behaviour's Awake runs at once and its frames start with the next one.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Register(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// Something attached to a GameObject.
    /// </summary>
    public class Component
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    /// <summary>
    /// A scripted component. The stand-in's frame loop calls its private Start, FixedUpdate and Update.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private bool m_started;
        private IEnumerator m_coroutine;

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviour.Call("Awake");
            s_live.Add(behaviour);
        }

        /// <summary>
        /// Runs one frame for every live behaviour: Start before its first frame, then FixedUpdate,
        /// Update, and a Start coroutine resumed past its last yield.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            MonoBehaviour[] live = s_live.ToArray();
            List<MonoBehaviour> fresh = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in live)
            {
                if (behaviour.m_started) continue;
                behaviour.m_started = true;
                behaviour.m_coroutine = behaviour.Call("Start") as IEnumerator;
                behaviour.Resume();
                fresh.Add(behaviour);
            }
            foreach (MonoBehaviour behaviour in live) behaviour.Call("FixedUpdate");
            foreach (MonoBehaviour behaviour in live) behaviour.Call("Update");
            foreach (MonoBehaviour behaviour in live)
            {
                // A coroutine that yielded during this frame's Start goes on the next frame.
                if (!fresh.Contains(behaviour)) behaviour.Resume();
            }
        }

        private void Resume()
        {
            if (m_coroutine != null && !m_coroutine.MoveNext())
            {
                m_coroutine = null;
            }
        }

        private object Call(string method)
        {
            return GetType().GetMethod(method, Flags, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Position and rotation, local to the parent; scale is not kept.
    /// </summary>
    public class Transform
    {
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * localPosition;

        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    /// <summary>
    /// A point or direction: x right, y up, z forward.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>
        /// The unsigned angle between two directions in degrees; 0 when either is zero.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-15f) return 0f;
            return (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f)) * 180.0 / Math.PI);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float squared = Dot(planeNormal, planeNormal);
            return squared < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / squared);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// A rotation. Euler angles are in degrees, applied about z, then x, then y.
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, 0, 1, 0) * AngleAxis(x, 1, 0, 0) * AngleAxis(z, 0, 0, 1);
        }

        private static Quaternion AngleAxis(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        /// <summary>
        /// The Euler angles of this rotation, each in 0..360.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                double sinX = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
                double ex = Math.Asin(sinX);
                double ey = Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y));
                double ez = Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(double radians)
        {
            double degrees = radians * 180.0 / Math.PI % 360.0;
            return (float)(degrees < 0.0 ? degrees + 360.0 : degrees);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float Abs(float value) => Math.Abs(value);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);

        /// <summary>
        /// A random direction of length 1.
        /// </summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                double a = Range(0f, (float)(2.0 * Math.PI));
                float r = (float)Math.Sqrt(1f - z * z);
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// The length of the frame being run, in seconds.
        /// </summary>
        public static float deltaTime;
    }

    public class AudioClip
    {
        public string name;
    }

    /// <summary>
    /// Plays clips; it has no sound device and keeps what it played so that a run can read it.
    /// </summary>
    public class AudioSource : Component
    {
        public float spatialBlend;
        public bool playOnAwake = true;
        public float pitch = 1f;
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Played.Add(clip);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }
}
