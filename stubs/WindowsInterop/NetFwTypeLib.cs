// Stand-in for the COM interop types of the Windows firewall (NetFwTypeLib), which Windows itself
// provides and no package serves: only the members that installcert.cs calls. The COM objects
// behind them exist only on Windows.
namespace NetFwTypeLib
{
	public enum NET_FW_SCOPE_
	{
		NET_FW_SCOPE_ALL = 0
	}

	public enum NET_FW_IP_VERSION_
	{
		NET_FW_IP_VERSION_ANY = 2
	}

	public interface INetFwAuthorizedApplication
	{
		string Name { get; set; }
		string ProcessImageFileName { get; set; }
		NET_FW_SCOPE_ Scope { get; set; }
		NET_FW_IP_VERSION_ IpVersion { get; set; }
		bool Enabled { get; set; }
	}

	public interface INetFwAuthorizedApplications
	{
		void Add(INetFwAuthorizedApplication app);
	}

	public interface INetFwProfile
	{
		INetFwAuthorizedApplications AuthorizedApplications { get; }
	}

	public interface INetFwPolicy
	{
		INetFwProfile CurrentProfile { get; }
	}

	public interface INetFwMgr
	{
		INetFwPolicy LocalPolicy { get; }
	}
}
