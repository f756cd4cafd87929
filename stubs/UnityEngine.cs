// Stand-in for the Unity engine: what the mod, the example host and the tests call, plainly working.
// Engine is the stand-in's own: one call runs one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

#pragma warning disable CS0660, CS0661
public class Object
{
    internal static readonly List<GameObject> Live = new();
    private bool m_destroyed;

    public virtual string name { get; set; }

    // A destroyed object compares equal to null, as the engine's do.
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    private static bool Dead(Object o) => o is null || o.m_destroyed;

    public static GameObject Instantiate(GameObject original, Transform parent) => Copy(original, parent, original.transform.localPosition, "(Clone)");
    /// <summary>
    /// The rotation is ignored here, unlike Unity, which applies it to the copy.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Copy(original, null, position, "(Clone)");

    private static GameObject Copy(GameObject original, Transform parent, Vector3 at, string suffix = "")
    {
        var copy = new GameObject(original.name + suffix) { m_activeSelf = original.m_activeSelf };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = at;
        // MemberwiseClone leaves fields that point into the original's hierarchy pointing there,
        // unlike Unity, which remaps them to the copy.
        foreach (var clone in original.m_components.Where(c => !(c is Transform)).Select(c => (Component)c.MemberwiseClone()))
        {
            (clone.gameObject, clone.m_awake) = (copy, false);
            copy.m_components.Add(clone);
        }

        original.transform.m_children.ForEach(c => Copy(c.gameObject, copy.transform, c.localPosition));
        copy.Wake();
        return copy;
    }

    /// <summary>
    /// Destruction is immediate here, unlike Unity, which defers Destroy to the end of the frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj == null)
        {
            return;
        }

        obj.m_destroyed = true;
        if (obj is GameObject go)
        {
            go.transform.m_children.ToList().ForEach(c => Destroy(c.gameObject));
            go.m_components.Where(c => c != go.transform).ToList().ForEach(Destroy);
            go.transform.SetParent(null, false);
            Live.Remove(go);
        }
        else if (obj is Component c && c.gameObject.m_components.Remove(c) && c.m_awake)
        {
            c.Send("OnDestroy");
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Live.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal bool m_activeSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        m_components.Add(transform = new Transform { gameObject = this });
        Live.Add(this);
    }

    public Transform transform { get; }
    public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        m_activeSelf = value;
        Wake();
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        m_components.Add(component);
        Wake();
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => !includeInactive && !activeInHierarchy ? new T[0] :
        m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

    /// <summary>
    /// Only Awake is sent on activation, unlike Unity, which also sends OnEnable and, before the
    /// first Update, Start.
    /// </summary>
    internal void Wake()
    {
        if (activeInHierarchy)
        {
            m_components.Where(c => !c.m_awake).ToList().ForEach(c => c.Send("Awake"));
            transform.m_children.ToList().ForEach(c => c.gameObject.Wake());
        }
    }
}

public class Component : Object
{
    internal bool m_awake;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : Component => GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();

    internal void Send(string message)
    {
        m_awake |= message == "Awake";
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }
}

public class MonoBehaviour : Component;

public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

public class Transform : Component
{
    internal readonly List<Transform> m_children = new();

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }

    public Vector3 position
    {
        // Positions are plain sums here, unlike Unity, where a parent's rotation and scale also
        // apply.
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var at = position;
        parent?.m_children.Remove(this);
        parent = newParent;
        parent?.m_children.Add(this);
        position = worldPositionStays ? at : position;
    }

    /// <summary>
    /// Only a direct child's exact name matches here, unlike Unity's Find, which also follows
    /// slash-separated paths.
    /// </summary>
    public Transform Find(string childName) => m_children.FirstOrDefault(c => c.name == childName);
}

public class Collider : Component;

public class SphereCollider : Collider { public float radius = 1f; }

public class ParticleSystemForceField : Component { public float endRange; }

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt(Dot(a - b, a - b));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
}

public struct Quaternion { public static Quaternion identity => default; }

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public static class Debug { public static void LogWarning(object message) => Console.WriteLine("[Warning:  Unity] " + message); }

public static class Engine
{
    public static void Frame(float deltaTime = 0.02f)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (var message in new[] { "Update", "LateUpdate" })
        {
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b != null && b.gameObject.activeInHierarchy))
            {
                behaviour.Send(message);
            }
        }
    }

    public static void Clear() => Object.Live.Where(g => g.transform.parent == null).ToList().ForEach(Object.Destroy);
}
