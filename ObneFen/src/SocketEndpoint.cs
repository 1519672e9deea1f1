/*
 * Describes one endpoint rule as a kind plus two addresses and two ports, and renders it as text.
 * Address kinds are labelled TCP and port kinds UDP. Single kinds print the first value followed
 * by a fixed wildcard suffix.
 */
using System.Windows.Forms;
using Microsoft.Win32;

using System.Linq;
using System.Net;

public sealed partial class SocketEndpoint
{
	public string FormatAddress(long address)
	{
		// Truncates to int, converts to network order and reinterprets the result as uint. On a
		// little-endian host, 0xC0A80001 prints as 192.168.0.1.
		return new IPAddress((uint)IPAddress.HostToNetworkOrder((int)address)).ToString();
	}
	public override string ToString()
	{
		SocketEndpoint.EndpointKind kind = this.Kind;
		if (kind == SocketEndpoint.EndpointKind.AddressRange)
		{
			return "TCP: " + this.FormatAddress(this.firstAddress) + ":" + this.FormatAddress(this.secondAddress);
		}
		if (kind == SocketEndpoint.EndpointKind.PortRange)
		{
			return string.Concat(new object[]
			{
				"UDP: ",
				this.firstPort,
				":",
				this.secondPort
			});
		}
		if (kind == SocketEndpoint.EndpointKind.SingleAddress)
		{
			return "TCP: " + this.FormatAddress(this.firstAddress) + ":" + char.ConvertFromUtf32(2 * 6 * 8) + "*";
		}
		// Any value outside the four declared kinds yields an empty string.
		if (kind != SocketEndpoint.EndpointKind.SinglePort)
		{
			return string.Empty;
		}
		return "UDP: " + this.firstPort + ":" + char.ConvertFromUtf32(3 << 1 << 3) + "*";
	}
	public long GetFirstAddress()
	{
		return this.firstAddress;
	}
	public void SetFirstAddress(long address)
	{
		this.firstAddress = address;
	}
	public long GetSecondAddress()
	{
		return this.secondAddress;
	}
	public void SetSecondAddress(long address)
	{
		this.secondAddress = address;
	}
	public ushort GetFirstPort()
	{
		return this.firstPort;
	}
	public void SetFirstPort(ushort port)
	{
		this.firstPort = port;
	}
	public ushort GetSecondPort()
	{
		return this.secondPort;
	}
	public void SetSecondPort(ushort port)
	{
		this.secondPort = port;
	}
	public SocketEndpoint.EndpointKind GetKind()
	{
		return this.Kind;
	}
	public void SetKind(SocketEndpoint.EndpointKind kind)
	{
		this.Kind = kind;
	}
	/// <summary>
	/// Public, and also reachable through GetKind and SetKind. It picks what ToString prints:
	/// AddressRange uses both addresses, PortRange both ports, and the single kinds only the first
	/// one.
	/// </summary>
	public SocketEndpoint.EndpointKind Kind;
	private long firstAddress;
	private long secondAddress;
	private ushort firstPort;
	private ushort secondPort;

	public enum EndpointKind
	{
		SingleAddress,
		AddressRange,
		SinglePort,
		PortRange
	}
}
