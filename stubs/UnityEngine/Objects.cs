// Stand-in for the Unity engine's scene objects, rendering data and host services: only the members
// the plug-in and its example call. There is no renderer; renderers and materials keep what they
// are given so that a host or a test can read it back. The host drives messages with SendMessage
// and advances Time itself.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum HideFlags { None = 0, DontSave = 52 }

	public class Object
	{
		public virtual string name { get; set; }
		public HideFlags hideFlags { get; set; }

		/// <summary>
		/// Clones the object and its components under parent, keeping its local pose.
		/// </summary>
		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			var clone = new GameObject(original.name + "(Clone)");
			var t = original.transform;
			clone.transform.parent = parent;
			clone.transform.localPosition = t.localPosition;
			clone.transform.localRotation = t.localRotation;
			clone.transform.localScale = t.localScale;
			// Only the object's own components are copied, and shallowly; its children are not
			// copied, unlike Unity's Instantiate, which clones the whole hierarchy.
			foreach (var c in original.components)
			{
				var copy = c.Copy();
				copy.gameObject = clone;
				clone.components.Add(copy);
			}
			return clone;
		}

		/// <summary>
		/// Destroying a GameObject sends OnDestroy to it and its children, then takes it out of the
		/// hierarchy.
		/// </summary>
		public static void DestroyImmediate(Object obj)
		{
			// Anything but a GameObject is ignored, unlike Unity, which destroys any Object; a
			// destroyed object also never compares equal to null here.
			var go = obj as GameObject;
			if (go == null) return;
			while (go.transform.childCount > 0)
				DestroyImmediate(go.transform.GetChild(0).gameObject);
			go.SendMessage("OnDestroy");
			go.transform.parent = null;
			Camera.all.RemoveAll(c => c.gameObject == go);
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
		}

		public T AddComponent<T>() where T : Component, new()
		{
			// Awake is not called, unlike in Unity.
			var c = new T { gameObject = this };
			components.Add(c);
			if (c is Camera) Camera.all.Add((Camera)(object)c);
			return c;
		}

		public T GetComponent<T>() where T : class
		{
			return (transform as T) ?? components.Find(c => c is T) as T;
		}

		/// <summary>
		/// Calls the named method, public or not, on every component that has it.
		/// </summary>
		public void SendMessage(string methodName)
		{
			foreach (var c in components.ToArray())
			{
				var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
				// A message that no component handles is skipped silently, unlike Unity's default,
				// which logs an error.
				if (m != null) m.Invoke(c, null);
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
		internal Component Copy() { return (Component)MemberwiseClone(); }
	}

	public class Behaviour : Component { }
	public class MonoBehaviour : Behaviour { }

	public class Transform : Component
	{
		readonly List<Transform> _children = new List<Transform>();
		Transform _parent;
		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		/// <summary>
		/// Setting the parent keeps the local pose.
		/// </summary>
		public Transform parent
		{
			get { return _parent; }
			set
			{
				// Unity's parent setter keeps the world pose instead and changes the local values.
				if (_parent != null) _parent._children.Remove(this);
				_parent = value;
				if (value != null) value._children.Add(this);
			}
		}
		public int childCount { get { return _children.Count; } }
		public Transform GetChild(int index) { return _children[index]; }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return _parent == null ? local : _parent.localToWorldMatrix * local;
			}
		}
		public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
		public Vector3 position
		{
			get { var m = localToWorldMatrix; return new Vector3(m.m03, m.m13, m.m23); }
			set { localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint(value); }
		}
		public Quaternion rotation { get { return _parent == null ? localRotation : _parent.rotation * localRotation; } }
		public Vector3 lossyScale
		{
			get
			{
				var p = _parent == null ? Vector3.one : _parent.lossyScale;
				return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
			}
		}

		/// <summary>
		/// Turns by angle degrees about axis, in local space.
		/// </summary>
		public void Rotate(Vector3 axis, float angle)
		{
			localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
		}
	}

	public class Camera : Behaviour
	{
		/// <summary>
		/// Every camera added counts, whatever its tag, unlike Unity, where main is the first
		/// enabled camera tagged MainCamera.
		/// </summary>
		internal static readonly List<Camera> all = new List<Camera>();
		/// <summary>
		/// The first camera still in the scene.
		/// </summary>
		public static Camera main { get { return all.Count > 0 ? all[0] : null; } }
	}

	public class Shader : Object
	{
		static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
		public static int PropertyToID(string name)
		{
			lock (_ids)
			{
				int id;
				if (!_ids.TryGetValue(name, out id)) _ids.Add(name, id = _ids.Count + 1);
				return id;
			}
		}
		/// <summary>
		/// Any name gives a new shader, unlike Unity, which returns null for a shader it cannot
		/// find.
		/// </summary>
		public static Shader Find(string name) { return new Shader { name = name }; }
	}

	public class Texture : Object { }

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { }
	}

	public class Material : Object
	{
		readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
		public Shader shader { get; }
		public Texture mainTexture { get; set; }
		public Material(Shader shader) { this.shader = shader; name = shader.name; }
		public void SetInt(int nameID, int value) { _ints[nameID] = value; }
		public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
		public int GetInt(string name) { int v; _ints.TryGetValue(Shader.PropertyToID(name), out v); return v; }
	}

	public class MaterialPropertyBlock
	{
		internal Dictionary<int, object> values = new Dictionary<int, object>();
		public void SetFloat(int nameID, float value) { values[nameID] = value; }
		public void SetColor(int nameID, Color value) { values[nameID] = value; }
		public Color GetColor(string name) { object v; return values.TryGetValue(Shader.PropertyToID(name), out v) ? (Color)v : default(Color); }
	}

	public class Mesh : Object
	{
		Vector3[] _vertices = new Vector3[0];
		Vector2[] _uv = new Vector2[0];
		int[] _triangles = new int[0];
		public Bounds bounds { get; set; }
		// Like the engine, the arrays are copied in and out.
		public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
		public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }
		/// <summary>
		/// Indices are not checked against the vertex count, unlike Unity, which rejects
		/// out-of-range ones with an error.
		/// </summary>
		public int[] triangles { get { return (int[])_triangles.Clone(); } set { _triangles = (int[])value.Clone(); } }
		public void MarkDynamic() { }
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public class MeshRenderer : Behaviour
	{
		MaterialPropertyBlock _block = new MaterialPropertyBlock();
		public bool enabled { get; set; } = true;
		public Material sharedMaterial { get; set; }
		public int sortingOrder { get; set; }
		public ShadowCastingMode shadowCastingMode { get; set; }
		public bool receiveShadows { get; set; } = true;
		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			_block = new MaterialPropertyBlock { values = new Dictionary<int, object>(properties.values) };
		}
		public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values = new Dictionary<int, object>(_block.values); }
	}

	public static class Time
	{
		public static float time { get; set; }
		public static float deltaTime { get; set; }
	}

	public static class Debug
	{
		public static void LogError(object message) { Console.Error.WriteLine(message); }
		public static void LogErrorFormat(string format, params object[] args) { Console.Error.WriteLine(format, args); }
		public static void LogWarningFormat(string format, params object[] args) { Console.WriteLine(format, args); }
	}
}

namespace UnityEngine.Rendering
{
	public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
	public enum ShadowCastingMode { Off = 0, On = 1 }
}
