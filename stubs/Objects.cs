// A plain stand-in of the engine (UnityEngine) for running the script outside it: objects, game objects and components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        DontSave,
        HideAndDontSave
    }

    public class Object
    {
        static readonly List<Object> s_destroyedAtFrameEnd = new List<Object>();

        bool m_destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Only this conversion treats a destroyed object as gone. Here == null compares
        /// references, while Unity's == also reports a destroyed object as null.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.m_destroyed;
        }

        // As in the engine, the object stays alive until the frame ends.
        public static void Destroy(Object obj)
        {
            s_destroyedAtFrameEnd.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            obj.m_destroyed = true;
            obj.OnDestroyed();
        }

        internal static void EndFrame()
        {
            var objects = s_destroyedAtFrameEnd.ToArray();
            s_destroyedAtFrameEnd.Clear();
            foreach (var obj in objects)
            {
                DestroyImmediate(obj);
            }
        }

        internal virtual void OnDestroyed()
        {
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            (component as MonoBehaviour)?.SendEngineMessage("OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return GetComponents<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : Component
        {
            return m_components.OfType<T>().ToArray();
        }

        internal void RemoveComponent(Component component)
        {
            m_components.Remove(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal override void OnDestroyed()
        {
            gameObject.RemoveComponent(this);
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// Uses position only, with no rotation, scale or parent, unlike Unity's transform.
        /// </summary>
        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.Translate(position); } }
    }

    public class MonoBehaviour : Component
    {
        // The engine calls these methods by name, public or not.
        internal void SendEngineMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            SendEngineMessage("OnDisable");
            SendEngineMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }

        /// <summary>
        /// Copies the shared mesh unposed and ignores the bones, while Unity bakes the current
        /// skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
            mesh.uv = (Vector2[])sharedMesh.uv.Clone();
            mesh.colors = (Color[])sharedMesh.colors.Clone();
            mesh.triangles = (int[])sharedMesh.triangles.Clone();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Gives the shared mesh itself, while Unity's mesh getter makes an instance copy on first
        /// use.
        /// </summary>
        public Mesh mesh
        {
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public sealed class ExecuteInEditMode : Attribute
    {
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HideInInspector : Attribute
    {
    }
}
