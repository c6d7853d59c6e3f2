// Replacement of the internet reachability plug-in: the host (the start, a test) sets the status; a new status is
// passed to statusChangedDelegate.
public class InternetReachabilityVerifier
{
	public enum Status
	{
		Offline,
		NetVerified,
	}

	public delegate void StatusChangedDelegate(Status newStatus);

	public static InternetReachabilityVerifier Instance = new InternetReachabilityVerifier();

	public StatusChangedDelegate statusChangedDelegate = null;

	Status m_Status = Status.NetVerified;

	public Status status
	{
		get
		{
			return m_Status;
		}
		set
		{
			if (value == m_Status)
				return;

			m_Status = value;
			statusChangedDelegate?.Invoke(value);
		}
	}
}
