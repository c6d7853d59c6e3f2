// Stand-in for the PlayFab client SDK (the game's server and sign-in are not rebuilt): each call is answered at once
// from the in-memory title, PlayFabTitle.Current.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GooglePlayGames;
using PlayFab.ClientModels;
using PlayFab.Public;

namespace PlayFab
{
	public static class PlayFabSettings
	{
		public static string TitleId = "LOCAL";
	}

	public enum PlayFabErrorCode
	{
		NotAuthenticated,
		AccountNotFound,
		AccountBanned,
		InvalidGoogleToken,
		LinkedAccountAlreadyClaimed,
		InsufficientFunds,
	}

	public class PlayFabError
	{
		public PlayFabErrorCode Error;
		public string ErrorMessage;

		public string GenerateErrorReport()
		{
			return Error + ": " + ErrorMessage;
		}
	}

	class PlayFabException : Exception
	{
		public PlayFabError Error;

		public PlayFabException(PlayFabErrorCode code, string message)
		{
			Error = new PlayFabError { Error = code, ErrorMessage = message };
		}
	}

	public static class PlayFabClientAPI
	{
		public static bool IsClientLoggedIn()
		{
			return PlayFabTitle.Current.m_LoggedIn != null;
		}

		public static void LoginWithAndroidDeviceID(LoginWithAndroidDeviceIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Answer(resultCallback, errorCallback, () => Login(p => p.AndroidDeviceIds.Contains(request.AndroidDeviceId), request.CreateAccount, p => p.AndroidDeviceIds.Add(request.AndroidDeviceId)));
		}

		public static void LoginWithGoogleAccount(LoginWithGoogleAccountRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Answer(resultCallback, errorCallback, () =>
			{
				string account = GoogleAccount(request.ServerAuthCode);
				return Login(p => p.GoogleAccount == account, request.CreateAccount, p => p.GoogleAccount = account);
			});
		}

		public static void LinkAndroidDeviceID(LinkAndroidDeviceIDRequest request, Action<LinkAndroidDeviceIDResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			string deviceId = request.AndroidDeviceId;
			Call(resultCallback, errorCallback, player =>
			{
				Claim(player, p => p.AndroidDeviceIds.Contains(deviceId), p => p.AndroidDeviceIds.Remove(deviceId), request.ForceLink);
				if (!player.AndroidDeviceIds.Contains(deviceId))
					player.AndroidDeviceIds.Add(deviceId);
				return new LinkAndroidDeviceIDResult();
			});
		}

		public static void LinkGoogleAccount(LinkGoogleAccountRequest request, Action<LinkGoogleAccountResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				string account = GoogleAccount(request.ServerAuthCode);
				Claim(player, p => p.GoogleAccount == account, p => p.GoogleAccount = null, request.ForceLink);
				player.GoogleAccount = account;
				return new LinkGoogleAccountResult();
			});
		}

		/// <summary>
		/// No name rule is checked here; the real service refuses display names shorter than 3 or
		/// longer than 25 characters, or already taken.
		/// </summary>
		public static void UpdateUserTitleDisplayName(UpdateUserTitleDisplayNameRequest request, Action<UpdateUserTitleDisplayNameResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				player.DisplayName = request.DisplayName;
				return new UpdateUserTitleDisplayNameResult();
			});
		}

		public static void UpdatePlayerStatistics(UpdatePlayerStatisticsRequest request, Action<UpdatePlayerStatisticsResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				foreach (StatisticUpdate update in request.Statistics)
					player.Statistics[update.StatisticName] = update.Value;
				return new UpdatePlayerStatisticsResult();
			});
		}

		// all players by the statistic, highest first (a missing value counts 0), as many as asked around this player
		public static void GetLeaderboardAroundPlayer(GetLeaderboardAroundPlayerRequest request, Action<GetLeaderboardAroundPlayerResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Func<PlayFabPlayer, int> value = p => p.Statistics.GetValueOrDefault(request.StatisticName);
			Call(resultCallback, errorCallback, player =>
			{
				List<PlayFabPlayer> ranked = PlayFabTitle.Current.Players.OrderByDescending(value).ToList();
				int count = Math.Min(request.MaxResultsCount, ranked.Count);
				int first = Math.Max(0, Math.Min(ranked.IndexOf(player) - count / 2, ranked.Count - count));
				return new GetLeaderboardAroundPlayerResult
				{
					Leaderboard = ranked.GetRange(first, count).Select((p, i) => new PlayerLeaderboardEntry { Position = first + i, DisplayName = p.DisplayName, PlayFabId = p.PlayFabId, StatValue = value(p) }).ToList()
				};
			});
		}

		public static void GetUserInventory(GetUserInventoryRequest request, Action<GetUserInventoryResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player => new GetUserInventoryResult { VirtualCurrency = new Dictionary<string, int>(player.VirtualCurrency) });
		}

		public static void SubtractUserVirtualCurrency(SubtractUserVirtualCurrencyRequest request, Action<ModifyUserVirtualCurrencyResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				int balance = player.VirtualCurrency.GetValueOrDefault(request.VirtualCurrency);
				if (request.Amount > balance)
					throw new PlayFabException(PlayFabErrorCode.InsufficientFunds, "Insufficient funds");
				player.VirtualCurrency[request.VirtualCurrency] = balance - request.Amount;
				return new ModifyUserVirtualCurrencyResult { Balance = balance - request.Amount };
			});
		}

		public static void GetUserData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			// A null Keys list is not read as all keys here, as the real service reads it; here
			// only the listed keys the player has come back.
			Call(resultCallback, errorCallback, player => new GetUserDataResult
			{
				Data = player.Data.Where(d => request.Keys.Contains(d.Key)).ToDictionary(d => d.Key, d => new UserDataRecord { Value = d.Value })
			});
		}

		public static void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				foreach (KeyValuePair<string, string> data in request.Data)
					player.Data[data.Key] = data.Value;
				return new UpdateUserDataResult();
			});
		}

		// the title's cloud script records each call; AddGems adds its addGems to GE
		public static void ExecuteCloudScript(ExecuteCloudScriptRequest request, Action<ExecuteCloudScriptResult> resultCallback, Action<PlayFabError> errorCallback)
		{
			Call(resultCallback, errorCallback, player =>
			{
				JsonElement parameter = JsonSerializer.SerializeToElement(request.FunctionParameter);
				player.CloudScriptCalls.Add(new CloudScriptCall { FunctionName = request.FunctionName, FunctionParameter = parameter });
				if (request.FunctionName == "AddGems")
					player.VirtualCurrency["GE"] += parameter.GetProperty("addGems").GetInt32();
				return new ExecuteCloudScriptResult();
			});
		}

		static LoginResult Login(Predicate<PlayFabPlayer> isLinked, bool createAccount, Action<PlayFabPlayer> link)
		{
			PlayFabTitle title = PlayFabTitle.Current;
			PlayFabPlayer player = title.Players.Find(isLinked);
			bool created = player == null;

			if (created)
			{
				if (!createAccount)
					throw new PlayFabException(PlayFabErrorCode.AccountNotFound, "User not found");
				player = new PlayFabPlayer();
				link(player);
				title.Players.Add(player);
			}

			if (player.Banned)
				throw new PlayFabException(PlayFabErrorCode.AccountBanned, "The account making this request is currently banned");

			title.m_LoggedIn = player;
			return new LoginResult { PlayFabId = player.PlayFabId, NewlyCreated = created };
		}

		static string GoogleAccount(string serverAuthCode)
		{
			string account = PlayGamesPlatform.AccountOfServerAuthCode(serverAuthCode);
			if (account == null)
				throw new PlayFabException(PlayFabErrorCode.InvalidGoogleToken, "Invalid Google server auth code");
			return account;
		}

		// a force link takes the account from any other player that had it; else that is an error
		static void Claim(PlayFabPlayer player, Predicate<PlayFabPlayer> isLinked, Action<PlayFabPlayer> unlink, bool forceLink)
		{
			foreach (PlayFabPlayer other in PlayFabTitle.Current.Players.FindAll(isLinked))
			{
				if (other == player)
					continue;
				if (!forceLink)
					throw new PlayFabException(PlayFabErrorCode.LinkedAccountAlreadyClaimed, "Linked account already claimed by another player");
				unlink(other);
			}
		}

		static void Call<TResult>(Action<TResult> resultCallback, Action<PlayFabError> errorCallback, Func<PlayFabPlayer, TResult> work)
		{
			Answer(resultCallback, errorCallback, () =>
			{
				PlayFabPlayer player = PlayFabTitle.Current.m_LoggedIn;
				if (player == null)
					throw new PlayFabException(PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method");
				return work(player);
			});
		}

		/// <summary>
		/// The work and then its callback run before this returns, whereas the real SDK sends a web
		/// request and calls back later.
		/// </summary>
		static void Answer<TResult>(Action<TResult> resultCallback, Action<PlayFabError> errorCallback, Func<TResult> work)
		{
			TResult result;

			try
			{
				result = work();
			}
			catch (PlayFabException e)
			{
				errorCallback?.Invoke(e.Error);
				return;
			}

			resultCallback?.Invoke(result);
		}
	}
}
