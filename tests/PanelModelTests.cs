/*
 * Unit tests for the panel's model classes, driven only through their public members. GroupManager
 * is checked for groups, computers, search, staged group edits and a round trip through
 * VolleConfig. LicenseManager is checked for the messages and label colours it derives from a
 * licence and a user count, and SocketEndpoint for its text form per kind. Each test builds its
 * own objects, so no state is shared between tests. The WithComputers helper gives several
 * GroupManager tests the same start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Shared;
using Xunit;

public class GroupManagerTests
{
	static string[] Names(GroupManager gm)
	{
		return Array.ConvertAll(gm.GroupEntries, g => g.Name);
	}

	/// <summary>
	/// Fixture state: "aa" stays in the default group and "bb" is moved into the new "Buero" group,
	/// one computer in each, which the count assertions below depend on.
	/// </summary>
	static GroupManager WithComputers()
	{
		GroupManager gm = new GroupManager();
		gm.CreateGroup("Buero", string.Empty);
		gm.AddOrUpdateComputer("aa", "10.0.0.1", "pc-anna", "Chef", "");
		gm.AddOrUpdateComputer("bb", "10.0.0.2", "pc-bert", "", "");
		gm.MoveComputer("bb", "Buero");
		return gm;
	}

	[Fact]
	public void NewManagerHoldsDefaultAndIsolationGroup()
	{
		Assert.Equal(new[] { Group.DefaultGroupName, Group.IsolationGroupName }, Names(new GroupManager()));
	}

	[Fact]
	public void CreateGroupCopiesTemplateSettings()
	{
		GroupManager gm = new GroupManager();
		Assert.True(gm.CreateGroup("Labor", Group.IsolationGroupName));
		// The second name differs only in case and is expected to be refused, so group names clash
		// regardless of case.
		Assert.False(gm.CreateGroup("labor", string.Empty));
		Groupconfig conf = gm.FindGroup("Labor").Group.conf;
		Assert.Equal(Groupconfig.massstorage.locked, conf.USBMode);
		// NotSame asserts the template's settings were copied rather than shared, so editing
		// "Labor" cannot alter the isolation group.
		Assert.NotSame(gm.FindGroup(Group.IsolationGroupName).Group.conf, conf);
	}

	[Fact]
	public void AddOrUpdateComputerAddsToDefaultGroupAndUpdatesInPlace()
	{
		GroupManager gm = WithComputers();
		Assert.Equal(Group.DefaultGroupName, gm.FindComputer("aa").GroupName);
		ComputerEntry entry = gm.FindComputer("bb");
		Assert.True(gm.AddOrUpdateComputer("bb", "10.0.0.9", "pc-neu", "Notiz", "Raum 2"));
		// Same asserts the existing entry object is updated in place, and the group membership
		// ("Buero") survives the update.
		Assert.Same(entry, gm.FindComputer("bb"));
		Assert.Equal("10.0.0.9", entry.Computer.ip);
		Assert.Equal("Raum 2", entry.Description);
		Assert.Equal("Buero", entry.GroupName);
		// A new MAC given an empty address is expected to be refused.
		Assert.False(gm.AddOrUpdateComputer("cc", "", "pc", "", ""));
	}

	[Fact]
	public void MoveComputerKeepsCountsInStep()
	{
		GroupManager gm = WithComputers();
		Assert.Equal(1, gm.FindGroup(Group.DefaultGroupName).ComputerCount);
		Assert.Equal(1, gm.FindGroup("Buero").ComputerCount);
		Assert.True(gm.MoveComputer("aa", "Buero"));
		Assert.Equal(0, gm.FindGroup(Group.DefaultGroupName).ComputerCount);
		Assert.Equal(2, gm.FindGroup("Buero").ComputerCount);
		// A move to an unknown group fails and must leave the counts as they were, with "Buero"
		// still at 2.
		Assert.False(gm.MoveComputer("aa", "nope"));
		Assert.Equal(2, gm.FindGroup("Buero").ComputerCount);
	}

	[Fact]
	public void RenameGroupCarriesMembersAndKeepsOrder()
	{
		GroupManager gm = WithComputers();
		Assert.True(gm.RenameGroup("Buero", "Zentrale"));
		// The renamed group keeps its place after the two built-in groups, and both the entry's
		// group name and Group.groupname follow the new name.
		Assert.Equal(new[] { Group.DefaultGroupName, Group.IsolationGroupName, "Zentrale" }, Names(gm));
		Assert.Equal("Zentrale", gm.FindComputer("bb").GroupName);
		Assert.Equal("Zentrale", gm.FindGroup("Zentrale").Group.groupname);
		// Renaming onto an existing built-in name is refused.
		Assert.False(gm.RenameGroup("Zentrale", Group.DefaultGroupName));
	}

	[Fact]
	public void RemoveGroupMovesMembersToIsolationAndRefusesBuiltIns()
	{
		GroupManager gm = WithComputers();
		Assert.False(gm.RemoveGroup(Group.DefaultGroupName));
		Assert.False(gm.RemoveGroup(Group.IsolationGroupName));
		Assert.True(gm.RemoveGroup("Buero"));
		Assert.False(gm.GroupExists("Buero"));
		Assert.Equal(Group.IsolationGroupName, gm.FindComputer("bb").GroupName);
		Assert.Equal(1, gm.FindGroup(Group.IsolationGroupName).ComputerCount);
	}

	[Fact]
	public void DetachComputerDeletesFromBuiltInAndMovesElsewhere()
	{
		GroupManager gm = WithComputers();
		// Detaching takes two steps for "bb": from a custom group it moves to isolation, and a
		// second detach from there deletes it. "aa", in the default group, is deleted at once.
		Assert.True(gm.DetachComputer("bb"));
		Assert.Equal(Group.IsolationGroupName, gm.FindComputer("bb").GroupName);
		Assert.True(gm.DetachComputer("bb"));
		Assert.Null(gm.FindComputer("bb"));
		Assert.True(gm.DetachComputer("aa"));
		Assert.Empty(gm.ComputerEntries);
		Assert.Equal(0, gm.FindGroup(Group.DefaultGroupName).ComputerCount);
	}

	[Fact]
	public void SearchNeedsEveryWordInSomeChosenField()
	{
		GroupManager gm = WithComputers();
		Assert.Equal(new[] { "bb" }, Array.ConvertAll(gm.SearchComputers("BERT buero", true, false, true, false), c => c.Mac));
		Assert.Null(gm.SearchComputers("bert 10.0.0.2", true, false, true, false));
		Assert.Equal(2, gm.SearchComputers("10.0.0", false, true, false, false).Length);
		// An empty query returns the entry array itself, while a query with no hits returns null
		// rather than an empty array.
		Assert.Same(gm.ComputerEntries, gm.SearchComputers("", true, false, false, false));
		Assert.Null(gm.SearchComputers("pc", false, false, false, true));
	}

	[Fact]
	public void GroupEditIsCommittedOrCancelled()
	{
		GroupManager gm = new GroupManager();
		Assert.True(gm.BeginGroupEdit(Group.DefaultGroupName));
		Assert.False(gm.BeginGroupEdit(Group.IsolationGroupName));
		// EditingConfig is a working copy, so the group's own conf stays unchanged until the
		// commit.
		gm.EditingConfig.EnableCDBlocking = true;
		Assert.False(gm.FindGroup(Group.DefaultGroupName).Group.conf.EnableCDBlocking);
		// A commit naming another group fails, while an empty name commits the group being edited.
		Assert.False(gm.CommitGroupEdit(Group.IsolationGroupName));
		Assert.True(gm.CommitGroupEdit(string.Empty));
		Assert.True(gm.FindGroup(Group.DefaultGroupName).Group.conf.EnableCDBlocking);

		Assert.True(gm.BeginGroupEdit(Group.DefaultGroupName));
		gm.EditingConfig.EnableCDBlocking = false;
		// Cancelling drops the change, so the value committed earlier (true) remains and
		// EditingGroup is cleared.
		Assert.True(gm.CancelGroupEdit(Group.DefaultGroupName));
		Assert.True(gm.FindGroup(Group.DefaultGroupName).Group.conf.EnableCDBlocking);
		Assert.Null(gm.EditingGroup);
	}

	[Fact]
	public void BuiltConfigLoadsBackWithSameGroupsAndMembers()
	{
		GroupManager gm = WithComputers();
		gm.ActiveConfig = new VolleConfig();
		VolleConfig config = gm.BuildConfig();
		Assert.Equal("Buero", config.FindGroupnameOfComputer("bb"));

		GroupManager other = new GroupManager();
		Assert.True(other.LoadConfig(config));
		Assert.Equal(Names(gm), Names(other));
		Assert.Equal("Buero", other.FindComputer("bb").GroupName);
		Assert.Equal("pc-anna", other.FindComputer("aa").Computer.hostname);
		Assert.Equal(1, other.FindGroup("Buero").ComputerCount);
	}
}

public class LicenseManagerTests
{
	/// <summary>
	/// The licence expires daysLeft days from today, so a negative value gives an already expired
	/// licence.
	/// </summary>
	static LicenseManager Manager(int maxUser, bool active, int daysLeft)
	{
		LicenseManager lm = new LicenseManager();
		lm.License = new Lizenz { MaxUser = maxUser, Aktiv = active, Customer = "Test AG", ExpireDate = DateTime.Today.AddDays(daysLeft) };
		return lm;
	}

	static LicenseManager.Severity[] Severities(LicenseManager lm)
	{
		return lm.BuildMessages(lm.License).ConvertAll(m => m.Key).ToArray();
	}

	[Fact]
	public void MessagesForUsersActivationAndExpiryWindows()
	{
		// With MaxUser 5: 60 days left gives no message, 6 users an Error, an inactive licence a
		// Fatal, 10 days left a Warn, 10 days past expiry an Error and 40 days past a Fatal.
		Assert.Empty(Severities(Manager(5, true, 60)));
		LicenseManager crowded = Manager(5, true, 60);
		crowded.UserCount = 6;
		Assert.Equal(new[] { LicenseManager.Severity.Error }, Severities(crowded));
		Assert.Equal(new[] { LicenseManager.Severity.Fatal }, Severities(Manager(5, false, 60)));
		Assert.Equal(new[] { LicenseManager.Severity.Warn }, Severities(Manager(5, true, 10)));
		Assert.Equal(new[] { LicenseManager.Severity.Error }, Severities(Manager(5, true, -10)));
		Assert.Equal(new[] { LicenseManager.Severity.Fatal }, Severities(Manager(5, true, -40)));
	}

	[Fact]
	public void OnlyErrorsAndFatalsAreCritical()
	{
		LicenseManager lm = new LicenseManager();
		var warn = new KeyValuePair<LicenseManager.Severity, string>(LicenseManager.Severity.Warn, "w");
		var error = new KeyValuePair<LicenseManager.Severity, string>(LicenseManager.Severity.Error, "e");
		Assert.False(lm.HasCriticalMessage(new List<KeyValuePair<LicenseManager.Severity, string>>()));
		Assert.False(lm.HasCriticalMessage(new List<KeyValuePair<LicenseManager.Severity, string>> { warn }));
		Assert.True(lm.HasCriticalMessage(new List<KeyValuePair<LicenseManager.Severity, string>> { warn, error }));
	}

	[Theory]
	[InlineData(60, 0, "LightGreen", "Black")]
	[InlineData(10, 0, "Yellow", "Black")]
	[InlineData(-10, 0, "Red", "Black")]
	[InlineData(60, 9, "Red", "Black")]
	[InlineData(-40, 0, "Black", "White")]
	public void ShowStatusColoursTheLabelByWorstMessage(int daysLeft, int users, string back, string fore)
	{
		// The worst message sets the colours: none gives LightGreen, Warn gives Yellow, Error
		// gives Red (also for 9 users over a limit of 5), and Fatal gives White on Black.
		LicenseManager lm = Manager(5, true, daysLeft);
		lm.UserCount = users;
		Label label = new Label();
		lm.ShowStatus(label, lm.BuildMessages(lm.License));
		Assert.Equal(Color.FromName(back), label.BackColor);
		Assert.Equal(Color.FromName(fore), label.ForeColor);
		Assert.NotEqual("", label.Text);
	}
}

public class SocketEndpointTests
{
	[Fact]
	public void ToStringNamesEachKind()
	{
		// Range kinds print both values, with "TCP" for addresses and "UDP" for ports. Single
		// kinds end with "*", and SinglePort shows 0 where PortRange showed the second port, 90.
		SocketEndpoint e = new SocketEndpoint();
		e.SetFirstAddress(0x7F000001);
		e.SetSecondAddress(0x7F000002);
		e.SetFirstPort(80);
		e.SetSecondPort(90);
		e.Kind = SocketEndpoint.EndpointKind.AddressRange;
		Assert.Equal("TCP: 127.0.0.1:127.0.0.2", e.ToString());
		e.Kind = SocketEndpoint.EndpointKind.PortRange;
		Assert.Equal("UDP: 80:90", e.ToString());
		e.Kind = SocketEndpoint.EndpointKind.SingleAddress;
		Assert.StartsWith("TCP: 127.0.0.1:", e.ToString());
		Assert.EndsWith("*", e.ToString());
		e.Kind = SocketEndpoint.EndpointKind.SinglePort;
		Assert.Equal("UDP: 80:0*", e.ToString());
	}
}
