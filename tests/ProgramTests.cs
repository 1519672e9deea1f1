/*
 * Runs the console installer helpers as child processes under Mono, pointing each one at a
 * temporary folder through a single environment variable, then checks what they left behind.
 * MONO_REGISTRY_PATH gives the uninstaller a file-backed registry whose keys are folders holding
 * values.xml. ProgramFiles gives the certificate helper an install folder containing a shell
 * script under the tool's file name that logs its arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

public class ConsoleProgramTests
{
	static int RunUnderMono(string exe, string variable, string value)
	{
		// The exe is resolved next to the test assembly and quoted, so a path with spaces is
		// passed as one argument.
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\"");
		start.UseShellExecute = false;
		start.EnvironmentVariables[variable] = value;
		// MONO_IOMAP=all lets Mono resolve file paths case-insensitively.
		start.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process p = Process.Start(start))
		{
			// A child process that hangs fails the test after 60 seconds instead of blocking it.
			Assert.True(p.WaitForExit(60000));
			return p.ExitCode;
		}
	}

	static string TempFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void UninstallerSetsDriverStartBackToDemand()
	{
		string registry = TempFolder();
		string services = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services");
		foreach (string key in new[] { "usbstor", "sffp_sd" })
		{
			Directory.CreateDirectory(Path.Combine(services, key));
			// Start begins at 4 in both keys, and the run must leave 3.
			File.WriteAllText(Path.Combine(services, key, "values.xml"), "<values><value name=\"Start\" type=\"int\">4</value></values>");
		}

		Assert.Equal(0, RunUnderMono("BelraDex.exe", "MONO_REGISTRY_PATH", registry));

		foreach (string key in new[] { "usbstor", "sffp_sd" })
			Assert.Equal("3", XDocument.Load(Path.Combine(services, key, "values.xml")).Root.Element("value").Value);
		// A service key that was absent beforehand must not be created.
		Assert.False(Directory.Exists(Path.Combine(services, "sffp_mmc")));
		Directory.Delete(registry, true);
	}

	[Fact]
	public void InstallerHelperRunsCertificateToolForBothInfFilesAndCleansUp()
	{
		string programFiles = TempFolder();
		string install = Path.Combine(programFiles, "MELRETOR", "Beldetro Lateo");
		string calls = Path.Combine(programFiles, "calls.txt");
		Directory.CreateDirectory(install);
		// The script appends its first argument to calls.txt, so each invocation leaves one line,
		// in call order.
		File.WriteAllText(Path.Combine(install, "certEx.exe"), "#!/bin/sh\nprintf '%s\\n' \"$1\" >> \"" + calls + "\"\n");
		Process.Start("chmod", "+x \"" + Path.Combine(install, "certEx.exe") + "\"").WaitForExit();

		Assert.Equal(0, RunUnderMono("installcertus.exe", "ProgramFiles", programFiles));

		string[] lines = File.ReadAllLines(calls);
		Assert.Equal(2, lines.Length);
		Assert.EndsWith("netsf.inf", lines[0]);
		Assert.EndsWith("netsf_m.inf", lines[1]);
		// The helper must delete its install.bat once it is done.
		Assert.Empty(Directory.GetFiles(install, "install.bat"));
		Directory.Delete(programFiles, true);
	}
}
