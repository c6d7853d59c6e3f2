// Stand-in for the game's PlayFab title (the game's server is not rebuilt): its players, in memory in this process.
// The host (the start, a test) can read it, ban a player, or begin a new title.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PlayFab.Public
{
	public class PlayFabTitle
	{
		public static PlayFabTitle Current = new PlayFabTitle();

		public List<PlayFabPlayer> Players = new List<PlayFabPlayer>();

		// the player the client is logged in as; null while none is
		internal PlayFabPlayer m_LoggedIn = null;
	}

	public class PlayFabPlayer
	{
		public string PlayFabId = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
		public List<string> AndroidDeviceIds = new List<string>();
		public string GoogleAccount = null;
		public string DisplayName = string.Empty;
		public bool Banned = false;
		public Dictionary<string, int> Statistics = new Dictionary<string, int>();
		public Dictionary<string, int> VirtualCurrency = new Dictionary<string, int> { { "GE", 0 } };
		public Dictionary<string, string> Data = new Dictionary<string, string>();
		public List<CloudScriptCall> CloudScriptCalls = new List<CloudScriptCall>();
	}

	public class CloudScriptCall
	{
		public string FunctionName;
		public JsonElement FunctionParameter;
	}
}
