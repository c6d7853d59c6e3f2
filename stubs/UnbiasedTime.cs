// Replacement of the cheat-proof clock plug-in: the device's current time.
using System;

public class UnbiasedTime
{
	public static UnbiasedTime Instance = new UnbiasedTime();

	public DateTime Now()
	{
		return DateTime.Now;
	}
}
