// Stand-in for the game engine (UnityEngine): objects, components, vectors, game time and a ray
// cast, with only the members that the plug-in, the game stand-in and the example call.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
	internal bool m_destroyed;

	public static implicit operator bool(Object? obj) => obj is not null && !obj.m_destroyed;

	public static void Destroy(GameObject obj)
	{
		obj.m_destroyed = true;
		foreach (Component component in obj.m_components)
			component.m_destroyed = true;
	}
}

public class GameObject : Object
{
	internal readonly List<Component> m_components = new();
	public readonly Transform transform = new();
	public readonly string name;

	public GameObject(string name = "") => this.name = name;

	public T AddComponent<T>() where T : Component, new()
	{
		T component = new() { gameObject = this };
		m_components.Add(component);
		if (component is Collider collider)
			Collider.s_all.Add(collider);
		return component;
	}

	public T? GetComponent<T>() where T : class => m_components.Find(c => c is T) as T;
}

public class Component : Object
{
	public GameObject gameObject = null!;
	public Transform transform => gameObject.transform;
	public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
	// Objects here have no parents: the nearest is the object itself.
	public T? GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class Collider : Component
{
	internal static readonly List<Collider> s_all = new();
}

public class Transform
{
	public Vector3 position;
	public Vector3 forward = new(0f, 0f, 1f);
	public Vector3 localPosition { get => position; set => position = value; }
}

public struct Vector3
{
	public float x, y, z;
	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(Dot(a - b, a - b));
	public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public struct Color
{
	public float r, g, b;
	public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
	public static Color yellow => new(1f, 0.92f, 0.016f);
	public override string ToString() => $"RGB({r:0.00}, {g:0.00}, {b:0.00})";
}

public static class Time
{
	public static float time;
}

public struct RaycastHit
{
	public Vector3 point;
	public Collider collider;
}

public static class Physics
{
	/// <summary>
	/// The nearest live collider that the ray passes within half a metre of. Layers are not
	/// kept apart here: every collider is on the mask's layer.
	/// </summary>
	public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
	{
		hitInfo = default;
		float nearest = float.MaxValue;
		foreach (Collider collider in Collider.s_all)
		{
			if (!collider)
				continue;
			Vector3 center = collider.transform.position;
			float along = Vector3.Dot(center - origin, direction);
			if (along < 0f || along > maxDistance || along >= nearest)
				continue;
			Vector3 point = origin + direction * along;
			if (Vector3.Distance(point, center) > 0.5f)
				continue;
			nearest = along;
			hitInfo = new RaycastHit { point = point, collider = collider };
		}
		return hitInfo.collider is not null;
	}
}
