// Stand-in for the Unity engine (Unity is the host and is not rebuilt here): objects, components,
// GameObjects and transforms, with the members that BelmeZa MultiSprite calls and that an example
// or a test needs to play the engine's part (AddComponent, SendMessage).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // The stand-in holds nothing outside the managed object: the garbage collector takes it.
        public static void DestroyImmediate(Object aObject)
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the coroutine to its end at once, running each yielded IEnumerator inside it.
        public Coroutine StartCoroutine(IEnumerator aRoutine)
        {
            while (aRoutine.MoveNext())
            {
                IEnumerator lInner = aRoutine.Current as IEnumerator;
                if (lInner != null)
                {
                    StartCoroutine(lInner);
                }
            }
            return new Coroutine();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Coroutine
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();

        public GameObject(string aName)
        {
            name = aName;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; private set; }

        public T GetComponent<T>()
        {
            return (T)(object)m_Components.Find(lComponent => lComponent is T);
        }

        // As the engine does: first the components named by [RequireComponent] that are not there yet,
        // then the new component, whose Awake is called.
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        private Component AddComponent(Type aType)
        {
            foreach (RequireComponent lRequired in aType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (m_Components.Find(lComponent => lRequired.m_Type.IsInstanceOfType(lComponent)) == null)
                {
                    AddComponent(lRequired.m_Type);
                }
            }

            Component lNew = (Component)Activator.CreateInstance(aType, true);
            lNew.gameObject = this;
            m_Components.Add(lNew);
            Call(lNew, "Awake");
            return lNew;
        }

        // Calls the method of that name (any access level, found up the type hierarchy) on each component that has it.
        public void SendMessage(string aMethodName)
        {
            foreach (Component lComponent in m_Components.ToArray())
            {
                Call(lComponent, aMethodName);
            }
        }

        private static void Call(Component aComponent, string aMethodName)
        {
            for (Type lType = aComponent.GetType(); lType != null; lType = lType.BaseType)
            {
                MethodInfo lMethod = lType.GetMethod(aMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (lMethod != null)
                {
                    lMethod.Invoke(aComponent, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        // The local values are kept: the one caller passes worldPositionStays false.
        public void SetParent(Transform aParent, bool aWorldPositionStays)
        {
            parent = aParent;
        }
    }
}
