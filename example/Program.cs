using System;
using UnityEngine;

// The start: plays the engine's part for the online services as the scene sets them up,
// then runs over 30 s of game time so the periodic gem refresh runs
public static class Program
{
	public static int Main()
	{
		new GameObject("ScreenSystem").AddComponent<ScreenSystem>();

		GameObject onlineServicesObject = new GameObject("OnlineServices");
		onlineServicesObject.AddComponent<OnlineServices>().m_DebugOutput = true;

		OnlineServices.m_LoginCallback.AddListener((success, message) => Console.WriteLine("Login callback: " + success + " - " + message));
		onlineServicesObject.BroadcastMessage("Start", SendMessageOptions.RequireReceiver);

		Time.deltaTime = 1.0f / 30.0f;
		for (int frame = 0; frame < 31 * 30; frame++)
		{
			onlineServicesObject.BroadcastMessage("Update", SendMessageOptions.RequireReceiver);
		}

		Console.WriteLine("Local user: " + OnlineServices.m_LocalUserName);
		Console.WriteLine("PLAYFABID: " + OnlineServices.PLAYFABID);
		Console.WriteLine("Gems: " + OnlineServices.GetVirtualCurrencyAmount());
		return 0;
	}
}
