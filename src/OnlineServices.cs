/*
 * Manages the game's PlayFab account. It logs in with the device ID and can link a Google Play
 * Games or Game Center identity. It also caches the balance of one virtual currency, uploads
 * player statistics, reads a leaderboard around the player, and stores a save game in PlayFab user
 * data split into six chunks. One scene instance registers itself as a static singleton in
 * OnEnable, and the static methods reach its state through it. Login flags, the PlayFab ID and the
 * currency balance persist in PlayerPrefs. Each successful login or link calls UpdatePlayerData to
 * refresh statistics, leaderboard, inventory and cloud-save metadata, while Update polls the
 * inventory about every 30 seconds when logged in.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;
using System;
using System.Text;
using System.Collections.Generic;

using PlayFab;
using PlayFab.Public;
using PlayFab.ClientModels;

using GooglePlayGames;
using GooglePlayGames.BasicApi;

public class OnlineServices : MonoBehaviour
{
	/// <summary>
	/// Gates Log and LogError output and is copied into the Play Games debug-log flag in Start.
	/// </summary>
	public bool m_DebugOutput = false;
	[Tooltip("(default is true) Starts the login automatically when the game starts.")]
	public bool m_LoginAutomatically = true;
	/// <summary>
	/// Server auth code from the last successful platform authentication, kept so the
	/// AccountNotFound path can reuse it when linking the Google account to the current PlayFab
	/// account.
	/// </summary>
	private string m_AuthToken = string.Empty;

	private float m_VirtualCurrencyUpdateInterval = 30.0f;
	/// <summary>
	/// Counts down in Update; starts negative but OnEnable resets it to the full interval through
	/// QuickLoadVirtualCurrency, so the first inventory poll waits one interval.
	/// </summary>
	private float m_VirtualCurrencyUpdateTimer = -1.0f;

	/// <summary>
	/// Set by each LoadFromCloud or SaveToCloud call and fired by TriggerCloudSaveCallback, so only
	/// the most recent caller's callbacks receive results.
	/// </summary>
	private CallbackWithString m_CloudSaveSuccessCallback = null;
	private CallbackWithString m_CloudSaveFailureCallback = null;

	/// <summary>
	/// Refilled by UpdateLeaderboards on every successful leaderboard fetch and handed out by
	/// reference through GetLeaderBoardAroundPlayer.
	/// </summary>
	public List<SLeaderboardUserInformation> m_LeaderboardAroundPlayer = new List<SLeaderboardUserInformation>();

	/// <summary>
	/// Chunk keys are this prefix followed by one digit, 0 to 5, as built in SaveToCloud and
	/// LoadFromCloud.
	/// </summary>
	private const string CloudSaveKey_Data = "CraftingKingdom_CloudSave";
	private const string CloudSaveKey_MetaData = "CraftingKingdom_CloudSave_MetaData";
	/// <summary>
	/// Number of chunks a save string is cut into, and the number of data keys requested when
	/// loading.
	/// </summary>
	private const int SplitSaveString = 6;
	private string m_LatestCloudSaveMetaData = string.Empty;
	private bool m_HasCloudSave = false;

	/// <summary>
	/// Pipe-separated substrings; any one found in the installer name makes AreWeInChina return
	/// true.
	/// </summary>
	public string BlockedInstallers = string.Empty;

	public delegate void CallbackWithString(string message);

	public delegate void OnlineServicesResultCallbackType(bool success, string errorMessage);

	/// <summary>
	/// Sent to the AddGems cloud script as the enum name string, so renaming a member changes what
	/// the server receives.
	/// </summary>
	public enum VC_Source
	{
		NotSet = 0,
		TreasureChest = 1,
		Princess = 2,
		Quest = 3,
		WatchedAd = 4,
		Purchase = 5,
		AccountMerge = 6,
	}

	/// <summary>
	/// Singleton set in OnEnable; static members that dereference it without a null check require
	/// the component to be enabled first.
	/// </summary>
	private static OnlineServices instance = null;

	/// <summary>
	/// Shared by all login and link results; NotifyListeners invokes it with a success flag and a
	/// message.
	/// </summary>
	public static OnlineServicesResultCallback m_LoginCallback = new OnlineServicesResultCallback();

	public static string m_LocalUserName = "<not logged in>";
	/// <summary>
	/// Set only by a banned login failure and cleared at the start of each device-ID login and on
	/// its success; while set, currency changes zero the balance and linking is refused.
	/// </summary>
	public static bool m_AccountIsBanned = false;

	/// <summary>
	/// Acts as the fallback when PlayerPrefs holds no stored balance under "OS_VC" at
	/// QuickLoadVirtualCurrency.
	/// </summary>
	private static UInt32 m_VirtualCurrency = 99999999;
	/// <summary>
	/// PlayFab virtual currency code used both to subtract and to read the balance from the
	/// inventory.
	/// </summary>
	private static string VIRTUAL_CURRENCY_CODE = "GE";

	public static string m_PlayFabID = string.Empty;

	/// <summary>
	/// Setting this writes the ID through to PlayerPrefs and saves immediately, so it survives
	/// restarts; OnEnable reads it back into the backing field.
	/// </summary>
	public static string PLAYFABID
	{
		get
		{
			return m_PlayFabID;
		}
		set
		{
			m_PlayFabID = value;
			PlayerPrefs.SetString("PLAYFABID", value);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Passed as MaxResultsCount for the leaderboard request around the player.
	/// </summary>
	private static int MaxLeaderboardResults = 6;

	/// <summary>
	/// One leaderboard row; the constructor leaves level at its default of 0, and
	/// UpdateLeaderboards does not set it.
	/// </summary>
	public class SLeaderboardUserInformation
	{
		public string displayName;
		public string playFabID;
		public int score;
		public int position;
		public int level;

		public SLeaderboardUserInformation(string playerName, string playerID, int pointScore, int pos)
		{
			displayName = playerName;
			playFabID = playerID;
			score = pointScore;
			position = pos;
		}
	}

	/// <summary>
	/// Raised after m_LeaderboardAroundPlayer has been rebuilt, so listeners can read the fresh
	/// list.
	/// </summary>
	public static UnityEvent OnLeaderBoardsUpdated = new UnityEvent();

	/// <summary>
	/// Keeps a single instance: a second enabled component destroys its whole GameObject at once.
	/// The first one restores the PlayFab ID and cached balance before Start runs.
	/// </summary>
	void OnEnable()
	{
		if (instance != null && instance != this)
		{
			DestroyImmediate(this.gameObject);
			return;
		}

		instance = this;

		m_PlayFabID = PlayerPrefs.GetString("PLAYFABID", string.Empty);
		QuickLoadVirtualCurrency();
	}

	void Start()
	{
		// Setup Play Games platform with some default configuration
		PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder()
											   .RequestServerAuthCode(false)
											   .AddOauthScope("profile")
											   .Build();

		// Play Games must be initialized and activated before Social.localUser.Authenticate in
		// LinkWithGameServicePlatform can reach that platform.
		PlayGamesPlatform.InitializeInstance(config);
		PlayGamesPlatform.DebugLogEnabled = m_DebugOutput;
		PlayGamesPlatform.Activate();

		// Auto login if account has been connected or auto login selected
		if (HasAccount() || m_LoginAutomatically)
		{   // ...and we have the internet right now...
			// When offline, login is deferred to a reachability listener rather than attempted and
			// failed.
			if (AreWeOnline())
			{
				Log("Logging in automatically");
				Login_Internal();
			}
			else
			{   // ...was thinking about logging in, but have no internet; we'll try later
				Log("Want to log in - but we have no Internet. Will try logging in later");
				InternetReachabilityVerifier.Instance.statusChangedDelegate += InternetStatusChanged_Login;
			}
		}
	}

	/// <summary>
	/// Waits for a verified connection, unsubscribes itself before logging in, and so runs the
	/// login once even if the status changes again.
	/// </summary>
	void InternetStatusChanged_Login(InternetReachabilityVerifier.Status newStatus)
	{
		if (newStatus == InternetReachabilityVerifier.Status.NetVerified)
		{
			Log("Internet detected - will try to log in now.");
			InternetReachabilityVerifier.Instance.statusChangedDelegate -= InternetStatusChanged_Login;
			Login_Internal();
		}
	}

	/// <summary>
	/// True only when the network is verified, the singleton exists, the persisted HasAccount flag
	/// is set and the PlayFab client reports a session; most server calls in this class check it
	/// first.
	/// </summary>
	public static bool IsLoggedIn()
	{
		if (!AreWeOnline() || instance == null)
			return false;

		return HasAccount() && PlayFabClientAPI.IsClientLoggedIn();
	}

	/// <summary>
	/// Checks run in order: banned, no instance, no account flag, not logged in. Each failure
	/// notifies listeners and stops. On Windows editor or player a mock login replaces platform
	/// authentication; elsewhere authentication continues in ProcessAuthentication.
	/// </summary>
	public static void LinkWithGameServicePlatform()
	{
		Log("Link with Google/GameCenter initiated.");

		if (m_AccountIsBanned)
		{
			NotifyListeners(false,"Account is temporarily banned");
			return;
		}

		if (instance == null)
		{
			NotifyListeners(false, "Online Service not initialized or not in scene");
			return;
		}

		if (!HasAccount())
		{
			NotifyListeners(false, "Online Service not finished initializing yet. Try again later.");
			return;
		}

		if (!IsLoggedIn()) // this safeguards against connection errors and double-linking attempts
		{
			NotifyListeners(false, "Online Service not connected/logged into to PlayFab. Try again later.");
			return;
		}

		if (AreWeOnDesktop())
		{ 
			// Editor is a special case as it does not really have game service support...
			EditorFakeOnlineServicesLogin.EditorLogin(instance.MockEditorLoginResult);
			return;
		}
		else
		{	// Regular Android and iOS login
			Log("Attempting to log user into Google/GameCenter");

			// Successful login to PlayGames Service will lead to Authentication callback
			// where we attempt to link the user profile.
			Social.localUser.Authenticate(instance.ProcessAuthentication);
		}
	}

	/// <summary>
	/// On a non-empty server auth code this tries a PlayFab login with that Google account without
	/// creating one. Either the login succeeds, or an AccountNotFound failure leads to linking the
	/// token to the current account. An empty code or failed authentication notifies listeners with
	/// the platform message.
	/// </summary>
	private void ProcessAuthentication(bool success, string msg)
	{
		Log("Google/GameCenter Success? " + success + "   Message: " + msg + "    UserName: " + Social.localUser.userName + "  Active Platform: " + Social.Active + " user id " + Social.localUser.id);

		if (success == true)
		{
			Log("Attempting to get a Google Server Token ");

			// Authenticated, so let's connect this Google/GameCenter user with our PlayFab User.
			m_AuthToken = PlayGamesPlatform.Instance.GetServerAuthCode();

			// On iOS if the user had game services sign-in you may get an empty auth code at this point so if you need it
			// you need to re-fetch it. Try using silent sign in in signInSucceededHandler method 
			if (m_AuthToken.Length > 0)
			{
				// Now that the auth token has been captured we can attempt login with playfab using the token
				// Note: not every Google user has an email address so this might not always be the field you want to look up...

				Log("Server Token loaded, now logging into PlayFab.");

				PlayFabClientAPI.LoginWithGoogleAccount(new LoginWithGoogleAccountRequest
				{
					TitleId = PlayFabSettings.TitleId,
					ServerAuthCode = m_AuthToken,
					CreateAccount = false

				}, PlayFabGameServicesLoginSuccess, PlayFabGameServicesLoginFailure);
			}
			else
			{
				NotifyListeners(false, "Couldn't get token for Google Play login. Message: " + msg);
				return;
			}
		}
		else
		{
			NotifyListeners(false, "Couldn't sign in. Message: " + msg);
			return;
		}
	}

	// ---------------------------------------------------
	// Link all Google login into PlayFab Account
	//
	// 1. If GS is connected to a logged-in playfab account
	//    (current Device ID), re-point it to the GS account.
	//
	// 2. If GS is not connected, log in to GS account;
	//    fail if does not exist.
	// 
	// 3. Let user know everything (pass or fail).
	//
	void PlayFabGameServicesLoginSuccess(LoginResult result)
	{
		// Same ID means the platform account already belongs to the current PlayFab account, so no
		// device relink or gem transfer is done.
		if (result.PlayFabId == PLAYFABID)
		{
			OnSuccessfulGameServicesLink(false);
			return;
		}

		// Switching to the platform account's ID and then force-linking this device's ID to it
		// makes later device-ID logins land on that account.
		PLAYFABID = result.PlayFabId;

		LinkAndroidDeviceIDRequest newTamDeviceIDRequest = new LinkAndroidDeviceIDRequest
		{
			AndroidDeviceId = SystemInfo.deviceUniqueIdentifier,
			ForceLink = true
		};

		PlayFabClientAPI.LinkAndroidDeviceID(newTamDeviceIDRequest, PlayFabLinkDeviceIDSuccessful, PlayFabLinkDeviceIDFailure);
	}

	void PlayFabGameServicesLoginFailure(PlayFabError error)
	{
		Log("Login to PlayFab with Game Services account threw an error: " + error.ErrorMessage);

		// AccountNotFound means no PlayFab account uses this Google identity yet, so the identity
		// is force-linked to the account already logged in with the device ID.
		if (error.Error == PlayFabErrorCode.AccountNotFound)
		{
			Log("Account doesn't exist, so let's link game services to the current account");

			PlayFabClientAPI.LinkGoogleAccount(new LinkGoogleAccountRequest
			{
				ForceLink = true,
				ServerAuthCode = m_AuthToken
			}, PlayFabLinkGameServicesAccountSuccessful, PlayFabLinkGameServicesAccountFailure);
			return;
		}

		SetIsLinkedWithGoogleOrGameCenter(false);
		NotifyListeners(false, "Link unsuccessful - " + error.ErrorMessage);
	}

	/// <summary>
	/// Stores the platform user name as display name and marks the link in PlayerPrefs. With a
	/// transfer allowed, the cached balance above 10 is added to the now-current account. For
	/// example, a cached 25 sends 15 through AddVirtualCurrency, and 10 or less sends nothing.
	/// Without a transfer the full data refresh runs instead.
	/// </summary>
	void OnSuccessfulGameServicesLink(bool allowGemTransfer)
	{
		UpdatePlayerName(Social.localUser.userName);
		SetIsLinkedWithGoogleOrGameCenter(true);

		UInt32 gemsToTransfer = 0;

		// m_VirtualCurrency here is the locally cached balance, since this path does not refresh
		// the inventory first.
		if (allowGemTransfer && m_VirtualCurrency > 10) // we have to keep 10 gems so the merge works
		{
			gemsToTransfer = m_VirtualCurrency - 10;
		}

		if (gemsToTransfer > 0)
		{
			Log("Transferring " + gemsToTransfer + " gems from the previous to the current account");
			AddVirtualCurrency(gemsToTransfer, VC_Source.AccountMerge, null);
		}
		else
		{
			UpdatePlayerData();
		}

		NotifyListeners(true, "Link successful");
	}

	void PlayFabLinkGameServicesAccountSuccessful(PlayFab.SharedModels.PlayFabResultCommon result)
	{
		Log("Google/Game Center linked to Playfab account successful");
		OnSuccessfulGameServicesLink(false);
	}

	void PlayFabLinkGameServicesAccountFailure(PlayFabError error)
	{
		LogError("Could not link Google/Game Center to current Playfab account: " + error.ErrorMessage);
		SetIsLinkedWithGoogleOrGameCenter(false);
		NotifyListeners(false, "Link unsuccessful - " + error.ErrorMessage);
	}

	void PlayFabLinkDeviceIDSuccessful(PlayFab.SharedModels.PlayFabResultCommon result)
	{
		Log("Device ID successfully linked to existing Playfab Google/GameCenter account");
		// Only this path, where the device moved onto an existing platform account, passes true
		// and allows a gem transfer.
		OnSuccessfulGameServicesLink(true);
	}

	void PlayFabLinkDeviceIDFailure(PlayFabError error)
	{
		LogError("Could not link this device's ID to Google/GameCenter PlayFab account: " + error.ErrorMessage);
		SetIsLinkedWithGoogleOrGameCenter(false);
		NotifyListeners(false, "Link unsuccessful: " + error.ErrorMessage);
	}

	// ---------------------------------------------------
	// Login into PlayFab using the Device Id

	void LoginWithDeviceID()
	{
		Log("Logging in with device id");

		m_AccountIsBanned = false;

		LoginWithAndroidDeviceIDRequest request = new LoginWithAndroidDeviceIDRequest
		{
			TitleId = PlayFabSettings.TitleId,
			AndroidDeviceId = SystemInfo.deviceUniqueIdentifier,
			CreateAccount = true
		};

		PlayFabClientAPI.LoginWithAndroidDeviceID(request, PlayFabDeviceIDLoginSuccess, PlayFabLoginFailure);
	}

	/// <summary>
	/// A blocked installer clears the account flag and returns without notifying listeners. No
	/// network notifies failure. Otherwise device-ID login starts.
	/// </summary>
	void Login_Internal()
	{
		if (AreWeInChina())
		{
			SetHasAccount(false); // let the Login Screen Manager pick this up and NOT show the Retry Login button
			return;
		}

		if (!AreWeOnline())
		{
			NotifyListeners(false, "No Internet connection. Please try again later.");
			return;
		}

		LoginWithDeviceID();
	}

	/// <summary>
	/// Public entry for a manual retry; it goes through the same installer and connectivity checks
	/// as the automatic login.
	/// </summary>
	public static void RetryLogin()
	{
		if (instance == null)
		{
			NotifyListeners(false, "Online Service not initialized or not in scene");
			return;
		}

		instance.Login_Internal();
	}

	private void MockEditorLoginResult(bool success)
	{
		SetIsLinkedWithGoogleOrGameCenter(success);

		if (!success)
		{
			NotifyListeners(false, "Connection to Server failed.");
			return;
		}

		NotifyListeners(true, string.Empty);
	}

	/// <summary>
	/// An empty installer name is sent as "unknown"; errors are logged, success is ignored.
	/// </summary>
	void SetInstallerName()
	{
		string installerName = Application.installerName;

		if (installerName.Length == 0)
		{
			installerName = "unknown";
		}

		ExecuteCloudScriptRequest request = new ExecuteCloudScriptRequest
		{
			FunctionName = "SetInstaller",
			GeneratePlayStreamEvent = true,
			FunctionParameter = new { name = installerName }
		};

		PlayFabClientAPI.ExecuteCloudScript(request,
			cs_result => {},
			cs_error => { LogError("Call to server cloud script failed."); });
	}

	void SetAppVersion()
	{
		ExecuteCloudScriptRequest request = new ExecuteCloudScriptRequest
		{
			FunctionName = "SetAppVersion",
			GeneratePlayStreamEvent = true,
			FunctionParameter = new { version = Application.version }
		};

		PlayFabClientAPI.ExecuteCloudScript(request,
			cs_result => {},
			cs_error => { LogError("Call to server cloud script failed."); });
	}

	/// <summary>
	/// Persists the PlayFab ID and sets HasAccount before the later steps, because
	/// LinkWithGameServicePlatform refuses to run unless IsLoggedIn, which reads that flag. An
	/// auto-link is scheduled on iOS when not yet linked, or for a new account whose PlayerPrefs
	/// show an earlier game-services login. Listeners hear success before any linking starts.
	/// </summary>
	void PlayFabDeviceIDLoginSuccess(LoginResult result)
	{
		Log("Logging in with device id successful. New Account? " + result.NewlyCreated);

		m_AccountIsBanned = false;

		PLAYFABID = result.PlayFabId;
		SetHasAccount(true);

		bool linkServices = false;

		if (!IsLinkedWithGoogleOrGameCenter() && Application.platform == RuntimePlatform.IPhonePlayer)
		{	// We're on iOS, but have never been linked
			Log("We're on iOS, and not linked with GameCenter yet - will attempt an auto-link");
			linkServices = true;
		}

		if (result.NewlyCreated)
		{
			UpdatePlayerName(SystemInfo.deviceName);

			// Runs only for a newly created account, so the installer is recorded once per
			// account.
			SetInstallerName(); // first time only

			// This fixes a porting problem from the old Google Play Services
			// where the transition to GPG left most users unlinked. Obviously,
			// if they were linked (either to Google or iCloud), we'll do that.
			//
			if (!linkServices)
			{	// ...but not yet...
				if (PlayerPrefs.GetInt("GAMESERVICES_HasGameServiceLogin", 0) == 1)// ...but they had tried before...
				{
					Log("Player had a Google/GameCenter connection previously, so let's attempt an auto-link");
					linkServices = true;
				}
			}
		}

		// Runs on every device login, so the server sees the current app version each session.
		SetAppVersion();
		UpdatePlayerData();
		NotifyListeners(true, "PlayFab login successful");

		if (linkServices)
		{	// now to finish the linking process (if we previously linked with Google/GameCenter)
			LinkWithGameServicePlatform();
		}
	}

	/// <summary>
	/// A ban zeroes and persists the cached balance but keeps the account and link flags. Any other
	/// error clears both flags, so IsLoggedIn stays false until a later login succeeds.
	/// </summary>
	void PlayFabLoginFailure(PlayFabError error)
	{
		Log("Logging in with device id unsuccessful. " + error.ErrorMessage);

		if (error.Error == PlayFabErrorCode.AccountBanned)
		{
			m_AccountIsBanned = true;
			m_VirtualCurrency = 0;
			QuickSaveVirtualCurrency();

			NotifyListeners(false, "Sorry, your account is temporarily banned.");
			return;
		}

		SetHasAccount(false);
		SetIsLinkedWithGoogleOrGameCenter(false);
		NotifyListeners(false, "PlayFab login unsuccessful: " + error.ErrorMessage);
	}

	public static bool HasAccount()
	{
		return PlayerPrefs.GetInt("OnlineServices_HasAccount", 0) == 1;
	}

	/// <summary>
	/// Clears only the platform-link flag; HasAccount and the PlayFab session remain.
	/// </summary>
	public static void ForgetLogin()
	{
		SetIsLinkedWithGoogleOrGameCenter(false);
	}

	private static void SetHasAccount(bool hasAccount)
	{
		Log("Setting HasAccount to "+hasAccount);
		PlayerPrefs.SetInt("OnlineServices_HasAccount", hasAccount ? 1 : 0);
		PlayerPrefs.Save();
	}

	public static bool IsLinkedWithGoogleOrGameCenter()
	{
		return PlayerPrefs.GetInt("OnlineServices_IsLinkedWithGamesPlatform", 0) == 1;
	}

	private static void SetIsLinkedWithGoogleOrGameCenter(bool isLinked)
	{
		Log("Setting Link to GameServices to " + isLinked);
		PlayerPrefs.SetInt("OnlineServices_IsLinkedWithGamesPlatform", isLinked ? 1 : 0);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// The local name is set even when empty, but only a non-empty name is sent to PlayFab as the
	/// title display name.
	/// </summary>
	void UpdatePlayerName(string newPlayerName)
	{
		Log("Updating this account's display name to " + newPlayerName);

		m_LocalUserName = newPlayerName;

		if (m_LocalUserName.Length > 0)
		{
			UpdateUserTitleDisplayNameRequest request = new UpdateUserTitleDisplayNameRequest { DisplayName = m_LocalUserName };
			PlayFabClientAPI.UpdateUserTitleDisplayName(request, updateResult =>
				{
					Log("Successfully set/updated PlayFab user display name to " + m_LocalUserName);
				}, error =>
				{
					Debug.LogError("[Online Services] Got error setting user display name '" + m_LocalUserName + "' to PlayFab: " + error.ErrorMessage);
				});
		}
		else
		{
			Debug.LogWarning("[Online Services] User display name is too short (empty)");
		}
	}

	static void NotifyListeners(bool success, string message)
	{
		Log("Success: " + success + " - Message: " + message);
		m_LoginCallback.Invoke(success, message);
	}

	/// <summary>
	/// Prints when no instance exists yet or when the instance has debug output enabled; LogError
	/// follows the same rule.
	/// </summary>
	static void Log(string message)
	{
		if (instance != null && !instance.m_DebugOutput)
			return;

		Debug.Log("[Online Services] " + message);
	}

	static void LogError(string message)
	{
		if (instance != null && !instance.m_DebugOutput)
			return;

		Debug.LogError("[Online Services] " + message);
	}

	public static bool AreWeOnline()
	{
		// Depends on InternetReachabilityVerifier.Instance being present; only NetVerified counts
		// as online.
		return InternetReachabilityVerifier.Instance.status == InternetReachabilityVerifier.Status.NetVerified;
	}

	static bool AreWeOnDesktop()
	{
		// Covers the Windows editor and Windows player only.
		return Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer;
	}

	void OnGenericPlayFabError(PlayFabError error)
	{
		LogError("PlayFab error: " + error.ErrorMessage + " - " + error.GenerateErrorReport());
	}

	/// <summary>
	/// Fetches the "XP" leaderboard around the player, clears the cached list and rebuilds it from
	/// the result. It then raises OnLeaderBoardsUpdated; on error the old list is already gone only
	/// if the success callback ran.
	/// </summary>
	void UpdateLeaderboards()
	{
		if (!AreWeOnline() || !IsLoggedIn() || instance == null)
			return;

		PlayFabClientAPI.GetLeaderboardAroundPlayer(new GetLeaderboardAroundPlayerRequest { StatisticName = "XP", MaxResultsCount = MaxLeaderboardResults }, result =>
		{
			List<PlayerLeaderboardEntry> data = result.Leaderboard;
			m_LeaderboardAroundPlayer.Clear();

			for (int i = 0; i < data.Count; i++)
			{
				PlayerLeaderboardEntry entry = data[i];

				// PlayFab positions start at 0, so the top entry, position 0, is stored as 1.
				entry.Position++; // compensate for 0-based arrays

				m_LeaderboardAroundPlayer.Add(new SLeaderboardUserInformation(entry.DisplayName, entry.PlayFabId, entry.StatValue, entry.Position));
			}

			OnLeaderBoardsUpdated.Invoke();
		}, OnGenericPlayFabError);
	}

	/// <summary>
	/// Public trigger that uploads statistics; on success the upload chain refreshes the
	/// leaderboard as well.
	/// </summary>
	public static void OnPlayerStatsUpdated()
	{
		if (!AreWeOnline() || !IsLoggedIn() || instance == null)
			return;

		instance.UpdatePlayerStatisticsOnServer();
	}

	/// <summary>
	/// Reads counters from SaveGame.saveGame, which must be loaded. adTakeRatio is a rounded
	/// percentage: for example, 2 taken of 3 shown gives 66.67, stored as 67; zero shown keeps it 0
	/// and avoids division by zero. ManifestGems is the PlayerPrefs total that AddVirtualCurrency
	/// accumulates when its cloud script call fails.
	/// </summary>
	void UpdatePlayerStatisticsOnServer()
	{
		int adTakeRatio = 0;

		if (SaveGame.saveGame.playerData_LowFrequency.m_AdOffersShown > 0)
		{
			adTakeRatio = Mathf.RoundToInt(100.0f * ((float)SaveGame.saveGame.playerData_LowFrequency.m_AdOffersTaken / (float)SaveGame.saveGame.playerData_LowFrequency.m_AdOffersShown));
		}

		int manifestGems = PlayerPrefs.GetInt("ManifestGems", 0);

		// Collect our data and send it to PlayFab
		PlayFabClientAPI.UpdatePlayerStatistics(new UpdatePlayerStatisticsRequest
			{
				Statistics = new List<StatisticUpdate>
				{
					new StatisticUpdate { StatisticName = "EstateLevel", Value = SaveGame.saveGame.playerData_LowFrequency.m_CurrentEstateLevel },
					new StatisticUpdate { StatisticName = "BoostsUsed", Value = SaveGame.saveGame.playerData_LowFrequency.m_QuickBoostsUsed },
					new StatisticUpdate { StatisticName = "BoughtWelcomeOffer", Value = SaveGame.saveGame.playerData_LowFrequency.m_UsedWelcomeOffer },
					new StatisticUpdate { StatisticName = "AdOfferTakeRatio", Value = adTakeRatio },
					new StatisticUpdate { StatisticName = "ManifestGems", Value = manifestGems },
					new StatisticUpdate { StatisticName = "AdFreeBoosts", Value = SaveGame.saveGame.playerData_LowFrequency.m_AdFree },
					new StatisticUpdate { StatisticName = "Purchased_GemPackage_Small", Value = SaveGame.saveGame.playerData_LowFrequency.m_PacksPurchasedSmall },
					new StatisticUpdate { StatisticName = "Purchased_GemPackage_Medium", Value = SaveGame.saveGame.playerData_LowFrequency.m_PacksPurchasedMedium },
					new StatisticUpdate { StatisticName = "Purchased_GemPackage_Large", Value = SaveGame.saveGame.playerData_LowFrequency.m_PacksPurchasedLarge },
					new StatisticUpdate { StatisticName = "Purchased_GemPackage_XtraLarge", Value = SaveGame.saveGame.playerData_LowFrequency.m_PacksPurchasedXtraLarge },
				}
			},
			result =>
			{
				Log("Player stats updated - trying to retrieve updated leaderboard");
				// The leaderboard is fetched only after statistics are written, so it reflects the
				// new values.
				UpdateLeaderboards();
			},
			OnGenericPlayFabError
		);
	}

	/// <summary>
	/// Returns null before the singleton exists; otherwise the live list that the next leaderboard
	/// update clears and refills.
	/// </summary>
	public static List<SLeaderboardUserInformation> GetLeaderBoardAroundPlayer()
	{
		if (instance == null)
			return null;

		return instance.m_LeaderboardAroundPlayer;
	}

	public static UInt32 GetVirtualCurrencyAmount()
	{
		return m_VirtualCurrency;
	}

	/// <summary>
	/// Rejects with a callback when banned or not logged in. Otherwise it raises the cached balance
	/// and persists it before calling the AddGems cloud script, so the local balance moves even if
	/// the server call fails. On failure the amount is added to the "ManifestGems" PlayerPrefs
	/// counter, later reported as a statistic.
	/// </summary>
	public static void AddVirtualCurrency(UInt32 amount, OnlineServices.VC_Source source, OnlineServicesResultCallbackType resultCallback)
	{
		// cheater check
		if (m_AccountIsBanned)
		{
			m_VirtualCurrency = 0;
			LogError("Account is temporarily banned");

			if (resultCallback != null)
				resultCallback(false, "Account is temporarily banned");
			
			return;
		}

		if (!IsLoggedIn())
		{
			LogError("Not connected to server. Cannot add virtual currency!");

			if (resultCallback != null)
				resultCallback(false, "Not connected to server.");
			
			return;
		}

		m_VirtualCurrency += amount;
		instance.QuickSaveVirtualCurrency();

		// Call cloud script instead
		ExecuteCloudScriptRequest request = new ExecuteCloudScriptRequest
		{
			FunctionName = "AddGems",
			GeneratePlayStreamEvent = true,
			FunctionParameter = new { addGems = amount, source = source.ToString()}
		};

		PlayFabClientAPI.ExecuteCloudScript(request,
			cs_result => { if (resultCallback != null) resultCallback(true, string.Empty); },
			cs_error => {
				LogError("Call to server cloud script failed.");
				if (resultCallback != null) {
					resultCallback(false, "Couldn't reach game server");
				}

				int mg = PlayerPrefs.GetInt("ManifestGems", 0);
				mg += (int)amount;
				PlayerPrefs.SetInt("ManifestGems", mg);
				PlayerPrefs.Save();
			});
	}

	/// <summary>
	/// Clamps the cached balance at zero, for example 5 minus 8 gives 0, then asks PlayFab to
	/// subtract the full amount. A successful reply replaces the cached value with the server
	/// balance. When banned or logged out no callback exists, so callers only see the log.
	/// </summary>
	public static void RemoveVirtualCurrency(UInt32 amount)
	{
		// cheater check
		if (m_AccountIsBanned)
		{
			m_VirtualCurrency = 0;
			LogError("Account is temporarily banned");
			return;
		}

		if (!IsLoggedIn())
		{
			Debug.LogError("[Online Services] Not connected to server. Cannot modify virtual currency!");
			return;
		}

		if (amount > m_VirtualCurrency)
			m_VirtualCurrency = 0;
		else
			m_VirtualCurrency -= amount;

		instance.QuickSaveVirtualCurrency();

		SubtractUserVirtualCurrencyRequest request = new SubtractUserVirtualCurrencyRequest
		{
			Amount = (int)amount,
			VirtualCurrency = VIRTUAL_CURRENCY_CODE
		};

		PlayFabClientAPI.SubtractUserVirtualCurrency(request, modifyResult =>
			{
				m_VirtualCurrency = (UInt32)modifyResult.Balance;
				Log("Removed Virtual Currency. Virtual Currency is now: " + m_VirtualCurrency);
			}, error =>
			{
				Debug.LogError("[Online Services] Got error adding virtual currency on server: " + error.ErrorMessage);
			});
	}

	/// <summary>
	/// Resets the poll timer on each call, so an inventory fetch from UpdatePlayerData also delays
	/// the next timed poll by a full interval. The reply overwrites the cached balance with the
	/// server's value for the currency code.
	/// </summary>
	void UpdatePlayerInventory()
	{
		m_VirtualCurrencyUpdateTimer = m_VirtualCurrencyUpdateInterval;

		GetUserInventoryRequest request = new GetUserInventoryRequest();

		PlayFabClientAPI.GetUserInventory(request, inventoryResult =>
			{
				m_VirtualCurrency = (UInt32)inventoryResult.VirtualCurrency[VIRTUAL_CURRENCY_CODE];
				Log("Received user inventory. Virtual Currency " + m_VirtualCurrency);
			}, error =>
			{
				Debug.LogError("[Online Services] Got error requesting user's inventory from server: " + error.ErrorMessage);
			});
	}

	/// <summary>
	/// Stored as int, so the balance round-trips through PlayerPrefs with a cast in each direction.
	/// </summary>
	private void QuickSaveVirtualCurrency()
	{
		PlayerPrefs.SetInt("OS_VC", (int)m_VirtualCurrency);
		PlayerPrefs.Save();
	}

	private void QuickLoadVirtualCurrency()
	{
		m_VirtualCurrency = (UInt32)PlayerPrefs.GetInt("OS_VC", (int)m_VirtualCurrency);
		m_VirtualCurrencyUpdateTimer = m_VirtualCurrencyUpdateInterval;
	}

	/// <summary>
	/// Persists the cached balance when the app pauses or loses focus, so it survives being killed
	/// in the background.
	/// </summary>
	private void OnApplicationPause(bool pause)
	{
		if (pause)
			QuickSaveVirtualCurrency();
	}

	private void OnApplicationFocus(bool focus)
	{
		if (!focus)
		{
			QuickSaveVirtualCurrency();
		}
	}

	/// <summary>
	/// Polls the server balance roughly every interval while logged in. When logged out the timer
	/// still resets, so checks continue at the same rate.
	/// </summary>
	void Update()
	{
		m_VirtualCurrencyUpdateTimer -= Time.deltaTime;
		if (m_VirtualCurrencyUpdateTimer < 0)
		{
			m_VirtualCurrencyUpdateTimer = m_VirtualCurrencyUpdateInterval;
			if (IsLoggedIn())
			{
				UpdatePlayerInventory();
			}
		}
	}

	/// <summary>
	/// The flag is set only by a successful SaveToCloud or UpdateCloudSaveMetaData, so it reads
	/// false until one of them has completed in this session.
	/// </summary>
	public static bool HasCloudSave()
	{
		if (!IsLoggedIn())
		{
			Log("Can't find cloud save because player is not logged in");
			return false;
		}

		if (!PlayFabClientAPI.IsClientLoggedIn())
			return false;

		if (!AreWeOnline())
		{
			Log("Can't find cloud save because we're not online");
			return false;
		}

		return instance.m_HasCloudSave;
	}

	public static string GetCloudSaveMetaData()
	{
		if (!HasCloudSave())
			return string.Empty;

		return instance.m_LatestCloudSaveMetaData;
	}

	/// <summary>
	/// Reports through the callbacks stored by the latest load or save call and returns the success
	/// flag, so SaveToCloud can return it directly; it dereferences the singleton without a check.
	/// </summary>
	static bool TriggerCloudSaveCallback(bool success, string msgData = "")
	{
		if (success)
		{
			if (instance.m_CloudSaveSuccessCallback != null)
				instance.m_CloudSaveSuccessCallback(msgData);
		}
		else
		{
			Debug.LogError("[Online Services] " + msgData);

			if (instance.m_CloudSaveFailureCallback != null)
				instance.m_CloudSaveFailureCallback(msgData);
		}

		return success;
	}

	/// <summary>
	/// Stores the callbacks first, so even the no-save failure reaches them. It requests the six
	/// chunk keys and places each returned value by the digit after the key prefix. It then
	/// concatenates slots 0 up to the count of values received. For example, all six keys returned
	/// fills slots 0 to 5 and joins them in order.
	/// </summary>
	public static void LoadFromCloud(CallbackWithString successCallback, CallbackWithString errorCallback)
	{
		instance.m_CloudSaveSuccessCallback = successCallback;
		instance.m_CloudSaveFailureCallback = errorCallback;

		if (!HasCloudSave())
		{
			Debug.LogError("[Online Services] Could not locate cloud save. If you are sure one exists, please verify that game account is linked and internet connection is working.");
			TriggerCloudSaveCallback(false, "Could not locate cloud save. If you are sure one exists, please verify that game account is linked and internet connection is working.");
			return;
		}

		List<string> keys = new List<string>(SplitSaveString);

		for (int i = 0; i < SplitSaveString; i++)
		{
			keys.Add(CloudSaveKey_Data + i.ToString("0"));
		}

		GetUserDataRequest request = new GetUserDataRequest
		{
			Keys = keys
		};

		PlayFabClientAPI.GetUserData(request, (GetUserDataResult result) =>
			{
				if (result.Data == null || result.Data.Count == 0)
				{
					Log("This account has no cloud save.");
					TriggerCloudSaveCallback(false, "This account has no cloud save");
				}
				else
				{
					// Ten slots give room for key digits above the six chunks written; the bounds
					// check drops any index beyond them.
					int MAX_SAVE_FILE_STRINGS = 10; // letting for 10
					List<string> returnedSaveStrings = new List<string>(MAX_SAVE_FILE_STRINGS);

					// initialize all to blank
					for (int i = 0; i < MAX_SAVE_FILE_STRINGS; i++)
					{
						returnedSaveStrings.Add(string.Empty);
					}

					int validStrings = 0; // we may not actually get the data for these strings back...

					foreach (var eachData in result.Data)
					{
						// Only the single character right after the prefix is read as the index.
						string indexStr = eachData.Key.Substring(CloudSaveKey_Data.Length, 1);
						int i = -1;

						if (Int32.TryParse(indexStr, out i))
						{
							if (i < returnedSaveStrings.Count) // sanity check
							{
								returnedSaveStrings[i] = eachData.Value.Value;
								validStrings++;
							}
						}
						else
						{
							// One unparseable key aborts the whole load with a failure callback.
							Debug.LogError("[Online Services] Error loading cloud save. Couldn't parse key '" + eachData.Key + "' - invalid format. Aborting.");
							TriggerCloudSaveCallback(false, "Error loading cloud save. Couldn't parse key '" + eachData.Key + "' - invalid format. Aborting.");
							return;
						}
					}

					if (validStrings > 0)
					{
						s_AssembledCloudSaveString = string.Empty;

						for (int i = 0; i < validStrings; i++)
						{
							s_AssembledCloudSaveString += returnedSaveStrings[i];
						}

						Log("Found " + validStrings + " partial cloud save strings.");
						Log("Cloud Save received from PlayFab (" + s_AssembledCloudSaveString.Length.ToString("0") + " bytes).");
						TriggerCloudSaveCallback(true, s_AssembledCloudSaveString);
					}
					else
					{
						Debug.LogError("[Online Services] Couldn't find data, online save game appears to be corrupt - sorry.");
						TriggerCloudSaveCallback(false, "Couldn't find data, online save game appears to be corrupt - sorry.");
					}
				}
			},
			(PlayFabError error) =>
			{
				Debug.LogError("[Online Services] Got error retrieving PlayFab Cloud Save data: " + error.ErrorMessage);
				TriggerCloudSaveCallback(false, "Got error retrieving PlayFab Cloud Save data: " + error.ErrorMessage);
			});
	}

	/// <summary>
	/// Timestamp of the pending save; copied to the instance only when the upload succeeds.
	/// </summary>
	static string m_MetaData = string.Empty;
	/// <summary>
	/// Shared by load and save: holds the joined string after a load, and the full string while an
	/// upload is in flight, cleared when it finishes.
	/// </summary>
	static string s_AssembledCloudSaveString = string.Empty;

	/// <summary>
	/// Returns false without an instance, or via the failure callback when not logged in. Otherwise
	/// it returns true as soon as the request is sent, and the outcome arrives through the
	/// callbacks. A timestamp metadata entry and six chunks go in one UpdateUserData call.
	/// </summary>
	public static bool SaveToCloud(string cloudSaveString, CallbackWithString successCallback, CallbackWithString errorCallback)
	{
		if (instance == null)
			return false;

		instance.m_CloudSaveSuccessCallback = successCallback;
		instance.m_CloudSaveFailureCallback = errorCallback;

		if (!IsLoggedIn())
		{
			return TriggerCloudSaveCallback(false, "Cannot save to cloud, because Google Play/GameCenter are not linked.");
		}

		m_MetaData = UnbiasedTime.Instance.Now().ToString();
		s_AssembledCloudSaveString = cloudSaveString;

		int totalSaveStringLength = s_AssembledCloudSaveString.Length;

		List<string> splitStrings = new List<string>(SplitSaveString);

		// Integer division: a 20-character string gives 3 per chunk, so chunks 0 to 4 take 3 each
		// and the last takes 20 minus 15, which is 5. Under six characters the first five chunks
		// are empty and the last holds everything.
		int partialSaveStringLength = totalSaveStringLength / SplitSaveString;

		for (int i = 0; i < SplitSaveString; i++)
		{
			if (i == (SplitSaveString - 1))
			{
				// last one always takes the rest of the remaining string
				splitStrings.Add(s_AssembledCloudSaveString.Substring(i * partialSaveStringLength, totalSaveStringLength - (i * partialSaveStringLength)));
			}
			else
			{
				splitStrings.Add(s_AssembledCloudSaveString.Substring(i * partialSaveStringLength, partialSaveStringLength));
			}
		}

		Dictionary<string, string> cloudSaveDict = new Dictionary<string, string> { { CloudSaveKey_MetaData, m_MetaData } };

		for (int i = 0; i < SplitSaveString; i++)
		{
			cloudSaveDict.Add(CloudSaveKey_Data + i.ToString("0"), splitStrings[i]);
		}

		UpdateUserDataRequest request = new UpdateUserDataRequest
		{
			Data = cloudSaveDict,
		};

		PlayFabClientAPI.UpdateUserData(request, updateResult =>
			{
				Log("Successfully updated save game with PlayFab (" + totalSaveStringLength.ToString("0") + " bytes)");
				// Metadata and the has-save flag change only after the server accepts the write,
				// and then screens are told to refresh their cloud-save display.
				instance.m_LatestCloudSaveMetaData = m_MetaData;
				instance.m_HasCloudSave = true;
				TriggerCloudSaveCallback(true, string.Empty);

				ScreenSystem.Instance.gameObject.BroadcastMessage("UpdateCloudSaveData", SendMessageOptions.DontRequireReceiver);

				s_AssembledCloudSaveString = string.Empty;
			}, error =>
			{
				// A failed write marks the account as having no cloud save for this session, even
				// if an older one exists on the server.
				instance.m_HasCloudSave = false;
				Log("Got error saving game  (" + totalSaveStringLength.ToString("0") + " bytes) to PlayFab: " + error.ErrorMessage);
				Log("File String: " + s_AssembledCloudSaveString);
				TriggerCloudSaveCallback(false, error.ErrorMessage);
				s_AssembledCloudSaveString = string.Empty;
			});

		return true;
	}

	/// <summary>
	/// Fetches only the metadata key; a match sets the stored timestamp and has-save flag and
	/// broadcasts to screens. An empty result clears the flag, and errors leave it unchanged.
	/// </summary>
	public static void UpdateCloudSaveMetaData()
	{
		if (!IsLoggedIn())
			return;

		GetUserDataRequest request = new GetUserDataRequest()
		{
			Keys = new List<string>() { CloudSaveKey_MetaData }
		};

		PlayFabClientAPI.GetUserData(request, result =>
			{
				if (result.Data == null || result.Data.Count == 0)
				{
					Log("This account has no cloud save.");
					instance.m_HasCloudSave = false;
				}
				else
				{
					foreach (var eachData in result.Data)
					{
						if (eachData.Key.CompareTo(CloudSaveKey_MetaData) == 0)
						{
							Log("Cloud Save Meta Data received from PlayFab: " + eachData.Value.Value);
							instance.m_LatestCloudSaveMetaData = eachData.Value.Value;
							instance.m_HasCloudSave = true;
							ScreenSystem.Instance.gameObject.BroadcastMessage("UpdateCloudSaveData", SendMessageOptions.DontRequireReceiver);
						}
					}
				}
			},
			(PlayFabError error) =>
			{
				Debug.LogError("[Online Services] Got error retrieving PlayFab Cloud Save data: " + error.ErrorMessage);
			});
	}

	/// <summary>
	/// The three refreshes are independent requests, so their replies may arrive in any order.
	/// </summary>
	void UpdatePlayerData()
	{
		// Calling all update functions here, in case the player had never logged in before and needs a full data update.

		OnPlayerStatsUpdated();
		UpdatePlayerInventory();
		UpdateCloudSaveMetaData();
	}

	/// <summary>
	/// An empty installer name returns false before any check. Each configured segment is matched
	/// with Contains, so an empty segment, as from a trailing '|', matches every non-empty name.
	/// The fixed substrings below are checked after the configured ones.
	/// </summary>
	public static bool AreWeInChina()
	{
		string installerName = Application.installerName;

		if (installerName.Length == 0)
		{
			return false;
		}

		if (instance != null && instance.BlockedInstallers.Length > 0)
		{
			Log("instance.blockedInstallerNames: " + instance.BlockedInstallers);

			string[] blockedNames = instance.BlockedInstallers.Split(new char[] { '|' });

			for (int i = 0; i < blockedNames.Length; i++)
			{
				Log("Checking for installer containing the name '" + blockedNames[i] + "'");
				if (installerName.Contains(blockedNames[i]))
				{
					return true;
				}
			}
		}

		if (installerName.Contains("com.taptap"))
		{
			return true;
		}

		if (installerName.Contains("com.diguayouxi"))
		{
			return true;
		}

		if (installerName.Contains("com.huluxia.gametools"))
		{
			return true;
		}

		if (installerName.Contains("com.miui.packageinstaller"))
		{
			return true;
		}

		if (installerName.Contains("com.huati"))
		{
			return true;
		}

		if (installerName.Contains("com.rtk.app"))
		{
			return true;
		}

		if (installerName.Contains("cn.niucoo.niucooapp"))
		{
			return true;
		}

		if (installerName.Contains("com.pp.assistant"))
		{
			return true;
		}

		if (installerName.Contains("com.vqs.iphoneassess"))
		{
			return true;
		}

		if (installerName.Contains("com.xrom.intl.appcenter"))
		{
			return true;
		}

		return false;
	}
}
