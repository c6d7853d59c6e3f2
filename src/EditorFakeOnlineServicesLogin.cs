using System;

// Fakes the game services sign-in where there is none (the Windows editor or player):
// it answers whether the connection to the server holds
public static class EditorFakeOnlineServicesLogin
{
	public static void EditorLogin(Action<bool> callback)
	{
		callback(OnlineServices.IsLoggedIn());
	}
}
