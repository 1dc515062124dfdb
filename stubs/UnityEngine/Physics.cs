// Stand-in for the Unity engine (UnityEngine), not Unity's code: colliders with real box and sphere
// shapes, rigidbodies that hold state (nothing moves by itself), collisions and the ray and overlap
// queries that the scripts in src/ make, honouring layer masks and trigger settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

	public class Rigidbody : Component
	{
		public bool isKinematic;
		public Vector3 velocity;
		public Vector3 angularVelocity;

		public void AddForce( Vector3 force, ForceMode mode )
		{
			// Unit mass: an impulse is a velocity change, a force acts for one physics step.
			if (mode == ForceMode.VelocityChange || mode == ForceMode.Impulse) velocity += force;
			else velocity += force * Time.fixedDeltaTime;
		}
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;

		public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
		public virtual Bounds bounds { get { return new Bounds( transform.position, transform.position ); } }
		public virtual Vector3 ClosestPoint( Vector3 p ) { return transform.position; }
		internal virtual bool Raycast( Vector3 origin, Vector3 dir, out float distance, out Vector3 normal )
		{
			distance = 0f;
			normal = Vector3.zero;
			return false;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		public override Bounds bounds
		{
			get
			{
				Vector3 min = new Vector3( float.MaxValue, float.MaxValue, float.MaxValue ), max = -min;
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = center + Vector3.Scale( size * 0.5f, new Vector3( (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1 ) );
					Vector3 w = transform.TransformPoint( corner );
					for (int a = 0; a < 3; a++)
					{
						min[a] = Math.Min( min[a], w[a] );
						max[a] = Math.Max( max[a], w[a] );
					}
				}
				return new Bounds( min, max );
			}
		}

		public override Vector3 ClosestPoint( Vector3 p )
		{
			Vector3 local = transform.InverseTransformPoint( p ) - center;
			for (int a = 0; a < 3; a++) local[a] = Mathf.Clamp( local[a], -size[a] * 0.5f, size[a] * 0.5f );
			return transform.TransformPoint( local + center );
		}

		internal override bool Raycast( Vector3 origin, Vector3 dir, out float distance, out Vector3 normal )
		{
			// Slab test in the box's local space; an affine map keeps the ray parameter.
			Vector3 o = transform.InverseTransformPoint( origin ) - center;
			Vector3 d = transform.InverseTransformPoint( origin + dir ) - transform.InverseTransformPoint( origin );
			float tMin = float.MinValue, tMax = float.MaxValue;
			Vector3 localNormal = Vector3.zero;
			distance = 0f;
			normal = Vector3.zero;
			for (int a = 0; a < 3; a++)
			{
				float h = size[a] * 0.5f;
				if (Math.Abs( d[a] ) < 1e-9f)
				{
					if (o[a] < -h || o[a] > h) return false;
					continue;
				}
				float t1 = (-h - o[a]) / d[a], t2 = (h - o[a]) / d[a];
				float sign = -1f;
				if (t1 > t2) { float t = t1; t1 = t2; t2 = t; sign = 1f; }
				if (t1 > tMin)
				{
					tMin = t1;
					localNormal = Vector3.zero;
					localNormal[a] = sign;
				}
				tMax = Math.Min( tMax, t2 );
				if (tMin > tMax) return false;
			}
			if (tMin < 0f) return false;
			distance = tMin;
			normal = transform.TransformDirection( localNormal ).normalized;
			return true;
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;

		private Vector3 WorldCenter { get { return transform.TransformPoint( center ); } }
		private float WorldRadius
		{
			get { Vector3 s = transform.lossyScale; return radius * Math.Max( Math.Abs( s.x ), Math.Max( Math.Abs( s.y ), Math.Abs( s.z ) ) ); }
		}

		public override Bounds bounds
		{
			get { Vector3 r = Vector3.one * WorldRadius; return new Bounds( WorldCenter - r, WorldCenter + r ); }
		}

		public override Vector3 ClosestPoint( Vector3 p )
		{
			Vector3 c = WorldCenter;
			return (p - c).magnitude <= WorldRadius ? p : c + (p - c).normalized * WorldRadius;
		}

		internal override bool Raycast( Vector3 origin, Vector3 dir, out float distance, out Vector3 normal )
		{
			Vector3 oc = origin - WorldCenter;
			float b = Vector3.Dot( oc, dir ), c = oc.sqrMagnitude - WorldRadius * WorldRadius;
			float disc = b * b - c;
			distance = -b - (float)Math.Sqrt( Math.Max( disc, 0f ) );
			normal = (origin + dir * distance - WorldCenter).normalized;
			return c > 0f && disc >= 0f && distance >= 0f;
		}
	}

	/// <summary>
	/// Capsule and mesh colliders keep the base Collider behaviour, so raycasts never hit them,
	/// ClosestPoint returns the transform position and bounds collapse to that point, whereas in
	/// Unity they have real shapes that queries do hit.
	/// </summary>
	public class CapsuleCollider : Collider { }

	public class MeshCollider : Collider
	{
		public bool convex;
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public Vector3 normal;
		public float distance;
		public Collider collider;

		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public struct ContactPoint
	{
		public Vector3 point;
		public Vector3 normal;
		public Collider otherCollider;
	}

	public class Collision
	{
		public GameObject gameObject;
		public Collider collider;
		public Vector3 relativeVelocity;
		public ContactPoint[] contacts;

		public Transform transform { get { return gameObject.transform; } }
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3( 0f, -9.81f, 0f );

		private static List<Collider> Candidates( int layerMask, QueryTriggerInteraction query )
		{
			List<Collider> found = new List<Collider>();
			foreach (Collider c in Engine.LiveComponents<Collider>())
			{
				if (!c.enabled || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
				// Only Ignore drops triggers, so UseGlobal counts them as hits; that matches Unity
				// under its default queriesHitTriggers setting, which this stub has no way to
				// change.
				if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
				found.Add( c );
			}
			return found;
		}

		private static List<RaycastHit> RaycastAll( Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query )
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			Vector3 dir = direction.normalized;
			foreach (Collider c in Candidates( layerMask, query ))
			{
				float distance;
				Vector3 normal;
				if (c.Raycast( origin, dir, out distance, out normal ) && distance <= maxDistance)
				{
					hits.Add( new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c } );
				}
			}
			hits.Sort( ( a, b ) => a.distance.CompareTo( b.distance ) );
			return hits;
		}

		public static bool Raycast( Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query )
		{
			List<RaycastHit> hits = RaycastAll( origin, direction, maxDistance, layerMask, query );
			hitInfo = hits.Count > 0 ? hits[0] : default( RaycastHit );
			return hits.Count > 0;
		}

		public static bool Raycast( Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask )
		{
			return Raycast( origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal );
		}

		public static bool Raycast( Vector3 origin, Vector3 direction, float maxDistance, int layerMask )
		{
			RaycastHit hit;
			return Raycast( origin, direction, out hit, maxDistance, layerMask );
		}

		public static int RaycastNonAlloc( Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask )
		{
			// Results come sorted nearest first by the shared RaycastAll list, whereas Unity
			// leaves the order of RaycastNonAlloc results undefined; hits beyond results.Length
			// are dropped from the far end.
			List<RaycastHit> hits = RaycastAll( origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal );
			int n = Math.Min( hits.Count, results.Length );
			hits.CopyTo( 0, results, 0, n );
			return n;
		}

		public static Collider[] OverlapSphere( Vector3 position, float radius, int layerMask, QueryTriggerInteraction query )
		{
			return Candidates( layerMask, query ).FindAll( c => (c.ClosestPoint( position ) - position).magnitude <= radius ).ToArray();
		}

		public static Collider[] OverlapSphere( Vector3 position, float radius, int layerMask )
		{
			return OverlapSphere( position, radius, layerMask, QueryTriggerInteraction.UseGlobal );
		}

		public static int OverlapSphereNonAlloc( Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction query )
		{
			Collider[] hits = OverlapSphere( position, radius, layerMask, query );
			int n = Math.Min( hits.Length, results.Length );
			Array.Copy( hits, results, n );
			return n;
		}
	}
}
