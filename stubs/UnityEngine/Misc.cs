// Stand-in for the Unity engine (UnityEngine), not Unity's code: time, logging, gizmos and the plain
// holders (audio, meshes, materials, renderers) that the scripts in src/ read and write.
using System;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime { get; internal set; }
		public static float time { get; internal set; }
	}

	public static class Application
	{
		// Set by the host: false while a test plays the Unity editor outside play mode.
		public static bool isPlaying = true;
	}

	public static class Debug
	{
		public static void Log( object message ) { Console.WriteLine( message ); }
		public static void Log( object message, Object context ) { Console.WriteLine( message ); }
		public static void LogError( object message ) { Console.WriteLine( "Error: " + message ); }
	}

	// Editor drawing: nothing is drawn here.
	public static class Gizmos
	{
		public static Color color;
		public static void DrawWireSphere( Vector3 center, float radius ) { }
		public static void DrawSphere( Vector3 center, float radius ) { }
		public static void DrawLine( Vector3 from, Vector3 to ) { }
		public static void DrawRay( Vector3 from, Vector3 direction ) { }
	}

	public class AudioSource : Behaviour
	{
		public bool isPlaying;

		public void Play() { isPlaying = true; }
	}

	public class Mesh : Object { }

	public class Material : Object { }

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material sharedMaterial;
	}

	public class MeshRenderer : Renderer { }
}
