using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

// The host's part for the tests: a fresh stand-in scene per test, and short ways to build one.
public abstract class SceneTest
{
	/// <summary>
	/// Spawned is static and the engine state is shared, so both are reset for each test. Tests
	/// index Spawned from 0.
	/// </summary>
	protected SceneTest()
	{
		Engine.Reset();
		SpawnProbe.Spawned.Clear();
	}

	// A component on a new object whose fields are set (as a prefab's are) before it wakes up.
	protected static T Build<T>( string name, Action<T> setup, Transform parent = null ) where T : Component
	{
		GameObject go = new GameObject( name );
		go.SetActive( false );
		// The parent is set before the component wakes, so its Awake can already see the parent.
		if (parent != null) go.transform.SetParent( parent, false );
		T component = go.AddComponent<T>();
		if (setup != null) setup( component );
		go.SetActive( true );
		return component;
	}

	protected static Transform Node( string name, Transform parent, Vector3 localPosition )
	{
		Transform t = new GameObject( name ).transform;
		t.SetParent( parent, false );
		t.localPosition = localPosition;
		return t;
	}

	protected static FVRViveHand Hand()
	{
		return new GameObject( "Hand" ).AddComponent<FVRViveHand>();
	}

	protected static T Box<T>( string name, Vector3 position, Vector3 size, int layer ) where T : Component
	{
		GameObject go = new GameObject( name );
		go.layer = layer;
		go.transform.position = position;
		go.AddComponent<BoxCollider>().size = size;
		// T may be the BoxCollider just added, or some other component that is added to it, such
		// as a Rigidbody.
		return go.GetComponent<T>() ?? go.AddComponent<T>();
	}

	protected static void Near( float expected, float actual, float tolerance = 1e-3f )
	{
		Assert.True( Math.Abs( expected - actual ) <= tolerance, "expected " + expected + " but was " + actual );
	}

	protected static void Near( Vector3 expected, Vector3 actual, float tolerance = 1e-3f )
	{
		Assert.True( (expected - actual).magnitude <= tolerance, "expected " + expected + " but was " + actual );
	}

	protected static void Near( Quaternion expected, Quaternion actual, float degrees = 0.1f )
	{
		Assert.True( Quaternion.Angle( expected, actual ) <= degrees, "expected " + expected.eulerAngles + " but was " + actual.eulerAngles );
	}
}

// Put on a prefab: each copy that wakes up (and the prefab itself) is listed in order.
public class SpawnProbe : MonoBehaviour
{
	/// <summary>
	/// The prefab itself wakes first, so its copies follow it from index 1.
	/// </summary>
	public static readonly List<SpawnProbe> Spawned = new List<SpawnProbe>();

	private void Awake()
	{
		Spawned.Add( this );
	}
}
