// Stand-in for the Unity engine (not rebuilt): game objects, components and messages, as far as the project's code
// and the start that plays the engine's part use them.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum SendMessageOptions
	{
		RequireReceiver,
		DontRequireReceiver,
	}

	public class Object
	{
		bool m_Destroyed = false;

		public static void DestroyImmediate(Object obj)
		{
			obj.m_Destroyed = true;

			if (obj is GameObject gameObject)
			{
				foreach (MonoBehaviour component in gameObject.m_Components)
					component.m_Destroyed = true;
			}
		}

		// as in Unity, a destroyed object compares equal to null
		static bool IsNull(Object obj)
		{
			return (object)obj == null || obj.m_Destroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			if (IsNull(a) || IsNull(b))
				return IsNull(a) && IsNull(b);

			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Object obj && this == obj;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class MonoBehaviour : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class GameObject : Object
	{
		public string name;
		internal List<MonoBehaviour> m_Components = new List<MonoBehaviour>();

		public GameObject(string name)
		{
			this.name = name;
		}

		// creates the component and enables it, as the engine does
		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			T component = new T();
			component.gameObject = this;
			m_Components.Add(component);
			Send(component, "OnEnable", null);
			return component;
		}

		public void BroadcastMessage(string methodName, SendMessageOptions options)
		{
			BroadcastMessage(methodName, null, options);
		}

		// calls the method of that name on every component that has one, with the parameter where it takes one
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool received = false;

			foreach (MonoBehaviour component in m_Components.ToArray())
				received |= Send(component, methodName, parameter);

			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}

		static bool Send(MonoBehaviour component, string methodName, object parameter)
		{
			MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			if (method == null)
				return false;

			object[] arguments = method.GetParameters().Length == 0 ? null : new object[] { parameter };
			method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, arguments, null);
			return true;
		}
	}
}
