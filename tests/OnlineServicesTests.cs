using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using PlayFab.Public;
using GooglePlayGames;
using Xunit;

// The online services as the engine joins them: one test at a time, since they keep static state
public class OnlineServicesTests : IDisposable
{
	GameObject m_ScreenSystemObject = new GameObject("ScreenSystem");
	GameObject m_OnlineServicesObject = null;
	List<(bool success, string message)> m_Heard = new List<(bool, string)>();
	UnityAction<bool, string> m_Listener;

	public OnlineServicesTests()
	{
		PlayerPrefs.DeleteAll();
		PlayFabTitle.Current = new PlayFabTitle();
		InternetReachabilityVerifier.Instance = new InternetReachabilityVerifier();
		Application.installerName = string.Empty;
		Application.platform = RuntimePlatform.Android;
		SystemInfo.deviceUniqueIdentifier = "device-A";
		SystemInfo.deviceName = "Phone A";
		PlayGamesPlatform.DeviceAccount = "Alice";

		m_ScreenSystemObject.AddComponent<ScreenSystem>();
		m_Listener = (success, message) => m_Heard.Add((success, message));
		OnlineServices.m_LoginCallback.AddListener(m_Listener);
	}

	public void Dispose()
	{
		OnlineServices.m_LoginCallback.RemoveListener(m_Listener);
		GameObject.DestroyImmediate(m_ScreenSystemObject);
		if (m_OnlineServicesObject != null)
			GameObject.DestroyImmediate(m_OnlineServicesObject);
	}

	// a new OnlineServices in place of the last one, enabled but not started
	OnlineServices Create()
	{
		if (m_OnlineServicesObject != null)
			GameObject.DestroyImmediate(m_OnlineServicesObject);
		m_OnlineServicesObject = new GameObject("OnlineServices");
		return m_OnlineServicesObject.AddComponent<OnlineServices>();
	}

	void Send(string message, object parameter = null)
	{
		m_OnlineServicesObject.BroadcastMessage(message, parameter, SendMessageOptions.RequireReceiver);
	}

	OnlineServices StartNew()
	{
		OnlineServices services = Create();
		Send("Start");
		return services;
	}

	static int Calls(PlayFabPlayer player, string functionName)
	{
		return player.CloudScriptCalls.Count(call => call.FunctionName == functionName);
	}

	[Fact]
	public void FirstStartLogsInANewPlayerAndLaterStartsTheSameOne()
	{
		StartNew();

		Assert.True(OnlineServices.HasAccount());
		Assert.True(OnlineServices.IsLoggedIn());
		PlayFabPlayer player = Assert.Single(PlayFabTitle.Current.Players);
		Assert.Equal(player.PlayFabId, OnlineServices.PLAYFABID);
		Assert.Equal(player.PlayFabId, PlayerPrefs.GetString("PLAYFABID", string.Empty));
		Assert.Equal("Phone A", player.DisplayName);
		Assert.Equal("unknown", player.CloudScriptCalls.Single(call => call.FunctionName == "SetInstaller").FunctionParameter.GetProperty("name").GetString());
		Assert.Equal("1.0", player.CloudScriptCalls.Single(call => call.FunctionName == "SetAppVersion").FunctionParameter.GetProperty("version").GetString());
		Assert.Equal((true, "PlayFab login successful"), m_Heard.Last());

		StartNew();

		Assert.Single(PlayFabTitle.Current.Players);
		Assert.Equal(player.PlayFabId, OnlineServices.PLAYFABID);
		Assert.Equal(1, Calls(player, "SetInstaller"));
		Assert.Equal(2, Calls(player, "SetAppVersion"));
	}
}
