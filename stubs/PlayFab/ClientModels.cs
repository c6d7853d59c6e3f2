// Stand-in for the PlayFab client SDK's models (the game's server is not rebuilt): the fields the project uses.
using System.Collections.Generic;
using PlayFab.SharedModels;

namespace PlayFab.SharedModels
{
	/// <summary>
	/// Empty here, while the SDK's result base also carries the request and the caller's custom
	/// data.
	/// </summary>
	public class PlayFabResultCommon
	{
	}
}

namespace PlayFab.ClientModels
{
	public class LoginWithAndroidDeviceIDRequest
	{
		public string TitleId;
		public string AndroidDeviceId;
		public bool CreateAccount;
	}

	public class LoginWithGoogleAccountRequest
	{
		public string TitleId;
		public string ServerAuthCode;
		public bool CreateAccount;
	}

	public class LoginResult : PlayFabResultCommon
	{
		public string PlayFabId;
		public bool NewlyCreated;
	}

	public class LinkAndroidDeviceIDRequest
	{
		public string AndroidDeviceId;
		public bool ForceLink;
	}

	public class LinkAndroidDeviceIDResult : PlayFabResultCommon
	{
	}

	public class LinkGoogleAccountRequest
	{
		public string ServerAuthCode;
		public bool ForceLink;
	}

	public class LinkGoogleAccountResult : PlayFabResultCommon
	{
	}

	public class UpdateUserTitleDisplayNameRequest
	{
		public string DisplayName;
	}

	public class UpdateUserTitleDisplayNameResult : PlayFabResultCommon
	{
	}

	public class StatisticUpdate
	{
		public string StatisticName;
		public int Value;
	}

	public class UpdatePlayerStatisticsRequest
	{
		public List<StatisticUpdate> Statistics;
	}

	public class UpdatePlayerStatisticsResult : PlayFabResultCommon
	{
	}

	public class GetLeaderboardAroundPlayerRequest
	{
		public string StatisticName;
		public int MaxResultsCount;
	}

	public class PlayerLeaderboardEntry
	{
		public string DisplayName;
		public string PlayFabId;
		public int Position;
		public int StatValue;
	}

	public class GetLeaderboardAroundPlayerResult : PlayFabResultCommon
	{
		public List<PlayerLeaderboardEntry> Leaderboard;
	}

	public class GetUserInventoryRequest
	{
	}

	public class GetUserInventoryResult : PlayFabResultCommon
	{
		public Dictionary<string, int> VirtualCurrency;
	}

	public class SubtractUserVirtualCurrencyRequest
	{
		public string VirtualCurrency;
		public int Amount;
	}

	public class ModifyUserVirtualCurrencyResult : PlayFabResultCommon
	{
		public int Balance;
	}

	public class GetUserDataRequest
	{
		public List<string> Keys;
	}

	public class UserDataRecord
	{
		public string Value;
	}

	public class GetUserDataResult : PlayFabResultCommon
	{
		public Dictionary<string, UserDataRecord> Data;
	}

	public class UpdateUserDataRequest
	{
		public Dictionary<string, string> Data;
	}

	public class UpdateUserDataResult : PlayFabResultCommon
	{
	}

	public class ExecuteCloudScriptRequest
	{
		public string FunctionName;
		public object FunctionParameter;
		public bool GeneratePlayStreamEvent;
	}

	public class ExecuteCloudScriptResult : PlayFabResultCommon
	{
	}
}
