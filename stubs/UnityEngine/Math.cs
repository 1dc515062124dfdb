// Stand-in for the Unity engine (UnityEngine), not Unity's code: vectors, rotations and the math
// helpers that the scripts in src/ call, written from those callers with Unity's conventions
// (left-handed axes, degrees, Euler angles applied Z, then X, then Y).
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2( float x, float y ) { this.x = x; this.y = y; }

		public static Vector2 up { get { return new Vector2( 0f, 1f ); } }
		public static Vector2 left { get { return new Vector2( -1f, 0f ); } }
		public static Vector2 right { get { return new Vector2( 1f, 0f ); } }
		public float magnitude { get { return (float)Math.Sqrt( x * x + y * y ); } }

		public static float Angle( Vector2 from, Vector2 to )
		{
			float d = from.magnitude * to.magnitude;
			if (d < 1e-15f) return 0f;
			return (float)Math.Acos( Mathf.Clamp( (from.x * to.x + from.y * to.y) / d, -1f, 1f ) ) * Mathf.Rad2Deg;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3( float x, float y, float z ) { this.x = x; this.y = y; this.z = z; }

		public float this[int i]
		{
			// Any index other than 0 or 1 reads or writes z here, while Unity's Vector3 throws for
			// an index outside 0 to 2.
			get { return i == 0 ? x : i == 1 ? y : z; }
			set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
		}

		public static Vector3 zero { get { return new Vector3( 0f, 0f, 0f ); } }
		public static Vector3 one { get { return new Vector3( 1f, 1f, 1f ); } }
		public static Vector3 up { get { return new Vector3( 0f, 1f, 0f ); } }
		public static Vector3 down { get { return new Vector3( 0f, -1f, 0f ); } }
		public static Vector3 right { get { return new Vector3( 1f, 0f, 0f ); } }
		public static Vector3 left { get { return new Vector3( -1f, 0f, 0f ); } }
		public static Vector3 forward { get { return new Vector3( 0f, 0f, 1f ); } }
		public static Vector3 back { get { return new Vector3( 0f, 0f, -1f ); } }

		public float sqrMagnitude { get { return x * x + y * y + z * z; } }
		public float magnitude { get { return (float)Math.Sqrt( sqrMagnitude ); } }
		public Vector3 normalized
		{
			get { float m = magnitude; return m > 1e-5f ? this / m : zero; }
		}

		public static Vector3 operator +( Vector3 a, Vector3 b ) { return new Vector3( a.x + b.x, a.y + b.y, a.z + b.z ); }
		public static Vector3 operator -( Vector3 a, Vector3 b ) { return new Vector3( a.x - b.x, a.y - b.y, a.z - b.z ); }
		public static Vector3 operator -( Vector3 a ) { return new Vector3( -a.x, -a.y, -a.z ); }
		public static Vector3 operator *( Vector3 a, float d ) { return new Vector3( a.x * d, a.y * d, a.z * d ); }
		public static Vector3 operator *( float d, Vector3 a ) { return a * d; }
		public static Vector3 operator /( Vector3 a, float d ) { return new Vector3( a.x / d, a.y / d, a.z / d ); }
		public static bool operator ==( Vector3 a, Vector3 b ) { return (a - b).sqrMagnitude < 1e-10f; }
		public static bool operator !=( Vector3 a, Vector3 b ) { return !(a == b); }
		public override bool Equals( object o ) { return o is Vector3 && this == (Vector3)o; }
		public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
		public override string ToString() { return string.Format( "({0:F2}, {1:F2}, {2:F2})", x, y, z ); }

		public static float Dot( Vector3 a, Vector3 b ) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross( Vector3 a, Vector3 b )
		{
			return new Vector3( a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x );
		}
		public static Vector3 Scale( Vector3 a, Vector3 b ) { return new Vector3( a.x * b.x, a.y * b.y, a.z * b.z ); }
		public static float Distance( Vector3 a, Vector3 b ) { return (a - b).magnitude; }
		public static Vector3 Lerp( Vector3 a, Vector3 b, float t ) { t = Mathf.Clamp01( t ); return a + (b - a) * t; }
		public static Vector3 ClampMagnitude( Vector3 v, float max )
		{
			return v.sqrMagnitude > max * max ? v.normalized * max : v;
		}
		public static Vector3 Project( Vector3 v, Vector3 n )
		{
			float sq = Dot( n, n );
			return sq < 1e-15f ? zero : n * (Dot( v, n ) / sq);
		}
		public static Vector3 ProjectOnPlane( Vector3 v, Vector3 planeNormal ) { return v - Project( v, planeNormal ); }
		public static float Angle( Vector3 from, Vector3 to )
		{
			float d = (float)Math.Sqrt( from.sqrMagnitude * to.sqrMagnitude );
			if (d < 1e-15f) return 0f;
			return (float)Math.Acos( Mathf.Clamp( Dot( from, to ) / d, -1f, 1f ) ) * Mathf.Rad2Deg;
		}
	}

	/// <summary>
	/// Unlike Unity's Quaternion, this struct declares no == operator, so two rotations can be
	/// compared only through Dot or Angle.
	/// </summary>
	public struct Quaternion
	{
		public float x, y, z, w;

		public Quaternion( float x, float y, float z, float w ) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public static Quaternion identity { get { return new Quaternion( 0f, 0f, 0f, 1f ); } }

		public static Quaternion operator *( Quaternion a, Quaternion b )
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z );
		}

		public static Vector3 operator *( Quaternion q, Vector3 v )
		{
			Vector3 u = new Vector3( q.x, q.y, q.z );
			Vector3 t = 2f * Vector3.Cross( u, v );
			return v + q.w * t + Vector3.Cross( u, t );
		}

		public static float Dot( Quaternion a, Quaternion b ) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

		public static Quaternion Inverse( Quaternion q )
		{
			float n = Dot( q, q );
			return new Quaternion( -q.x / n, -q.y / n, -q.z / n, q.w / n );
		}

		public static Quaternion AngleAxis( float angle, Vector3 axis )
		{
			Vector3 n = axis.normalized;
			float h = angle * Mathf.Deg2Rad * 0.5f;
			float s = (float)Math.Sin( h );
			return new Quaternion( n.x * s, n.y * s, n.z * s, (float)Math.Cos( h ) );
		}

		public static Quaternion Euler( float x, float y, float z )
		{
			return AngleAxis( y, Vector3.up ) * AngleAxis( x, Vector3.right ) * AngleAxis( z, Vector3.forward );
		}

		public static Quaternion Euler( Vector3 e ) { return Euler( e.x, e.y, e.z ); }

		public Vector3 eulerAngles
		{
			get
			{
				// Rows of the rotation matrix R = Ry * Rx * Rz.
				Vector3 c0 = this * Vector3.right, c1 = this * Vector3.up, c2 = this * Vector3.forward;
				float m12 = c2.y, m02 = c2.x, m22 = c2.z, m10 = c0.y, m11 = c1.y, m00 = c0.x, m20 = c0.z;
				float ex = (float)Math.Asin( Mathf.Clamp( -m12, -1f, 1f ) );
				float ey, ez;
				if (Math.Abs( m12 ) < 0.9999f)
				{
					ey = (float)Math.Atan2( m02, m22 );
					ez = (float)Math.Atan2( m10, m11 );
				}
				else
				{
					ey = (float)Math.Atan2( -m20, m00 );
					ez = 0f;
				}
				return new Vector3( Mathf.Repeat( ex * Mathf.Rad2Deg, 360f ), Mathf.Repeat( ey * Mathf.Rad2Deg, 360f ), Mathf.Repeat( ez * Mathf.Rad2Deg, 360f ) );
			}
		}

		public void ToAngleAxis( out float angle, out Vector3 axis )
		{
			Quaternion q = this;
			float n = (float)Math.Sqrt( Dot( q, q ) );
			float cw = Mathf.Clamp( q.w / n, -1f, 1f );
			angle = 2f * (float)Math.Acos( cw ) * Mathf.Rad2Deg;
			float s = (float)Math.Sqrt( 1f - cw * cw );
			axis = s < 1e-4f ? Vector3.right : new Vector3( q.x / n / s, q.y / n / s, q.z / n / s );
		}

		public static Quaternion FromToRotation( Vector3 from, Vector3 to )
		{
			Vector3 axis = Vector3.Cross( from, to );
			float angle = Vector3.Angle( from, to );
			if (axis.sqrMagnitude < 1e-12f)
			{
				if (angle < 90f) return identity;
				axis = Vector3.Cross( from, Math.Abs( from.x ) < 0.9f ? Vector3.right : Vector3.up );
			}
			return AngleAxis( angle, axis );
		}

		public static Quaternion LookRotation( Vector3 forward, Vector3 upwards )
		{
			Vector3 f = forward.normalized;
			if (f.sqrMagnitude < 1e-10f) return identity;
			Vector3 r = Vector3.Cross( upwards, f ).normalized;
			if (r.sqrMagnitude < 1e-10f) return FromToRotation( Vector3.forward, f );
			Vector3 u = Vector3.Cross( f, r );
			// Matrix with columns r, u, f to quaternion.
			float trace = r.x + u.y + f.z;
			Quaternion q;
			if (trace > 0f)
			{
				float s = (float)Math.Sqrt( trace + 1f ) * 2f;
				q = new Quaternion( (u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s );
			}
			else if (r.x > u.y && r.x > f.z)
			{
				float s = (float)Math.Sqrt( 1f + r.x - u.y - f.z ) * 2f;
				q = new Quaternion( 0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s );
			}
			else if (u.y > f.z)
			{
				float s = (float)Math.Sqrt( 1f + u.y - r.x - f.z ) * 2f;
				q = new Quaternion( (u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s );
			}
			else
			{
				float s = (float)Math.Sqrt( 1f + f.z - r.x - u.y ) * 2f;
				q = new Quaternion( (f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s );
			}
			return q;
		}

		public static Quaternion LookRotation( Vector3 forward ) { return LookRotation( forward, Vector3.up ); }

		public static Quaternion Slerp( Quaternion a, Quaternion b, float t )
		{
			t = Mathf.Clamp01( t );
			float d = Dot( a, b );
			if (d < 0f) { b = new Quaternion( -b.x, -b.y, -b.z, -b.w ); d = -d; }
			float wa, wb;
			if (d > 0.9995f) { wa = 1f - t; wb = t; }
			else
			{
				float th = (float)Math.Acos( d ), sn = (float)Math.Sin( th );
				wa = (float)Math.Sin( (1f - t) * th ) / sn;
				wb = (float)Math.Sin( t * th ) / sn;
			}
			Quaternion q = new Quaternion( a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb );
			float n = (float)Math.Sqrt( Dot( q, q ) );
			return new Quaternion( q.x / n, q.y / n, q.z / n, q.w / n );
		}

		public static float Angle( Quaternion a, Quaternion b )
		{
			float d = Math.Min( Math.Abs( Dot( a, b ) ), 1f );
			return 2f * (float)Math.Acos( d ) * Mathf.Rad2Deg;
		}
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;

		public static float Abs( float f ) { return Math.Abs( f ); }
		public static float Min( float a, float b ) { return a < b ? a : b; }
		public static float Max( float a, float b ) { return a > b ? a : b; }
		public static int Min( int a, int b ) { return a < b ? a : b; }
		/// <summary>
		/// An empty array throws IndexOutOfRangeException here, because v[0] is read first. Unity's
		/// Mathf.Min returns 0 when it is given no values.
		/// </summary>
		public static int Min( params int[] v ) { int m = v[0]; foreach (int i in v) m = Math.Min( m, i ); return m; }
		public static int Max( int a, int b ) { return a > b ? a : b; }
		public static float Sign( float f ) { return f >= 0f ? 1f : -1f; }
		public static float Sqrt( float f ) { return (float)Math.Sqrt( f ); }
		public static float Sin( float f ) { return (float)Math.Sin( f ); }
		public static float Atan2( float y, float x ) { return (float)Math.Atan2( y, x ); }
		public static int CeilToInt( float f ) { return (int)Math.Ceiling( f ); }
		public static float Clamp( float v, float min, float max ) { return v < min ? min : v > max ? max : v; }
		public static int Clamp( int v, int min, int max ) { return v < min ? min : v > max ? max : v; }
		public static float Clamp01( float v ) { return Clamp( v, 0f, 1f ); }
		public static float Lerp( float a, float b, float t ) { return a + (b - a) * Clamp01( t ); }
		public static float InverseLerp( float a, float b, float v ) { return a != b ? Clamp01( (v - a) / (b - a) ) : 0f; }
		public static float MoveTowards( float cur, float target, float maxDelta )
		{
			return Abs( target - cur ) <= maxDelta ? target : cur + Sign( target - cur ) * maxDelta;
		}
		public static float Repeat( float t, float length ) { return Clamp( t - (float)Math.Floor( t / length ) * length, 0f, length ); }
		public static float DeltaAngle( float current, float target )
		{
			float d = Repeat( target - current, 360f );
			return d > 180f ? d - 360f : d;
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color( float r, float g, float b, float a ) { this.r = r; this.g = g; this.b = b; this.a = a; }

		public static Color red { get { return new Color( 1f, 0f, 0f, 1f ); } }
		public static Color green { get { return new Color( 0f, 1f, 0f, 1f ); } }
		public static Color yellow { get { return new Color( 1f, 0.92156863f, 0.015686275f, 1f ); } }
		public static Color cyan { get { return new Color( 0f, 1f, 1f, 1f ); } }
		public static Color magenta { get { return new Color( 1f, 0f, 1f, 1f ); } }

		/// <summary>
		/// The channels are compared exactly here. Unity compares two colors approximately, through
		/// Vector4 equality.
		/// </summary>
		public static bool operator ==( Color x, Color y ) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
		public static bool operator !=( Color x, Color y ) { return !(x == y); }
		public override bool Equals( object o ) { return o is Color && this == (Color)o; }
		public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode(); }
	}

	public static class Random
	{
		/// <summary>
		/// The fixed seed 1 makes every run draw the same sequence. Unity seeds its generator
		/// differently at each startup.
		/// </summary>
		private static readonly System.Random s_random = new System.Random( 1 );

		/// <summary>
		/// NextDouble gives values in [0, 1), so 1 never comes out here. Unity's Random.value can
		/// also return 1.0.
		/// </summary>
		public static float value { get { return (float)s_random.NextDouble(); } }
		public static float Range( float min, float max ) { return min + (max - min) * value; }
		public static int Range( int min, int max ) { return max > min ? s_random.Next( min, max ) : min; }
		public static Vector3 insideUnitSphere
		{
			get { return new Vector3( Range( -1f, 1f ), Range( -1f, 1f ), Range( -1f, 1f ) ).normalized * value; }
		}
	}

	public struct LayerMask
	{
		// The stand-in's layer table: the names that the scripts ask for.
		private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Interactable", "Environment", "NoCol" };

		public int value;

		public static implicit operator int( LayerMask m ) { return m.value; }
		public static implicit operator LayerMask( int v ) { LayerMask m; m.value = v; return m; }

		public static int NameToLayer( string name ) { return name == "" ? -1 : Array.IndexOf( s_names, name ); }
		public static string LayerToName( int layer ) { return layer >= 0 && layer < s_names.Length ? s_names[layer] : ""; }
		public static int GetMask( params string[] names )
		{
			int mask = 0;
			foreach (string n in names)
			{
				int l = NameToLayer( n );
				if (l >= 0) mask |= 1 << l;
			}
			return mask;
		}
	}

	public struct Bounds
	{
		public Vector3 min, max;

		/// <summary>
		/// This constructor takes the two corners, min and max. Unity's Bounds(center, size) takes
		/// the centre and the full size, so the same two vectors describe different boxes in the
		/// two.
		/// </summary>
		public Bounds( Vector3 min, Vector3 max ) { this.min = min; this.max = max; }

		public Vector3 ClosestPoint( Vector3 p )
		{
			return new Vector3( Mathf.Clamp( p.x, min.x, max.x ), Mathf.Clamp( p.y, min.y, max.y ), Mathf.Clamp( p.z, min.z, max.z ) );
		}
	}
}
