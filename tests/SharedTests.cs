/*
 * Covers the shared model and helper classes: VolleConfig with its groups and computers,
 * InstrumentedList, Groupconfig exceptions, Encryption, and LicenseTools file, stream and network
 * I/O. The assembly attribute turns off parallel runs for the whole test assembly. Tests in other
 * classes set the static BeldetroService.Service.Config, change ProgramFiles or bind the fixed
 * LicenseTools.ClPort, so running them in parallel would make them collide. The network tests here
 * set up their own loopback listener or UDP client instead of a service.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigModelTests
{
	[Fact]
	public void NewConfigHoldsDefaultThenLockedDownIsolationGroup()
	{
		VolleConfig config = new VolleConfig();
		// FindAll with an always-true predicate copies every group, so their order can be checked.
		Group[] groups = config.Groups.FindAll(g => true).ToArray();
		// A new config holds exactly two groups: the default group first, then the isolation
		// group.
		Assert.Equal(new[] { Group.DefaultGroupName, Group.IsolationGroupName }, Array.ConvertAll(groups, g => g.groupname));
		Assert.Equal(Groupconfig.massstorage.open, groups[0].conf.USBMode);
		Groupconfig locked = groups[1].conf;
		// The isolation group blocks CDs, encrypts network traffic and locks USB storage, while
		// the default group leaves USB open.
		Assert.True(locked.EnableCDBlocking && locked.EnableNetworkEncryption);
		Assert.Equal(Groupconfig.massstorage.locked, locked.USBMode);
	}

	[Fact]
	public void CloneKeepsGroupsAndAdvancedSettings()
	{
		VolleConfig config = new VolleConfig();
		((AdvConfigV0)config.GetAdvConfig().getAdvObj()).SetPass("hash");
		VolleConfig clone = config.Clone();
		Assert.Equal("hash", ((AdvConfigV0)clone.GetAdvConfig().getAdvObj()).getPw());
		Assert.Equal(Groupconfig.massstorage.locked, clone.Groups.Find(Group.IsolationGroupName).conf.USBMode);
	}

	[Fact]
	public void ComputerIsAddedFoundMovedAndRemovedByMac()
	{
		VolleConfig config = new VolleConfig();
		Assert.True(config.AddComputerToGroup(new Computer("aa") { hostname = "pc1" }, Group.DefaultGroupName));
		// Adding to a group that does not exist fails and adds nothing.
		Assert.False(config.AddComputerToGroup(new Computer("bb"), "nope"));
		Assert.Equal("pc1", config.FindComputer("aa").hostname);

		// A move to an unknown group fails and leaves the computer where it was.
		Assert.False(config.MoveComputerToGroup("aa", "nope"));
		Assert.Equal(Group.DefaultGroupName, config.FindGroupnameOfComputer("aa"));

		Assert.True(config.MoveComputerToGroup("aa", Group.IsolationGroupName));
		Assert.Equal(Group.IsolationGroupName, config.FindGroupnameOfComputer("aa"));
		// Moving takes the computer out of its old group.
		Assert.Equal(0, config.Groups.Find(Group.DefaultGroupName).Computers.Count);

		Assert.True(config.RemoveComputer("aa"));
		Assert.False(config.ContainsComputer("aa"));
		// Removing a MAC that is already gone returns false.
		Assert.False(config.RemoveComputer("aa"));
	}

	[Fact]
	public void ListStoresClonesButFindByKeyGivesStoredInstance()
	{
		InstrumentedList<Computer> list = new InstrumentedList<Computer>();
		Computer c = new Computer("aa");
		list.Add(c);
		// A second computer with the same key is ignored, so Count stays 1.
		list.Add(new Computer("aa"));
		// Add stored a copy, so changing the caller's object afterwards does not reach the list.
		c.hostname = "changed";
		Assert.Equal(1, list.Count);
		Assert.Equal("", list.Find("aa").hostname);

		// Find by key returns the stored instance, so edits made through it persist.
		list.Find("aa").hostname = "kept";
		Assert.Equal("kept", list.Find("aa").hostname);
		// FindLast with a predicate returns a copy, so edits made through it are lost.
		list.FindLast(x => true).hostname = "lost";
		Assert.Equal("kept", list.Find("aa").hostname);
	}
}

public class GroupSettingsTests
{
	[Fact]
	public void ExceptionsAreDedupedAndSplitByKind()
	{
		Groupconfig conf = new Groupconfig();
		conf.AddIPException(new PortException(80));
		// PortException(80) and PortRangeException(80, 80) count as the same exception, while
		// IPAddressException(80) is a different kind. Of the five adds, four remain.
		conf.AddIPException(new PortRangeException(80, 80));
		conf.AddIPException(new PortRangeException(1000, 2000));
		conf.AddIPException(new IPAddressException(80));
		conf.AddIPException(new IPRangeException(1, 5));
		Assert.Equal(4, conf.IPExceptionList.Count);
		Assert.Equal(new[] { 80 }, conf.ports);
		Assert.Equal(new[] { 1000 }, conf.pra);
		Assert.Equal(new[] { 2000 }, conf.prb);
		Assert.Equal(new[] { 80 }, conf.ips);
		Assert.Equal(new[] { 1 }, conf.ipra);
		Assert.Equal(new[] { 5 }, conf.iprb);
	}

	[Fact]
	public void CopiesAreDeep()
	{
		Group g = new Group("x");
		g.conf.AddIPException(new PortException(80));
		g.Computers.Add(new Computer("aa"));
		// Clone copies the exception list, the settings and the computer list, so changing the
		// copy leaves the original untouched.
		Group copy = (Group)g.Clone();
		copy.conf.ClearIPExceptions();
		copy.conf.USBMode = Groupconfig.massstorage.crypted;
		copy.Computers.Find("aa").hostname = "other";
		Assert.Single(g.conf.IPExceptionList);
		Assert.Equal(Groupconfig.massstorage.open, g.conf.USBMode);
		Assert.Equal("", g.Computers.Find("aa").hostname);
		// A copy is equal to the original, so a hash set takes it for the same group.
		Assert.Contains(copy, new System.Collections.Generic.HashSet<Group> { g });
	}

	[Fact]
	public void IpExceptionPrintsDottedAddress()
	{
		// The integer holds the first octet in its high byte.
		Assert.Equal("IPAddressException: 10.0.0.1", new IPAddressException(0x0A000001).ToString());
		Assert.Equal("IPRangeException: 10.0.0.1-10.0.0.9", new IPRangeException(0x0A000001, 0x0A000009).ToString());
	}
}

public class EncryptionTests
{
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void RoundTrips(bool salting)
	{
		// Both salted and unsalted modes must round-trip strings, byte arrays and serialized
		// objects.
		string cipher = Encryption.EncryptString("Hallo Welt", "pw", salting);
		Assert.Equal("Hallo Welt", Encryption.DecryptString(cipher, "pw", salting));
		byte[] data = { 1, 2, 3, 4, 5 };
		Assert.Equal(data, Encryption.DecryptData(Encryption.EncryptData(data, "pw", salting), "pw", salting));
		Encryption e = new Encryption();
		Lizenz back = (Lizenz)e.DecryptObjectString(e.EncryptObjectToString(new Lizenz { code = "42" }, "pw", salting), "pw", salting);
		Assert.Equal("42", back.code);
	}

	[Fact]
	public void SaltedCipherDiffersEachTime()
	{
		// With salting, encrypting the same text twice gives different ciphertext.
		Assert.NotEqual(Encryption.EncryptString("x", "pw", true), Encryption.EncryptString("x", "pw", true));
	}

	[Fact]
	public void WrongPasswordDoesNotGiveTextBack()
	{
		string cipher = Encryption.EncryptString("Hallo Welt", "pw");
		string back = null;
		// A wrong password may throw or may return other text; either passes as long as the
		// original text does not come back.
		try { back = Encryption.DecryptString(cipher, "other"); }
		catch (CryptographicException) { }
		Assert.NotEqual("Hallo Welt", back);
	}
}

public class LicenseToolsTests
{
	static Lizenz Licence()
	{
		return new Lizenz { code = "123", Customer = "Test AG", MaxUser = 5, Aktiv = true, ExpireDate = new DateTime(2030, 1, 1) };
	}

	[Fact]
	public void ObjectSentSecureIsReceived()
	{
		MemoryStream ms = new MemoryStream();
		Assert.True(LicenseTools.ObjectSendSecure(ms, Licence(), "pw"));
		// Rewinds so that reading starts at the bytes just written.
		ms.Position = 0;
		Assert.Equal("123", ((Lizenz)LicenseTools.ObjectReceiveSecure(ms, "pw")).code);
	}

	[Fact]
	public void LicenceFileLoadsOnlyWithItsPassword()
	{
		string file = Path.GetTempFileName();
		try
		{
			Assert.True(LicenseTools.Save(Licence(), "test-pw", file));
			// Compared through ToString rather than by reference.
			Assert.Equal(Licence().ToString(), LicenseTools.Load("test-pw", file).ToString());
			Assert.Null(LicenseTools.Load("other", file));
			// A missing file gives null, just as a wrong password does.
			Assert.Null(LicenseTools.Load("test-pw", file + ".missing"));
		}
		finally { File.Delete(file); }
	}

	[Fact]
	public void LicenceDateRoundTrips()
	{
		string file = Path.GetTempFileName();
		try
		{
			DateTime date = new DateTime(2026, 12, 13, 10, 0, 0);
			Assert.True(LicenseTools.SaveLizDate(date, "pw", file));
			Assert.Equal(date, LicenseTools.LoadLizDate("pw", file));
			// The date file also loads only with its own password.
			Assert.Null(LicenseTools.LoadLizDate("other", file));
		}
		finally { File.Delete(file); }
	}

	[Fact]
	public void SendDeliversLicenceAsGroupEvent()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, LicenseTools.ClPort);
		listener.Start();
		try
		{
			// Accepts one connection on ClPort and decrypts a single GroupEvent with the same
			// password.
			Task<GroupEvent> received = Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
					return (GroupEvent)LicenseTools.ObjectReceiveSecure(client.GetStream(), "pw");
			});
			Assert.True(LicenseTools.Send("127.0.0.1", Licence(), "pw"));
			Assert.True(received.Wait(10000));
			// The licence arrives wrapped as a sendliz event, with the licence as its data.
			Assert.Equal(gevent.sendliz, received.Result.evnt);
			Assert.Equal("123", ((Lizenz)received.Result.data).code);
		}
		finally { listener.Stop(); }
		// With the listener stopped, Send reports failure instead of throwing.
		Assert.False(LicenseTools.Send("127.0.0.1", Licence(), "pw"));
	}

	[Fact]
	public void SendUdpReachesLoopbackClient()
	{
		// Port 0 lets the system choose the port, which is then read back for SendUdp.
		using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
		{
			int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
			Assert.True(LicenseTools.SendUdp("127.0.0.1", port, new byte[] { 7, 8 }));
			IPEndPoint from = null;
			Assert.Equal(new byte[] { 7, 8 }, receiver.Receive(ref from));
		}
	}
}
