// Stand-in for the Unity engine: game objects and their components with Unity's messages
// (Awake, SendMessage, OnDestroy), Instantiate, Random, Debug, and the UI classes the plug-in names.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory, running Awake, OnDestroy and other messages at once
    /// by reflection, with no frame loop.
    /// </summary>
    public class Object
    {
        public string name;

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject gameObject = original as GameObject;
            return gameObject != null ? (T)(Object)gameObject.Clone() : (T)original.Copy();
        }

        internal Object Copy()
        {
            return (Object)MemberwiseClone();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            (copy as GameObject).transform.position = position;
            return copy;
        }

        /// <summary>
        /// Runs OnDestroy at once, where Unity destroys at the end of the frame; a GameObject
        /// destroyed here keeps its components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                gameObject.SendMessage("OnDestroy");
            }
            else
            {
                Component component = (Component)obj;
                component.gameObject?.components.Remove(component);
                GameObject.Invoke(component, "OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        /// <summary>
        /// The transform is not in the component list, so asking for Transform gives null here,
        /// unlike Unity.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return default(T);
        }

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                Invoke(component, methodName);
            }
        }

        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name + "(Clone)");
            copy.transform.position = transform.position;
            copy.activeSelf = activeSelf;
            foreach (Component component in components)
            {
                Component copied = (Component)component.Copy();
                copied.gameObject = copy;
                copy.components.Add(copied);
            }
            foreach (Component component in copy.components.ToArray())
            {
                Invoke(component, "Awake");
            }
            return copy;
        }

        internal static void Invoke(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? random.Next(minInclusive, maxExclusive) : minInclusive;
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Button : EventSystems.UIBehaviour
    {
    }

    public class VerticalLayoutGroup : EventSystems.UIBehaviour
    {
        /// <summary>
        /// Empty here; in Unity it positions the children.
        /// </summary>
        public void SetLayoutVertical()
        {
        }
    }
}
