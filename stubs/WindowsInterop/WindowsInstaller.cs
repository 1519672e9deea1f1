// Stand-in for the COM interop type of Windows Installer (WindowsInstaller.Installer), which
// Windows itself provides and no package serves: only the member that installcert.cs calls.
namespace WindowsInstaller
{
	public interface Installer
	{
		void InstallProduct(string PackagePath, string PropertyValues);
	}
}
