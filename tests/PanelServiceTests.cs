/*
 * Runs the panel's GroupManager and LicenseManager against the real BeldetroService over loopback,
 * and drives two WinForms dialogs through their named controls. Each service test seeds or
 * redirects shared state (the static service Config, the ProgramFiles variable), starts
 * Service.Serve on a background task behind a listener on LicenseTools.ClPort, and stops that
 * listener in finally so the next test can bind the same port. The form tests show a dialog, type
 * into text boxes found by name, and read the result after a simulated OK click.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Shared;
using Xunit;

public class PanelServiceTests
{
	[Fact]
	public void PanelFetchesAndSynchronizesConfigWithTheService()
	{
		// Config is static on the service, so this replaces whatever an earlier test left there
		// and the panel starts from a single computer in the isolation group.
		BeldetroService.Service.Config = new VolleConfig();
		BeldetroService.Service.Config.AddComputerToGroup(new Computer("aa") { hostname = "pc-anna", ip = "10.0.0.1" }, Group.IsolationGroupName);
		// ClPort is fixed, so only one test at a time can bind it, and the listener must be
		// stopped before the next test starts.
		TcpListener listener = new TcpListener(IPAddress.Loopback, LicenseTools.ClPort);
		listener.Start();
		Task.Run(() => BeldetroService.Service.Serve(listener));
		GroupManager panel = new GroupManager();
		try
		{
			// Before a config is fetched there is nothing to push, with or without edits.
			Assert.False(panel.Synchronize(string.Empty));
			panel.CreateGroup("Labor", string.Empty);
			Assert.False(panel.Synchronize(string.Empty));
			// An empty address reaches the loopback service here, just as the explicit loopback
			// address does for the second manager below.
			Assert.True(panel.Connect(string.Empty));
			Assert.Equal(Group.IsolationGroupName, panel.FindComputer("aa").GroupName);

			panel.CreateGroup("Buero", string.Empty);
			panel.AddOrUpdateComputer("bb", "10.0.0.2", "pc-bert", "", "");
			panel.MoveComputer("aa", "Buero");
			// One Synchronize call pushes the new group, the new computer and the move. A fresh
			// manager then fetches them back, which shows they were stored by the service and not
			// only in this panel.
			Assert.True(panel.Synchronize(string.Empty));

			GroupManager second = new GroupManager();
			Assert.True(second.Connect("127.0.0.1"));
			Assert.Equal("Buero", second.FindComputer("aa").GroupName);
			// A computer added without a group name lands in the default group.
			Assert.Equal(Group.DefaultGroupName, second.FindComputer("bb").GroupName);
		}
		finally { listener.Stop(); }

		VolleConfig lastGood = panel.ActiveConfig;
		// With the listener stopped the fetch fails, and the panel keeps the same config instance
		// and its edits instead of clearing them.
		Assert.False(panel.Connect(string.Empty));
		Assert.Same(lastGood, panel.ActiveConfig);
		Assert.Equal("Buero", panel.FindComputer("aa").GroupName);
	}

	[Fact]
	public void LicenceSentToTheServiceIsLoadedBackByTheLicenseManager()
	{
		// Kept so that finally can restore the real value after the licence files have been
		// written under the redirected folder.
		string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(folder, "MELRETOR", "Beldetro Lateo"));
		Environment.SetEnvironmentVariable("ProgramFiles", folder);
		TcpListener listener = new TcpListener(IPAddress.Loopback, LicenseTools.ClPort);
		listener.Start();
		Task.Run(() => BeldetroService.Service.Serve(listener));
		try
		{
			DateTime date = new DateTime(2026, 12, 1);
			Lizenz licence = new Lizenz { Customer = "Test AG", MaxUser = 5, ExpireDate = date.AddYears(1) };
			// The licence date and this machine's hardware id are sent with the licence, and the
			// date is read back below as LicenseDate.
			Assert.True(LicenseTools.Send("localhost", licence, date, HardwareIdProvider.GetHardwareId()));
			// The service serves one connection at a time: once a config comes back, both are written.
			Assert.True(new GroupManager().Connect(string.Empty));

			LicenseManager manager = new LicenseManager();
			manager.Load();
			Assert.Equal("Test AG", manager.License.Customer);
			Assert.Equal(date, manager.LicenseDate);
		}
		finally
		{
			listener.Stop();
			Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
			Directory.Delete(folder, true);
		}
	}
}

public class PanelFormTests
{
	/// <summary>
	/// Searches child controls recursively and takes the first match; a name with no match throws
	/// when indexing the empty array.
	/// </summary>
	static T Find<T>(Form form, string name) where T : Control
	{
		return (T)form.Controls.Find(name, true)[0];
	}

	[Fact]
	public void AddressFilterFormBuildsFiltersFromItsFields()
	{
		using (AddressFilterForm form = new AddressFilterForm())
		{
			// The status label updates on every text change, so asserting right after setting Text
			// checks the dialog's live validation.
			form.Show();
			Find<TextBox>(form, "txtIPFrom").Text = "10.0.0.1";
			Assert.Equal("Set single address rule for 10.0.0.1", form.statusLabel.Text);
			Find<Button>(form, "btnOK").PerformClick();
			Assert.Equal(SocketEndpoint.EndpointKind.SingleAddress, form.Filter.Kind);
			Assert.Equal(0x0A000001, form.Filter.GetFirstAddress());

			// The same dialog is shown again, and its earlier field values stay until they are
			// overwritten.
			form.Show();
			Find<TextBox>(form, "txtIPFrom").Text = "10.0.0.9";
			Find<TextBox>(form, "txtIPTo").Text = "10.0.0.1";
			// A descending address range disables OK until the second address is raised.
			Assert.Equal("First IP Address larger than second", form.statusLabel.Text);
			Assert.False(Find<Button>(form, "btnOK").Enabled);
			Find<TextBox>(form, "txtIPTo").Text = "10.0.0.20";
			Find<Button>(form, "btnOK").PerformClick();
			Assert.Equal("TCP: 10.0.0.9:10.0.0.20", form.Filter.ToString());

			form.Show();

			// With both address fields empty, the dialog builds a port range filter instead.
			Find<TextBox>(form, "txtIPFrom").Text = "";
			Find<TextBox>(form, "txtIPTo").Text = "";
			Find<TextBox>(form, "txtPortFrom").Text = "1000";
			Find<TextBox>(form, "txtPortTo").Text = "2000";
			Assert.Equal("Set portrange from 1000 to 2000", form.statusLabel.Text);
			Find<Button>(form, "btnOK").PerformClick();
			Assert.Equal(SocketEndpoint.EndpointKind.PortRange, form.Filter.Kind);
			Assert.Equal(2000, form.Filter.GetSecondPort());
		}
	}

	[Fact]
	public void LicenceViewWithoutLicenceShowsNoLicenceMessageOnSalmon()
	{
		using (LicenseViewForm form = new LicenseViewForm())
		{
			// A LicenseManager that was never loaded has no licence, and that is the case the view
			// has to show.
			form.SetLicenseData(new LicenseManager());
			form.Show();
			Assert.Null(form.GetLicenseData().License);
			TextBox messages = Find<TextBox>(form, "555715998");
			Assert.Equal("555715202", messages.Text);
			Assert.Equal(Color.Salmon, messages.BackColor);
		}
	}
}
