// Stand-in for the Unity engine's events (not rebuilt).
namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	public class UnityEvent
	{
		UnityAction m_Calls;

		public void AddListener(UnityAction call)
		{
			m_Calls += call;
		}

		public void RemoveListener(UnityAction call)
		{
			m_Calls -= call;
		}

		public void Invoke()
		{
			m_Calls?.Invoke();
		}
	}

	public class UnityEvent<T0, T1>
	{
		UnityAction<T0, T1> m_Calls;

		public void AddListener(UnityAction<T0, T1> call)
		{
			m_Calls += call;
		}

		public void RemoveListener(UnityAction<T0, T1> call)
		{
			m_Calls -= call;
		}

		public void Invoke(T0 arg0, T1 arg1)
		{
			m_Calls?.Invoke(arg0, arg1);
		}
	}
}
