using System.Net.NetworkInformation;

/// <summary>
/// The machine's id: the password of the licence files and of the panel's talk with the service.
/// </summary>
public static class HardwareIdProvider
{
	/// <summary>
	/// The physical address of the first network interface that is up and not loopback, or an
	/// empty string where the machine has none.
	/// </summary>
	public static string GetHardwareId()
	{
		foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
			{
				return nic.GetPhysicalAddress().ToString();
			}
		}
		return string.Empty;
	}
}
