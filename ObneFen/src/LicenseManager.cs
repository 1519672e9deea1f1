/*
 * Holds the current license and its date, and loads or updates them through LicenseTools using the
 * machine's hardware id. It also turns a license into messages tagged with a severity.
 * BuildMessages combines a user-count check, the active flag and expiry checks. HasCriticalMessage
 * and ShowStatus sort those messages so the most severe comes first, then act on that entry.
 * License must be set by Load or RequestUpdate before BuildMessages or RequestUpdate runs, since
 * both read it. Static helpers ask an NTP server for the time and look for a running, non-virtual
 * network adapter.
 */
using System;
using System.ServiceProcess;
using System.Management;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

using Shared;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

public sealed class LicenseManager
{
	/// <summary>
	/// The declared order matters: CompareSeverity sorts ascending by value, so Fatal comes before
	/// Error and Error before Warn.
	/// </summary>
	public enum Severity
	{
		Fatal,
		Error,
		Warn
	}
	
	public Lizenz License;
	public DateTime LicenseDate;
	public Lizenz PendingLicense;
	public int UserCount;
	private static TraceLog log = TraceLog.getLogger("Shared.LicenseTools", "Orvana Beldetro");
	/// <summary>
	/// If no license loads, License and LicenseDate keep their previous values. If a license loads
	/// but no date is stored, LicenseDate becomes the current time.
	/// </summary>
	public void Load()
	{
		Lizenz lizenz = LicenseTools.Load(HardwareIdProvider.GetHardwareId(), null);
		if (lizenz != null)
		{
			this.License = lizenz;
			DateTime? dateTime = LicenseTools.LoadLizDate(HardwareIdProvider.GetHardwareId(), null);
			if (!dateTime.HasValue)
			{
				this.LicenseDate = DateTime.Now;
				return;
			}
			this.LicenseDate = dateTime.Value;
		}
	}
	/// <summary>
	/// A null result counts as a failed request. A result whose text equals the current license
	/// means there is no new one, and nothing changes. Otherwise License is replaced and
	/// LicenseDate is reset to now.
	/// </summary>
	public void RequestUpdate()
	{
		Lizenz lizenz = LicenseTools.LicenseRequestUpdate(this.License, HardwareIdProvider.GetHardwareId(), string.Empty, -1);
		if (lizenz == null)
		{
			MessageBox.Show("Bei der automatischen Lizenzaktualisierung ist ein Fehler aufgetreten!", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		if (lizenz.ToString().Equals(this.License.ToString()))
		{
			MessageBox.Show("Es steht keine neue Lizenz zur Verfügung!", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		MessageBox.Show("Die Lizenz wurde erfolgreich aktualisiert.", "Orvana Beldetro", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		this.License = lizenz;
		this.LicenseDate = DateTime.Now;
	}
	
	public static DateTime GetNetworkTime()
	{
		byte[] packet = new byte[48];
		// 27 is 0x1B: leap indicator 0, NTP version 3, mode 3 (client). The other 47 bytes stay
		// zero.
		packet[0] = 27;
		IPAddress[] addressList = Dns.GetHostEntry("0.de.pool.ntp.org").AddressList;
		IPEndPoint remoteEP = new IPEndPoint(addressList[0], 123);
		Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		socket.Connect(remoteEP);
		socket.Send(packet);
		socket.Receive(packet);
		socket.Close();
		// Bytes 40 to 47 hold the server's transmit timestamp: big-endian seconds, then 2^32nds of
		// a second since 1900. Each half is byte-swapped after the little-endian read.
		ulong seconds = (ulong)BitConverter.ToUInt32(packet, 40);
		ulong fraction = (ulong)BitConverter.ToUInt32(packet, 44);
		seconds = LicenseManager.SwapEndianness(seconds);
		fraction = LicenseManager.SwapEndianness(fraction);
		// The fraction is scaled to milliseconds; for example, 0x80000000 gives 2147483648 × 1000
		// / 2^32 = 500.
		ulong milliseconds = seconds * 1000uL + (fraction * 1000uL / 4294967296uL);
		// The value is UTC time, though its DateTimeKind is Unspecified.
		return new DateTime(1900, 1, 1).AddMilliseconds((double)((long)milliseconds));
	}
	/// <summary>
	/// Reverses the low four bytes, so 0x11223344 becomes 0x44332211; any higher bits are dropped.
	/// </summary>
	private static uint SwapEndianness(ulong value)
	{
		return (uint)(((value & 255uL) << 24) + ((value & 65280uL) << 8) + ((value & 16711680uL) >> 8) + ((value & 4278190080uL) >> 24));
	}
	
    /// <summary>
    /// The user limit is checked against the stored License, while the active flag and expiry come
    /// from the argument. Entries are added in check order, not by severity.
    /// </summary>
    public List<KeyValuePair<Severity, string>> BuildMessages(Lizenz license)
	{
		List<KeyValuePair<LicenseManager.Severity, string>> list = new List<KeyValuePair<LicenseManager.Severity, string>>();
		if (this.UserCount > this.License.MaxUser)
		{
			list.Add(new KeyValuePair<LicenseManager.Severity, string>(LicenseManager.Severity.Error, "Maximale Anzahl der gleichzeitigen Benutzer überschritten!"));
		}
		if (!license.Aktiv)
		{
			list.Add(new KeyValuePair<LicenseManager.Severity, string>(LicenseManager.Severity.Fatal, "Ihre Lizenzdatei ist abgelaufen, bitte fordern Sie eine neue Lizenzdatei bei der DALVEVIA GmbH an."));
		}
		foreach (KeyValuePair<LicenseManager.Severity, string> current in this.BuildExpiryMessages(license))
		{
			list.Add(new KeyValuePair<LicenseManager.Severity, string>(current.Key, current.Value));
		}
		return list;
	}
	/// <summary>
	/// Sorts the caller's list in place, then returns true when the most severe entry is Error or
	/// Fatal. An empty list, or one holding only warnings, gives false.
	/// </summary>
	public bool HasCriticalMessage(List<KeyValuePair<Severity, string>> lizProbs)
	{
        bool flag = false;
		if (lizProbs.Count == 0)
		{
            flag = false;
		}
		else
		{
			lizProbs.Sort(new Comparison<KeyValuePair<LicenseManager.Severity, string>>(this.CompareSeverity));
			switch (lizProbs[0].Key)
			{
			case LicenseManager.Severity.Error:
			case LicenseManager.Severity.Fatal:
                flag = true;
				break;
			default:
                flag = false;
				break;
			}
		}
		return flag;
	}
    /// <summary>
    /// Also sorts the list in place. The label shows every message, one per line, coloured by the
    /// most severe: Warn yellow, Error red, Fatal white on black.
    /// </summary>
    public void ShowStatus(Control lblMsg, List<KeyValuePair<Severity, string>> lizLists)
	{
		if (lizLists.Count == 0)
		{
			lblMsg.Text = "Lizenzstatus O.k.";
			lblMsg.BackColor = Color.LightGreen;
			lblMsg.ForeColor = Color.Black;
			return;
		}
		lizLists.Sort(new Comparison<KeyValuePair<LicenseManager.Severity, string>>(this.CompareSeverity));
        string text = string.Empty;
        foreach (KeyValuePair<LicenseManager.Severity, string> current in lizLists)
		{
			text = text + current.Value + Environment.NewLine;
		}
		switch (lizLists[0].Key)
		{
		case LicenseManager.Severity.Warn:
			lblMsg.Text = text;
			lblMsg.BackColor = Color.Yellow;
			lblMsg.ForeColor = Color.Black;
			return;
		case LicenseManager.Severity.Error:
			lblMsg.Text = text;
			lblMsg.BackColor = Color.Red;
			lblMsg.ForeColor = Color.Black;
			return;
		case LicenseManager.Severity.Fatal:
			lblMsg.Text = text;
			lblMsg.BackColor = Color.Black;
			lblMsg.ForeColor = Color.White;
			return;
		default:
			lblMsg.Text = text;
			lblMsg.BackColor = Color.LightGreen;
			lblMsg.ForeColor = Color.Black;
			return;
		}
	}
	public int CompareSeverity(KeyValuePair<LicenseManager.Severity, string> first, KeyValuePair<LicenseManager.Severity, string> second)
	{
		return first.Key.CompareTo(second.Key);
	}
	public static bool HasNetworkAdapter()
	{
		return LicenseManager.HasNetworkAdapterAtSpeed(0L);
	}
	/// <summary>
	/// Speed is in bits per second, so 0 accepts any speed. An adapter counts only if it is up, is
	/// neither loopback nor tunnel, and has no "Virtual" in its name or description.
	/// </summary>
	public static bool HasNetworkAdapterAtSpeed(long minBandWidth)
	{
		if (!NetworkInterface.GetIsNetworkAvailable())
		{
			return false;
		}
		NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
		for (int i = 0; i < allNetworkInterfaces.Length; i++)
		{
			NetworkInterface networkInterface = allNetworkInterfaces[i];
			if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel && networkInterface.Speed >= minBandWidth && networkInterface.Description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0 && networkInterface.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0 && !networkInterface.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}
    private List<KeyValuePair<Severity, string>> BuildExpiryMessages(Lizenz license)
	{
        List<KeyValuePair<Severity, string>> list = new List<KeyValuePair<LicenseManager.Severity, string>>();
		string text = string.Empty;
		DateTime expireDate = license.ExpireDate;
		DateTime today = DateTime.Today;
		// Measured from today's midnight, so an ExpireDate 2.5 days ahead gives totalDays 2.5 and
		// the text "2.5 Tagen".
		TimeSpan timeSpan = expireDate.Subtract(today);
		double totalDays = timeSpan.TotalDays;
		if (totalDays > 0.0 && totalDays < 30.0)
		{
			text = "Lizenz läuft in\r\n" + totalDays.ToString("0.#") + " Tagen ab!";
            list.Add(new KeyValuePair<Severity, string>(LicenseManager.Severity.Warn, text));
		}
		else if (totalDays <= 0.0 && totalDays > -30.0)
		{
			// The figure shown is 30 plus totalDays, so a license 10 days past its date shows 20.
			text = "Lizenz läuft bereits seit \r\n" + (30.0 + totalDays).ToString("0.#") + " Tagen ab!";
            list.Add(new KeyValuePair<Severity, string>(LicenseManager.Severity.Error, text));
		}
		else if (totalDays > 0.0 && totalDays >= 30.0)
		{
			text = "Lizenzstatus O.k.";
		}
		else if (totalDays <= -30.0)
		{
			text = "Lizenz ist bereits abgelaufen";
            list.Add(new KeyValuePair<Severity, string>(LicenseManager.Severity.Fatal, text));
		}
        return list;
	}
}
