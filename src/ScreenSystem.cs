using UnityEngine;

// The game's screens; the online services tell them when the cloud save data changed
public class ScreenSystem : MonoBehaviour
{
	public static ScreenSystem Instance = null;

	void OnEnable()
	{
		Instance = this;
	}
}
