// Stand-in for the Unity engine (UnityEngine), not Unity's code: objects, game objects, components,
// transforms and coroutines, written from what the scripts in src/ call. The player loop that drives
// them is Engine (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	public class Object
	{
		internal string m_name = "";
		internal bool m_destroyed;

		public string name
		{
			get { Component c = this as Component; return c != null ? c.gameObject.m_name : m_name; }
			set { Component c = this as Component; if (c != null) c.gameObject.m_name = value; else m_name = value; }
		}

		// Unity's rule: a destroyed object compares equal to null.
		public static bool operator ==( Object a, Object b )
		{
			bool an = (object)a == null || a.m_destroyed, bn = (object)b == null || b.m_destroyed;
			if (an || bn) return an && bn;
			return ReferenceEquals( a, b );
		}
		public static bool operator !=( Object a, Object b ) { return !(a == b); }
		public override bool Equals( object o ) { return o is Object ? this == (Object)o : o == null && this == null; }
		public override int GetHashCode() { return base.GetHashCode(); }
		public override string ToString() { return name; }

		public static GameObject Instantiate( GameObject original, Transform parent ) { return Engine.Clone( original, parent ); }
		public static GameObject Instantiate( GameObject original, Vector3 position, Quaternion rotation )
		{
			GameObject clone = Engine.Clone( original, null );
			clone.transform.position = position;
			clone.transform.rotation = rotation;
			return clone;
		}

		public static void Destroy( Object obj ) { Destroy( obj, 0f ); }
		public static void Destroy( Object obj, float t ) { if (obj != null) Engine.ScheduleDestroy( obj, t ); }
		public static void DestroyImmediate( Object obj ) { if (obj != null) Engine.DestroyNow( obj ); }
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;

		public GameObject( string name )
		{
			m_name = name;
			AddComponent<Transform>();
		}

		public int layer;
		public Transform transform { get { return (Transform)m_components[0]; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return m_activeSelf; } }
		public bool activeInHierarchy
		{
			get { Transform p = transform.parent; return m_activeSelf && (p == null || p.gameObject.activeInHierarchy); }
		}

		public void SetActive( bool value )
		{
			if (m_activeSelf == value) return;
			bool was = activeInHierarchy;
			m_activeSelf = value;
			if (was != activeInHierarchy) Engine.ActivationChanged( this, !was );
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent( typeof( T ) ); }

		public Component AddComponent( Type type )
		{
			Component c = (Component)Activator.CreateInstance( type, true );
			c.m_gameObject = this;
			m_components.Add( c );
			Engine.Added( c );
			return c;
		}

		public T GetComponent<T>() { return (T)(object)Find( typeof( T ) ); }

		internal Component Find( Type type )
		{
			foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType( c )) return c;
			return null;
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				Component c = t.gameObject.Find( typeof( T ) );
				if (c != null) return (T)(object)c;
			}
			return default( T );
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>( false ); }

		public T GetComponentInChildren<T>( bool includeInactive )
		{
			T[] all = GetComponentsInChildren<T>( includeInactive );
			return all.Length > 0 ? all[0] : default( T );
		}

		public T[] GetComponentsInChildren<T>( bool includeInactive )
		{
			List<T> found = new List<T>();
			Collect( transform, includeInactive, found );
			return found.ToArray();
		}

		private static void Collect<T>( Transform t, bool includeInactive, List<T> found )
		{
			if (!includeInactive && !t.gameObject.activeInHierarchy) return;
			foreach (Component c in t.gameObject.m_components) if (!c.m_destroyed && c is T) found.Add( (T)(object)c );
			for (int i = 0; i < t.childCount; i++) Collect( t.GetChild( i ), includeInactive, found );
		}

		public void SendMessage( string methodName, SendMessageOptions options )
		{
			bool received = false;
			foreach (Component c in m_components.ToArray())
			{
				if (c is MonoBehaviour && Engine.Send( c, methodName )) received = true;
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError( "SendMessage " + methodName + " has no receiver!" );
			}
		}
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;
		internal bool m_awoken, m_started;

		internal Component CloneShallow() { return (Component)MemberwiseClone(); }

		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject.transform; } }

		public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
		public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
		public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>( bool includeInactive ) { return m_gameObject.GetComponentInChildren<T>( includeInactive ); }
		public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>( false ); }
		public T[] GetComponentsInChildren<T>( bool includeInactive ) { return m_gameObject.GetComponentsInChildren<T>( includeInactive ); }
	}

	public class Behaviour : Component
	{
		internal bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value) return;
				m_enabled = value;
				if (gameObject.activeInHierarchy) Engine.Send( this, value ? "OnEnable" : "OnDisable" );
			}
		}
	}

	public class YieldInstruction { }

	public class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_seconds;

		public WaitForSeconds( float seconds ) { m_seconds = seconds; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_owner;
		internal IEnumerator m_routine;
		internal string m_methodName;
		internal float m_waitUntil;
		internal int m_resumeFrame;
		internal bool m_done;
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine( IEnumerator routine ) { return Engine.StartCoroutine( this, routine, null ); }

		public Coroutine StartCoroutine( string methodName )
		{
			MethodInfo m = Engine.FindMessage( GetType(), methodName, 0 );
			return Engine.StartCoroutine( this, (IEnumerator)m.Invoke( this, null ), methodName );
		}

		public void StopCoroutine( Coroutine routine ) { if (routine != null) routine.m_done = true; }
		public void StopCoroutine( string methodName ) { Engine.StopCoroutines( this, methodName ); }
	}

	public class Transform : Component
	{
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();

		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent { get { return m_parent; } set { SetParent( value, true ); } }
		public Transform root { get { return m_parent == null ? this : m_parent.root; } }
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild( int index ) { return m_children[index]; }

		/// <summary>
		/// Only direct children whose name matches exactly are found here. Unity's Transform.Find
		/// also accepts a path such as "a/b" that leads through nested children.
		/// </summary>
		public Transform Find( string n )
		{
			foreach (Transform c in m_children) if (c.name == n) return c;
			return null;
		}

		public bool IsChildOf( Transform t )
		{
			for (Transform p = this; p != null; p = p.m_parent) if (p == t) return true;
			return false;
		}

		public void SetParent( Transform p ) { SetParent( p, true ); }

		public void SetParent( Transform p, bool worldPositionStays )
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			if (m_parent != null) m_parent.m_children.Remove( this );
			m_parent = p;
			if (p != null) p.m_children.Add( this );
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
			}
		}

		public Vector3 position
		{
			get { return m_parent == null ? localPosition : m_parent.TransformPoint( localPosition ); }
			set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint( value ); }
		}

		public Quaternion rotation
		{
			get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
			set { localRotation = m_parent == null ? value : Quaternion.Inverse( m_parent.rotation ) * value; }
		}

		public Vector3 lossyScale
		{
			get { return m_parent == null ? localScale : Vector3.Scale( m_parent.lossyScale, localScale ); }
		}

		public Vector3 localEulerAngles
		{
			get { return localRotation.eulerAngles; }
			set { localRotation = Quaternion.Euler( value ); }
		}

		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up
		{
			get { return rotation * Vector3.up; }
			set { rotation = Quaternion.FromToRotation( Vector3.up, value ); }
		}

		public Vector3 TransformPoint( Vector3 p )
		{
			Vector3 local = localPosition + localRotation * Vector3.Scale( localScale, p );
			return m_parent == null ? local : m_parent.TransformPoint( local );
		}

		public Vector3 InverseTransformPoint( Vector3 p )
		{
			Vector3 local = m_parent == null ? p : m_parent.InverseTransformPoint( p );
			Vector3 v = Quaternion.Inverse( localRotation ) * (local - localPosition);
			return new Vector3( v.x / localScale.x, v.y / localScale.y, v.z / localScale.z );
		}

		public Vector3 TransformDirection( Vector3 d ) { return rotation * d; }
		public Vector3 InverseTransformDirection( Vector3 d ) { return Quaternion.Inverse( rotation ) * d; }
	}

	/// <summary>
	/// These attribute constructors drop their arguments. Unity's HeaderAttribute,
	/// TooltipAttribute, RangeAttribute and ContextMenu keep them in fields for the editor.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public class HeaderAttribute : Attribute { public HeaderAttribute( string header ) { } }

	[AttributeUsage( AttributeTargets.Field )]
	public class TooltipAttribute : Attribute { public TooltipAttribute( string tooltip ) { } }

	[AttributeUsage( AttributeTargets.Field )]
	public class RangeAttribute : Attribute { public RangeAttribute( float min, float max ) { } }

	[AttributeUsage( AttributeTargets.Field )]
	public class HideInInspector : Attribute { }

	[AttributeUsage( AttributeTargets.Method )]
	public class ContextMenu : Attribute { public ContextMenu( string itemName ) { } }

	/// <summary>
	/// The required type is dropped here, so AddComponent adds nothing extra. In Unity, adding a
	/// component that carries this attribute also adds the required component if the object lacks
	/// it.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	public class RequireComponent : Attribute { public RequireComponent( Type type ) { } }
}
