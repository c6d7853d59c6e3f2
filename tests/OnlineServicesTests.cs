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
	/// <summary>
	/// Gives the services a ScreenSystem.Instance: the component is added in the constructor, and
	/// its OnEnable sets that instance.
	/// </summary>
	GameObject m_ScreenSystemObject = new GameObject("ScreenSystem");
	GameObject m_OnlineServicesObject = null;
	/// <summary>
	/// Every (success, message) pair passed to the login callback, in order, so Last() is the
	/// newest.
	/// </summary>
	List<(bool success, string message)> m_Heard = new List<(bool, string)>();
	/// <summary>
	/// Kept so Dispose removes the very same delegate from the static event; a second lambda, with
	/// its own closure, would not match and the old listener would stay.
	/// </summary>
	UnityAction<bool, string> m_Listener;

	public OnlineServicesTests()
	{
		// These statics outlive each test, so prefs, title, reachability, platform, device and ban
		// flag are reset before any component exists.
		PlayerPrefs.DeleteAll();
		PlayFabTitle.Current = new PlayFabTitle();
		InternetReachabilityVerifier.Instance = new InternetReachabilityVerifier();
		Application.installerName = string.Empty;
		Application.platform = RuntimePlatform.Android;
		// A fixed device id and name let the asserts match them: a new player's display name
		// becomes "Phone A".
		SystemInfo.deviceUniqueIdentifier = "device-A";
		SystemInfo.deviceName = "Phone A";
		PlayGamesPlatform.DeviceAccount = "Alice";
		OnlineServices.m_AccountIsBanned = false;

		m_ScreenSystemObject.AddComponent<ScreenSystem>();
		m_Listener = (success, message) => m_Heard.Add((success, message));
		OnlineServices.m_LoginCallback.AddListener(m_Listener);
	}

	public void Dispose()
	{
		OnlineServices.m_LoginCallback.RemoveListener(m_Listener);
		GameObject.DestroyImmediate(m_ScreenSystemObject);
		// A destroyed object compares equal to null, so an object already destroyed is skipped.
		if (m_OnlineServicesObject != null)
			GameObject.DestroyImmediate(m_OnlineServicesObject);
	}

	// a new OnlineServices in place of the last one, enabled but not started
	OnlineServices Create()
	{
		if (m_OnlineServicesObject != null)
			GameObject.DestroyImmediate(m_OnlineServicesObject);
		m_OnlineServicesObject = new GameObject("OnlineServices");
		// AddComponent runs OnEnable at once; Start is left to Send("Start").
		return m_OnlineServicesObject.AddComponent<OnlineServices>();
	}

	void Send(string message, object parameter = null)
	{
		// RequireReceiver logs an error when no component has the method, so a misspelt message
		// does not pass silently.
		m_OnlineServicesObject.BroadcastMessage(message, parameter, SendMessageOptions.RequireReceiver);
	}

	OnlineServices StartNew()
	{
		OnlineServices services = Create();
		Send("Start");
		return services;
	}

	int Heard(string message)
	{
		return m_Heard.Count(heard => heard.message == message);
	}

	// the server's gems change, and over 30 s of frames pass
	void RefreshFromServer(PlayFabPlayer player, int gems)
	{
		player.VirtualCurrency["GE"] = gems;
		Time.deltaTime = 1.0f;
		// 31 frames of 1 s each give 31 s of game time, so the 30 s refresh runs once.
		for (int frame = 0; frame < 31; frame++)
			Send("Update");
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
		// An empty installer name is sent as "unknown".
		Assert.Equal("unknown", player.CloudScriptCalls.Single(call => call.FunctionName == "SetInstaller").FunctionParameter.GetProperty("name").GetString());
		Assert.Equal("1.0", player.CloudScriptCalls.Single(call => call.FunctionName == "SetAppVersion").FunctionParameter.GetProperty("version").GetString());
		Assert.Equal((true, "PlayFab login successful"), m_Heard.Last());

		StartNew();

		Assert.Single(PlayFabTitle.Current.Players);
		Assert.Equal(player.PlayFabId, OnlineServices.PLAYFABID);
		// The second start sends SetInstaller no more but SetAppVersion again, giving 1 and 2.
		Assert.Equal(1, Calls(player, "SetInstaller"));
		Assert.Equal(2, Calls(player, "SetAppVersion"));
	}

	[Fact]
	public void OfflineStartLogsInOnceTheInternetIsBackAndRetryLogsInAgain()
	{
		InternetReachabilityVerifier verifier = InternetReachabilityVerifier.Instance;
		// Offline before Start, so no login is tried and no player is made.
		verifier.status = InternetReachabilityVerifier.Status.Offline;
		StartNew();

		Assert.Empty(PlayFabTitle.Current.Players);
		OnlineServices.RetryLogin();
		Assert.Equal((false, "No Internet connection. Please try again later."), m_Heard.Last());

		// Going online fires the status delegate and logs in; the later Offline and NetVerified
		// fire it again, yet one player and one success message remain.
		verifier.status = InternetReachabilityVerifier.Status.NetVerified;
		verifier.status = InternetReachabilityVerifier.Status.Offline;
		verifier.status = InternetReachabilityVerifier.Status.NetVerified;

		Assert.Single(PlayFabTitle.Current.Players);
		Assert.Equal(1, Heard("PlayFab login successful"));

		// RetryLogin logs in again though already logged in, so a second success message is heard.
		OnlineServices.RetryLogin();

		Assert.Equal(2, Heard("PlayFab login successful"));
		Assert.True(OnlineServices.IsLoggedIn());
	}

	[Fact]
	public void BannedAccountsBlockedInstallersAndEarlyLinksAreRefused()
	{
		Create();
		// Before Start there is no login, so a link is answered with failure.
		OnlineServices.LinkWithGameServicePlatform();
		Assert.False(m_Heard.Last().success);

		Send("Start");
		// The server now bans the only player; the retried login is refused with AccountBanned.
		PlayFabTitle.Current.Players.Single().Banned = true;
		OnlineServices.RetryLogin();

		Assert.True(OnlineServices.m_AccountIsBanned);
		// While banned the gem amount reads 0 and adding gems is refused at once.
		Assert.Equal(0u, OnlineServices.GetVirtualCurrencyAmount());
		Assert.Equal((false, "Sorry, your account is temporarily banned."), m_Heard.Last());
		(bool, string) answer = default;
		OnlineServices.AddVirtualCurrency(5, OnlineServices.VC_Source.Quest, (success, message) => answer = (success, message));
		Assert.Equal((false, "Account is temporarily banned"), answer);

		// Neither installer may log in: "com.example.sideload" contains the listed
		// "example.sideload", while "com.taptap.market" is refused though the list does not name
		// it.
		foreach (string installer in new[] { "com.example.sideload", "com.taptap.market" })
		{
			// Fresh prefs and title so no account from the last round carries over.
			PlayerPrefs.DeleteAll();
			PlayFabTitle.Current = new PlayFabTitle();
			Application.installerName = installer;
			Create().BlockedInstallers = "org.example.other|example.sideload";
			Send("Start");

			Assert.False(OnlineServices.HasAccount());
			Assert.Empty(PlayFabTitle.Current.Players);
		}
	}

	[Fact]
	public void LinkOnAndroidLinksTheGoogleAccountToThisPlayer()
	{
		StartNew();
		OnlineServices.LinkWithGameServicePlatform();

		PlayFabPlayer player = PlayFabTitle.Current.Players.Single();
		Assert.Equal((true, "Link successful"), m_Heard.Last());
		Assert.True(OnlineServices.IsLinkedWithGoogleOrGameCenter());
		Assert.Equal("Alice", player.GoogleAccount);
		Assert.Equal("Alice", player.DisplayName);

		// Forgetting the login also clears the linked state.
		OnlineServices.ForgetLogin();
		Assert.False(OnlineServices.IsLinkedWithGoogleOrGameCenter());

		// With no device account, Authenticate reports failure and the link fails with its
		// message.
		PlayGamesPlatform.DeviceAccount = null;
		OnlineServices.LinkWithGameServicePlatform();
		Assert.StartsWith("Couldn't sign in. Message: ", m_Heard.Last().message);
	}

	[Fact]
	public void LinkMergesIntoThePlayerThatHasTheGoogleAccount()
	{
		StartNew();
		OnlineServices.LinkWithGameServicePlatform();
		PlayFabPlayer first = PlayFabTitle.Current.Players.Single();

		// another device, with gems of its own
		PlayerPrefs.DeleteAll();
		// Cleared prefs and a new device id make this start find no player, so a second one is
		// created.
		SystemInfo.deviceUniqueIdentifier = "device-B";
		StartNew();
		PlayFabPlayer second = PlayFabTitle.Current.Players.Last();
		// The second player gets 50 gems before it merges.
		OnlineServices.AddVirtualCurrency(50, OnlineServices.VC_Source.Purchase, null);
		OnlineServices.LinkWithGameServicePlatform();

		Assert.Equal((true, "Link successful"), m_Heard.Last());
		Assert.Equal(first.PlayFabId, OnlineServices.PLAYFABID);
		// The force link moved device-B from the second player to the first.
		Assert.Equal(new[] { "device-A", "device-B" }, first.AndroidDeviceIds);
		Assert.Empty(second.AndroidDeviceIds);
		// The first player had 0 gems and ends with 40 of the second's 50, added by one AddGems
		// call whose source is AccountMerge.
		Assert.Equal(40, first.VirtualCurrency["GE"]);
		Assert.Equal("AccountMerge", first.CloudScriptCalls.Single(call => call.FunctionName == "AddGems").FunctionParameter.GetProperty("source").GetString());
	}

	[Fact]
	public void DesktopFakesTheLinkAndIPhoneLinksByItself()
	{
		// On the Windows editor the link is faked: success with an empty message and no Google
		// account on the player.
		Application.platform = RuntimePlatform.WindowsEditor;
		StartNew();
		OnlineServices.LinkWithGameServicePlatform();

		Assert.Equal((true, string.Empty), m_Heard.Last());
		Assert.True(OnlineServices.IsLinkedWithGoogleOrGameCenter());
		Assert.Null(PlayFabTitle.Current.Players.Single().GoogleAccount);

		OnlineServices.ForgetLogin();
		// On iPhone the retried login links by itself, giving "Link successful" and the account
		// Alice.
		Application.platform = RuntimePlatform.IPhonePlayer;
		OnlineServices.RetryLogin();

		Assert.Equal((true, "Link successful"), m_Heard.Last());
		Assert.Equal("Alice", PlayFabTitle.Current.Players.Single().GoogleAccount);
	}

	[Fact]
	public void GemsChangeHereAndOnTheServerAndAreRefreshedAndQuickSaved()
	{
		(bool, string) answer = default;
		Create();
		uint before = OnlineServices.GetVirtualCurrencyAmount();
		// Before Start both calls fail without a server, and the amount is left as it was.
		OnlineServices.AddVirtualCurrency(5, OnlineServices.VC_Source.Quest, (success, message) => answer = (success, message));
		OnlineServices.RemoveVirtualCurrency(5);
		Assert.Equal((false, "Not connected to server."), answer);
		Assert.Equal(before, OnlineServices.GetVirtualCurrencyAmount());

		Send("Start");
		PlayFabPlayer player = PlayFabTitle.Current.Players.Single();
		OnlineServices.AddVirtualCurrency(25, OnlineServices.VC_Source.Quest, (success, message) => answer = (success, message));
		Assert.Equal((true, string.Empty), answer);
		// The 25 gems show both locally and on the server.
		Assert.Equal(25u, OnlineServices.GetVirtualCurrencyAmount());
		Assert.Equal(25, player.VirtualCurrency["GE"]);

		// the server's balance is the one kept
		player.VirtualCurrency["GE"] = 100;
		// Removing 10 from the server's 100 gives 90, not 15, as the local amount.
		OnlineServices.RemoveVirtualCurrency(10);
		Assert.Equal(90u, OnlineServices.GetVirtualCurrencyAmount());
		// The server refuses 1000 against 90 with InsufficientFunds and keeps 90, while the local
		// amount reads 0 until the next refresh.
		OnlineServices.RemoveVirtualCurrency(1000);
		Assert.Equal(0u, OnlineServices.GetVirtualCurrencyAmount());
		Assert.Equal(90, player.VirtualCurrency["GE"]);

		RefreshFromServer(player, 90);
		Assert.Equal(90u, OnlineServices.GetVirtualCurrencyAmount());
		// Losing focus quick-saves the refreshed 90 to the OS_VC pref.
		Send("OnApplicationFocus", false);
		Assert.Equal(90, PlayerPrefs.GetInt("OS_VC", 0));

		// 120 is refreshed and saved on pause; 150 is refreshed but not saved, so a new, unstarted
		// component reads 120 from prefs.
		RefreshFromServer(player, 120);
		Send("OnApplicationPause", true);
		RefreshFromServer(player, 150);
		Create();
		Assert.Equal(120u, OnlineServices.GetVirtualCurrencyAmount());
	}

	[Fact]
	public void CloudSaveStoresTheGameInSixPartsAndLoadsItBack()
	{
		string loaded = null;
		string failure = null;
		OnlineServices.CallbackWithString onLoaded = data => loaded = data;
		OnlineServices.CallbackWithString onFailure = message => failure = message;
		StartNew();
		PlayFabPlayer player = PlayFabTitle.Current.Players.Single();

		// Before any save the load fails and no cloud save is known.
		OnlineServices.LoadFromCloud(onLoaded, onFailure);
		Assert.NotNull(failure);
		Assert.False(OnlineServices.HasCloudSave());

		// Saving 26 characters calls back with an empty string and writes seven keys: the six
		// parts plus the metadata value that a later start returns from GetCloudSaveMetaData.
		Assert.True(OnlineServices.SaveToCloud("abcdefghijklmnopqrstuvwxyz", onLoaded, onFailure));
		Assert.Equal(string.Empty, loaded);
		Assert.Equal(7, player.Data.Count);

		// a later start finds it
		StartNew();
		Assert.True(OnlineServices.HasCloudSave());
		Assert.Contains(OnlineServices.GetCloudSaveMetaData(), player.Data.Values);
		OnlineServices.LoadFromCloud(onLoaded, onFailure);
		Assert.Equal("abcdefghijklmnopqrstuvwxyz", loaded);

		// The shorter save replaces the longer one whole: loading gives just "abc", with nothing
		// left from the old parts.
		OnlineServices.SaveToCloud("abc", onLoaded, onFailure);
		OnlineServices.LoadFromCloud(onLoaded, onFailure);
		Assert.Equal("abc", loaded);
	}

	[Fact]
	public void StatisticsAreSentAndTheLeaderboardListsThePlayersAround()
	{
		// Seven other players with XP 10 to 70 rank above this one.
		for (int xp = 10; xp <= 70; xp += 10)
			PlayFabTitle.Current.Players.Add(new PlayFabPlayer { DisplayName = "XP " + xp, Statistics = { { "XP", xp } } });
		int leaderboardUpdates = 0;
		UnityAction onLeaderboardUpdated = () => leaderboardUpdates++;
		OnlineServices.OnLeaderBoardsUpdated.AddListener(onLeaderboardUpdated);

		StartNew();
		SaveGame.PlayerDataLowFrequency data = SaveGame.saveGame.playerData_LowFrequency;
		data.m_AdOffersShown = 3;
		data.m_AdOffersTaken = 2;
		data.m_CurrentEstateLevel = 4;
		PlayerPrefs.SetInt("ManifestGems", 7);
		OnlineServices.OnPlayerStatsUpdated();
		OnlineServices.OnLeaderBoardsUpdated.RemoveListener(onLeaderboardUpdated);

		PlayFabPlayer player = PlayFabTitle.Current.Players.Last();
		// 2 taken of 3 shown is 66.7 %, sent as 67.
		Assert.Equal(67, player.Statistics["AdOfferTakeRatio"]);
		Assert.Equal(7, player.Statistics["ManifestGems"]);
		Assert.Equal(4, player.Statistics["EstateLevel"]);
		// The event fired twice between the start and the statistics update.
		Assert.Equal(2, leaderboardUpdates);
		List<OnlineServices.SLeaderboardUserInformation> leaderboard = OnlineServices.GetLeaderBoardAroundPlayer();
		// Ranked by XP the player is last, at index 7 of 8; six entries give first = max(0, min(7
		// - 3, 8 - 6)) = 2, so the server returns positions 2 to 7, from XP 50 down to the player,
		// and the list shows them as 3 to 8.
		Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, leaderboard.Select(entry => entry.position));
		Assert.Equal(50, leaderboard.First().score);
		Assert.Equal(player.PlayFabId, leaderboard.Last().playFabID);
	}
}
