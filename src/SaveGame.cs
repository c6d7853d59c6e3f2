/*
 * Keeps one shared save whose nested, serializable block of integer counters starts at zero and is
 * read when player statistics are sent.
 */
using System;

// The game's save: the values the online services send as player statistics
public class SaveGame
{
	public static SaveGame saveGame = new SaveGame();

	public PlayerDataLowFrequency playerData_LowFrequency = new PlayerDataLowFrequency();

	[Serializable]
	public class PlayerDataLowFrequency
	{
		/// <summary>
		/// Shown and taken ad offers give the AdOfferTakeRatio statistic: 2 taken of 3 shown is
		/// sent as 67.
		/// </summary>
		public int m_AdOffersShown = 0;
		public int m_AdOffersTaken = 0;
		public int m_CurrentEstateLevel = 0;
		public int m_QuickBoostsUsed = 0;
		public int m_UsedWelcomeOffer = 0;
		public int m_AdFree = 0;
		public int m_PacksPurchasedSmall = 0;
		public int m_PacksPurchasedMedium = 0;
		public int m_PacksPurchasedLarge = 0;
		public int m_PacksPurchasedXtraLarge = 0;
	}
}
