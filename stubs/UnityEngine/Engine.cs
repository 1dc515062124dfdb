// Stand-in for the Unity engine's player loop, not Unity's code: the tests and the example call it
// as the engine (and the game H3VR on top of it) would. One frame runs Start for new behaviours,
// FixedUpdate, FVRFixedUpdate, Update, FVRUpdate, each hand's UpdateInteraction on what it holds,
// coroutines, LateUpdate, then the destroys that are due. It also delivers collisions and triggers,
// clones objects for Instantiate and resets the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FistVR;

namespace UnityEngine
{
	public static class Engine
	{
		private static readonly List<Component> s_components = new List<Component>();
		private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		private static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();
		private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
		private static int s_frame;

		// Empties the scene and the game's globals, and sets the clock back.
		public static void Reset()
		{
			s_components.Clear();
			s_coroutines.Clear();
			s_destroys.Clear();
			s_frame = 0;
			Time.time = 0f;
			Time.deltaTime = Time.fixedDeltaTime = 0.02f;
			Application.isPlaying = true;
			GM.CurrentPlayerBody = null;
			GM.CurrentSceneSettings = null;
			GM.CurrentMovementManager = null;
		}

		// One frame of 20 ms.
		public static void Frame()
		{
			s_frame++;
			Time.time += Time.deltaTime;

			foreach (MonoBehaviour b in LiveComponents<MonoBehaviour>())
			{
				if (!b.m_started && IsLive( b ))
				{
					b.m_started = true;
					Send( b, "Start" );
				}
			}
			// FixedUpdate runs exactly once per Frame, with the same 20 ms step as Update. Unity
			// runs it zero, one or several times per frame, depending on the time that has passed.
			Broadcast( "FixedUpdate" );
			foreach (FVRInteractiveObject o in LiveComponents<FVRInteractiveObject>()) if (IsLive( o )) o.FVRFixedUpdate();
			Broadcast( "Update" );
			foreach (FVRInteractiveObject o in LiveComponents<FVRInteractiveObject>()) if (IsLive( o )) o.FVRUpdate();
			foreach (FVRViveHand hand in LiveComponents<FVRViveHand>())
			{
				FVRInteractiveObject held = hand.CurrentInteractable;
				if (held != null && held.IsHeld && held.m_hand == hand) held.UpdateInteraction( hand );
			}
			foreach (Coroutine co in s_coroutines.ToArray())
			{
				if (!co.m_done && (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy)) co.m_done = true;
				if (!co.m_done && s_frame >= co.m_resumeFrame && Time.time >= co.m_waitUntil - 1e-4f) Step( co );
			}
			s_coroutines.RemoveAll( co => co.m_done );
			Broadcast( "LateUpdate" );
			foreach (KeyValuePair<Object, float> d in s_destroys.ToArray())
			{
				if (d.Value <= Time.time + 1e-4f)
				{
					s_destroys.Remove( d );
					DestroyNow( d.Key );
				}
			}
		}

		public static void Frames( int count ) { for (int i = 0; i < count; i++) Frame(); }

		// Delivers OnCollisionEnter to the components of target, as a hit by other.
		public static void Collide( GameObject target, GameObject other, Vector3 relativeVelocity, Vector3 point, Vector3 normal )
		{
			Collider otherCollider = other.GetComponentInChildren<Collider>( true );
			ContactPoint contact = new ContactPoint { point = point, normal = normal, otherCollider = otherCollider };
			Collision collision = new Collision { gameObject = other, collider = otherCollider, relativeVelocity = relativeVelocity, contacts = new[] { contact } };
			// Only the target's components get OnCollisionEnter, and no component ever gets
			// OnCollisionStay or OnCollisionExit. Unity's physics also delivers the collision to
			// the other object's components.
			foreach (Component c in target.m_components.ToArray()) if (IsLive( c )) Send( c, "OnCollisionEnter", collision );
		}

		// Delivers OnTriggerEnter to the components of target, as other's collider entering it.
		public static void Trigger( GameObject target, Collider other )
		{
			// As with Collide, only target is told. In Unity the other collider's object also
			// receives OnTriggerEnter.
			foreach (Component c in target.m_components.ToArray()) if (IsLive( c )) Send( c, "OnTriggerEnter", other );
		}

		internal static IEnumerable<T> LiveComponents<T>()
		{
			List<T> live = new List<T>();
			foreach (Component c in s_components) if (c is T && IsLive( c )) live.Add( (T)(object)c );
			return live;
		}

		private static bool IsLive( Component c )
		{
			Behaviour b = c as Behaviour;
			return !c.m_destroyed && c.gameObject.activeInHierarchy && (b == null || (b.m_enabled && b.m_awoken));
		}

		private static void Broadcast( string message )
		{
			foreach (MonoBehaviour b in LiveComponents<MonoBehaviour>()) if (IsLive( b )) Send( b, message );
		}

		internal static void Added( Component c )
		{
			s_components.Add( c );
			if (c.gameObject.activeInHierarchy) Wake( c );
		}

		private static void Wake( Component c )
		{
			Behaviour b = c as Behaviour;
			if (b == null || c.m_destroyed) return;
			if (!c.m_awoken)
			{
				c.m_awoken = true;
				Send( c, "Awake" );
			}
			if (b.m_enabled && c.gameObject.activeInHierarchy) Send( c, "OnEnable" );
		}

		internal static void ActivationChanged( GameObject go, bool active )
		{
			foreach (Component c in go.m_components.ToArray())
			{
				if (active) Wake( c );
				else if (c.m_awoken && c is Behaviour && ((Behaviour)c).m_enabled) Send( c, "OnDisable" );
			}
			for (int i = 0; i < go.transform.childCount; i++)
			{
				GameObject child = go.transform.GetChild( i ).gameObject;
				if (child.activeSelf) ActivationChanged( child, active );
			}
		}

		internal static MethodInfo FindMessage( Type type, string name, int argCount )
		{
			string key = type.FullName + "." + name + "/" + argCount;
			MethodInfo found;
			if (s_messages.TryGetValue( key, out found )) return found;
			for (Type t = type; t != null && found == null; t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ))
				{
					if (m.Name == name && m.GetParameters().Length == argCount) { found = m; break; }
				}
			}
			s_messages[key] = found;
			return found;
		}

		internal static bool Send( Component c, string message, params object[] args )
		{
			MethodInfo m = FindMessage( c.GetType(), message, args.Length );
			if (m == null) return false;
			try
			{
				m.Invoke( c, args );
			}
			catch (TargetInvocationException e)
			{
				// An exception thrown inside a message reaches whoever called Frame, Send or
				// SetActive, with its original stack trace kept, so the rest of that frame is
				// skipped. Unity logs such an exception and goes on with the other behaviours.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
			}
			return true;
		}

		internal static Coroutine StartCoroutine( MonoBehaviour owner, IEnumerator routine, string methodName )
		{
			Coroutine co = new Coroutine { m_owner = owner, m_routine = routine, m_methodName = methodName };
			s_coroutines.Add( co );
			Step( co );
			return co;
		}

		private static void Step( Coroutine co )
		{
			if (!co.m_routine.MoveNext())
			{
				co.m_done = true;
				return;
			}
			WaitForSeconds wait = co.m_routine.Current as WaitForSeconds;
			co.m_waitUntil = wait != null ? Time.time + wait.m_seconds : 0f;
			co.m_resumeFrame = s_frame + 1;
		}

		internal static void StopCoroutines( MonoBehaviour owner, string methodName )
		{
			foreach (Coroutine co in s_coroutines)
			{
				if (co.m_owner == owner && (methodName == null || co.m_methodName == methodName)) co.m_done = true;
			}
		}

		internal static void ScheduleDestroy( Object obj, float delay )
		{
			s_destroys.Add( new KeyValuePair<Object, float>( obj, Time.time + delay ) );
		}

		internal static void DestroyNow( Object obj )
		{
			if (obj.m_destroyed) return;
			GameObject go = obj as GameObject;
			if (go == null)
			{
				DestroyComponent( (Component)obj );
				return;
			}
			for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyNow( go.transform.GetChild( i ).gameObject );
			foreach (Component c in go.m_components.ToArray()) DestroyComponent( c );
			go.m_destroyed = true;
			if (go.transform.m_parent != null) go.transform.m_parent.m_children.Remove( go.transform );
		}

		private static void DestroyComponent( Component c )
		{
			if (c.m_destroyed) return;
			if (c.m_awoken)
			{
				if (((Behaviour)c).m_enabled && c.gameObject.activeInHierarchy) Send( c, "OnDisable" );
				Send( c, "OnDestroy" );
			}
			c.m_destroyed = true;
			s_components.Remove( c );
		}

		// Instantiate: copies the whole hierarchy with its components; references inside it point to the copies.
		internal static GameObject Clone( GameObject source, Transform parent )
		{
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			List<Component> created = new List<Component>();
			GameObject copy = CloneTree( source, map, created );
			copy.m_name = source.m_name + "(Clone)";
			if (parent != null) copy.transform.SetParent( parent, false );
			foreach (Component c in created) Remap( c, map );
			foreach (Component c in created) if (c.gameObject.activeInHierarchy) Wake( c );
			return copy;
		}

		private static GameObject CloneTree( GameObject source, Dictionary<Object, Object> map, List<Component> created )
		{
			GameObject copy = new GameObject( source.m_name );
			copy.layer = source.layer;
			copy.m_activeSelf = source.m_activeSelf;
			map[source] = copy;
			map[source.transform] = copy.transform;
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			copy.transform.localScale = source.transform.localScale;
			foreach (Component c in source.m_components)
			{
				if (c is Transform || c.m_destroyed) continue;
				Component clone = c.CloneShallow();
				clone.m_gameObject = copy;
				clone.m_awoken = clone.m_started = false;
				copy.m_components.Add( clone );
				s_components.Add( clone );
				created.Add( clone );
				map[c] = clone;
			}
			for (int i = 0; i < source.transform.childCount; i++)
			{
				CloneTree( source.transform.GetChild( i ).gameObject, map, created ).transform.SetParent( copy.transform, false );
			}
			return copy;
		}

		private static void Remap( Component c, Dictionary<Object, Object> map )
		{
			for (Type t = c.GetType(); t != typeof( Component ) && t != typeof( Behaviour ) && t != typeof( MonoBehaviour ); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ))
				{
					object value = f.GetValue( c );
					Object obj = value as Object;
					if ((object)obj != null && map.ContainsKey( obj ))
					{
						f.SetValue( c, map[obj] );
					}
					else if (value is IList && !f.IsInitOnly)
					{
						IList list = (IList)value;
						IList copy = value is Array ? (IList)((Array)value).Clone() : (IList)Activator.CreateInstance( value.GetType(), list );
						for (int i = 0; i < copy.Count; i++)
						{
							Object item = copy[i] as Object;
							if ((object)item != null && map.ContainsKey( item )) copy[i] = map[item];
						}
						f.SetValue( c, copy );
					}
				}
			}
		}
	}
}
