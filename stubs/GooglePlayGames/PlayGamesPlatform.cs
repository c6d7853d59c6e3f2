// Stand-in for the Google Play Games plug-in (a sign-in service, not rebuilt): the device's Google account is a
// setting; signing in takes it, and its server auth code is one that the PlayFab stand-in resolves to it.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames.BasicApi
{
	public class PlayGamesClientConfiguration
	{
		public class Builder
		{
			public Builder RequestServerAuthCode(bool forceRefresh)
			{
				return this;
			}

			public Builder AddOauthScope(string scope)
			{
				return this;
			}

			public PlayGamesClientConfiguration Build()
			{
				return new PlayGamesClientConfiguration();
			}
		}
	}
}

namespace GooglePlayGames
{
	using GooglePlayGames.BasicApi;

	public class PlayGamesPlatform : ISocialPlatform
	{
		// the Google account on this device; null or empty: none
		public static string DeviceAccount = Environment.UserName;
		public static bool DebugLogEnabled = false;
		public static PlayGamesPlatform Instance { get; private set; }

		const string AuthCodePrefix = "auth-code:";
		PlayGamesLocalUser m_LocalUser = new PlayGamesLocalUser();

		public ILocalUser localUser
		{
			get
			{
				return m_LocalUser;
			}
		}

		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
			Instance = new PlayGamesPlatform();
		}

		public static void Activate()
		{
			Social.Active = Instance;
		}

		public string GetServerAuthCode()
		{
			return m_LocalUser.id.Length > 0 ? AuthCodePrefix + m_LocalUser.id : string.Empty;
		}

		// the Google account that a server auth code stands for; null for none
		public static string AccountOfServerAuthCode(string serverAuthCode)
		{
			return serverAuthCode != null && serverAuthCode.StartsWith(AuthCodePrefix) ? serverAuthCode.Substring(AuthCodePrefix.Length) : null;
		}
	}

	public class PlayGamesLocalUser : ILocalUser
	{
		public string userName { get; private set; } = string.Empty;
		public string id { get; private set; } = string.Empty;

		public void Authenticate(Action<bool, string> callback)
		{
			string account = PlayGamesPlatform.DeviceAccount;
			userName = id = account ?? string.Empty;

			if (id.Length == 0)
			{
				callback(false, "No Google account on this device");
				return;
			}

			callback(true, string.Empty);
		}
	}
}
