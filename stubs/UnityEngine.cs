// Stands in for UnityEngine's objects, components and frame loop.
namespace UnityEngine;

using System.Linq;

public class Object
{
    public HideFlags hideFlags;

    public static T FindObjectOfType<T>() where T : Object =>
        GameObject.ActiveComponents.OfType<T>().FirstOrDefault();

    // Loading a scene here unloads nothing, so there is nothing to keep.
    public static void DontDestroyOnLoad(Object target) { }

    internal void Call(string method) => GetType().GetMethod(method, System.Reflection.BindingFlags.Instance
        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
}

public sealed class GameObject : Object
{
    internal static readonly System.Collections.Generic.List<GameObject> All = new();
    internal readonly System.Collections.Generic.List<Component> Components = new();

    internal static System.Collections.Generic.IEnumerable<Component> ActiveComponents =>
        All.Where(o => o.activeSelf).SelectMany(o => o.Components);

    /// <summary>
    /// The name is dropped here, where Unity keeps it as the object's name.
    /// </summary>
    public GameObject(string name) => All.Add(this);

    public bool activeSelf { get; private set; } = true;

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        Components.Add(component);
        component.Call("Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// Runs one frame: Update on every enabled component of an active object.
    /// </summary>
    public static void RunFrame()
    {
        // Start is never called here, whereas Unity calls it before a behaviour's first Update.
        foreach (MonoBehaviour behaviour in GameObject.ActiveComponents.OfType<MonoBehaviour>().Where(b => b.enabled).ToArray())
            behaviour.Call("Update");
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => System.Math.Min(System.Math.Max(value, min), max);
}

public enum HideFlags
{
    HideAndDontSave = 61,
}
