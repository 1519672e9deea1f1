/*
 * Checks the driver message classes and the message server that carries them. Each message is
 * built from model objects, turned into bytes with GetBytes and parsed back through its byte-array
 * constructor, so the tests compare what survives that round trip. BeldetroDrvCryptMsg wraps an
 * inner message and a nonce with encryption and a signature, using a BeldetroKeyField that both
 * sides build from the same table. MessageServerTests start a BeldetroMessageServer on a
 * "TCP:host:port" or "PIPE:name" address, register callbacks per MsgType, and talk to it through
 * BeldetroDrvReq.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared;
using Xunit;

public class DriverMessageTests
{
	/// <summary>
	/// Fills 64 bytes from a fixed formula, so every call yields an equal key field and the sender
	/// and receiver can each build their own.
	/// </summary>
	internal static BeldetroKeyField Keys()
	{
		byte[] data = new byte[64];
		for (int i = 0; i < data.Length; i++)
			data[i] = (byte)(i * 7 + 3);
		return new BeldetroKeyField(data);
	}

	[Fact]
	public void NetConfigCarriesModeAddressesAndPorts()
	{
		Groupconfig conf = new Groupconfig();
		conf.EnableNetworkEncryption = true;
		conf.AddIPException(new IPAddressException(0x0A000001));
		conf.AddIPException(new IPRangeException(0x0A000002, 0x0A000009));
		conf.AddIPException(new PortException(40000));
		conf.AddIPException(new PortRangeException(1000, 50000));
		BeldetroDrvNetConfig sent = new BeldetroDrvNetConfig(conf);
		Assert.True(sent.IsValid());

		// After parsing, each exception kind ends up in its own array, with range starts and range
		// ends held in parallel arrays.
		BeldetroDrvNetConfig parsed = new BeldetroDrvNetConfig(sent.GetBytes());
		Assert.True(parsed.IsValid());
		// NetMode is 1 when network encryption is enabled.
		Assert.Equal(1, parsed.NetMode);
		Assert.Equal(new[] { 0x0A000001 }, parsed.Config.ips);
		Assert.Equal(new[] { 0x0A000002 }, parsed.Config.ipra);
		Assert.Equal(new[] { 0x0A000009 }, parsed.Config.iprb);
		Assert.Equal(new[] { 40000 }, parsed.Config.ports);
		Assert.Equal(new[] { 1000 }, parsed.Config.pra);
		Assert.Equal(new[] { 50000 }, parsed.Config.prb);
	}

	[Theory]
	[InlineData(Groupconfig.massstorage.open)]
	[InlineData(Groupconfig.massstorage.locked)]
	[InlineData(Groupconfig.massstorage.crypted)]
	public void FsConfigCarriesUsbMode(Groupconfig.massstorage mode)
	{
		// Builds, serializes and parses in one expression, once for each USB mode.
		BeldetroDrvFsConfig parsed = new BeldetroDrvFsConfig(new BeldetroDrvFsConfig(new Groupconfig { USBMode = mode }).GetBytes());
		Assert.True(parsed.IsValid());
		Assert.Equal(mode, parsed.Config.USBMode);
	}

	[Fact]
	public void LicenceKeepsLastTenDigitsMaxUserAndYearInStepsOf64()
	{
		Lizenz liz = new Lizenz { code = "991234567890", MaxUser = 25, Aktiv = true, ExpireDate = new DateTime(2030, 6, 1) };
		BeldetroDrvLiz parsed = new BeldetroDrvLiz(new BeldetroDrvLiz(liz).GetBytes());
		Assert.True(parsed.IsValid());
		// Only the last ten of the twelve digits survive, so the code comes back without its
		// leading two.
		Assert.Equal("1234567890", parsed.Lizenz.code);
		Assert.Equal(25, parsed.Lizenz.MaxUser);
		Assert.True(parsed.Lizenz.Aktiv);
		Assert.Equal(new DateTime(1984, 12, 31), parsed.Lizenz.ExpireDate);
	}

	[Fact]
	public void ParsedActionRejectsDebugActions()
	{
		Assert.True(new BeldetroDrvAction(new BeldetroDrvAction(BeldetroDrvAction.Action.Reload).GetBytes()).IsValid());
		BeldetroDrvAction debug = new BeldetroDrvAction(BeldetroDrvAction.Action.DebugShowStatus);
		Assert.True(debug.IsValid());
		// A debug action is valid when it is built, but its bytes are refused when parsed.
		Assert.False(new BeldetroDrvAction(debug.GetBytes()).valid);
	}

	[Fact]
	public void ResultWithCodeZeroOrUnknownParsesInvalid()
	{
		// FAIL survives the round trip, while Invalid and the undefined code 9 both parse as not
		// valid.
		Assert.True(new BeldetroDrvResult(new BeldetroDrvResult(BeldetroDrvResult.ResultCode.FAIL).GetBytes()).IsValid());
		Assert.False(new BeldetroDrvResult(new BeldetroDrvResult(BeldetroDrvResult.ResultCode.Invalid).GetBytes()).valid);
		Assert.False(new BeldetroDrvResult(new BeldetroDrvResult((BeldetroDrvResult.ResultCode)9).GetBytes()).valid);
	}

	[Fact]
	public void CryptMsgDecryptsWithSameKeysToInnerMessageAndNonce()
	{
		byte[] nonce = { 1, 2, 3, 4, 5, 6, 7, 8 };
		BeldetroDrvCryptMsg sent = new BeldetroDrvCryptMsg(Keys(), MsgType.DoIt, new BeldetroDrvAction(BeldetroDrvAction.Action.Stop), nonce);
		Assert.True(sent.IsValid());
		// As read into a receive buffer longer than the message.
		byte[] received = new byte[4096];
		sent.GetBytes().CopyTo(received, 0);
		// The constructor must ignore the zero bytes that follow the message in the buffer.
		BeldetroDrvCryptMsg parsed = new BeldetroDrvCryptMsg(Keys(), received);
		Assert.True(parsed.IsValid());
		Assert.Equal(MsgType.DoIt, parsed.MType);
		Assert.Equal(nonce, parsed.Nonce);
		// The inner message comes back as its concrete type, so it can be cast to read the action.
		Assert.Equal(BeldetroDrvAction.Action.Stop, ((BeldetroDrvAction)parsed.Msg).action);
	}

	[Fact]
	public void CryptMsgWithChangedPayloadByteThrowsWrongSignature()
	{
		// A nonce message with no data, encrypted and signed.
		byte[] bytes = new BeldetroDrvCryptMsg(Keys(), MsgType.Get, new BeldetroDrvNonce(null, 0)).GetBytes();
		// Flips the lowest bit of one byte inside the signed part. Parsing then throws rather than
		// returning an invalid message.
		bytes[30] ^= 0x01;
		ApplicationException e = Assert.Throws<ApplicationException>(() => new BeldetroDrvCryptMsg(Keys(), bytes));
		Assert.Contains("Wrong signature", e.Message);
	}

	[Fact]
	public void KeyFromTooShortTableIsEmpty()
	{
		// A 16-byte table cannot supply 32 bytes and a null table supplies none, so both give an
		// empty key; the 64-byte table gives 32 bytes starting at offset 5.
		Assert.Empty(new BeldetroKeyField(new byte[16]).getKey(0, 32));
		Assert.Empty(new BeldetroKeyField(null).getKey(0, 16));
		Assert.Equal(32, Keys().getKey(5, 32).Length);
	}
}

public class MessageServerTests
{
	/// <summary>
	/// Binding port 0 lets the system pick an unused port, which is read and then released for the
	/// server to take.
	/// </summary>
	static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	/// <summary>
	/// Matches RequestCallbackHandler. It echoes the action number as the result's extra value,
	/// replies with the request's nonce and the same keys, and writes the serialized reply straight
	/// to the stream.
	/// </summary>
	static bool Reply(Stream strm, BeldetroDrvMessage msg, byte[] nonce, BeldetroKeyField keys)
	{
		uint extra = (uint)((BeldetroDrvAction)msg).action;
		BeldetroDrvCryptMsg reply = new BeldetroDrvCryptMsg(keys, MsgType.Response, new BeldetroDrvResult(BeldetroDrvResult.ResultCode.OK, extra), nonce);
		strm.Write(reply.serialBytes, 0, reply.serialBytes.Length);
		return true;
	}

	[Fact]
	public void TcpServerAnswersDoItThroughCallbackAndOtherRequestsNotSupported()
	{
		int port = FreePort();
		string address = "TCP:127.0.0.1:" + port;
		BeldetroMessageServer server = new BeldetroMessageServer(DriverMessageTests.Keys(), address);
		Assert.True(server.RegisterCallback(MsgType.DoIt, Reply));
		Assert.True(server.Start());
		try
		{
			// It listens on the address it was given alone.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", port));

			// DoIt is routed to the registered callback, so extra equals the Reload value.
			BeldetroDrvResult done = (BeldetroDrvResult)BeldetroDrvReq.DriverRequestMsg(address, DriverMessageTests.Keys(),
				new BeldetroDrvAction(BeldetroDrvAction.Action.Reload), MsgType.DoIt);
			Assert.Equal(BeldetroDrvResult.ResultCode.OK, done.result);
			Assert.Equal((uint)BeldetroDrvAction.Action.Reload, done.extra);

			BeldetroDrvResult refused = (BeldetroDrvResult)BeldetroDrvReq.DriverRequestMsg(address, DriverMessageTests.Keys(),
				new BeldetroDrvFsConfig(new Groupconfig()), MsgType.Set);
			// No callback is registered for Set, so the server answers NotSupported.
			Assert.Equal(BeldetroDrvResult.ResultCode.NotSupported, refused.result);
		}
		finally { server.Stop(); }
	}

	[Fact]
	public void TcpServerOnATakenPortWaitsBetweenTries()
	{
		TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
		taken.Start();
		BeldetroMessageServer server = new BeldetroMessageServer(DriverMessageTests.Keys(), "TCP:127.0.0.1:" + ((IPEndPoint)taken.LocalEndpoint).Port);
		TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
		// Start still reports true while the port is held elsewhere. The processor time it uses
		// must stay under a second, so retries have to wait rather than spin.
		Assert.True(server.Start());
		TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
		server.Stop();
		taken.Stop();
		Assert.True(used < TimeSpan.FromSeconds(1), used.ToString());
	}

	[Fact]
	public void RequestWithNoServerGivesInvalidDefaultMessage()
	{
		BeldetroDrvMessage reply = BeldetroDrvReq.DriverRequestMsg("TCP:127.0.0.1:" + FreePort(), DriverMessageTests.Keys(),
			new BeldetroDrvAction(BeldetroDrvAction.Action.Start), MsgType.DoIt);
		// With nothing listening, the request returns a default message of type Invalid instead of
		// throwing.
		Assert.False(reply.IsValid());
		Assert.Equal(DataTypeID.Invalid, reply.typeId);
	}

	[Fact]
	public void PipeServerHandsOutItsNonce()
	{
		// A fresh pipe name on every run, so no other server can answer.
		string address = "PIPE:BeldetroTest" + Guid.NewGuid().ToString("N");
		BeldetroMessageServer server = new BeldetroMessageServer(DriverMessageTests.Keys(), address);
		Assert.True(server.Start());
		try
		{
			// The handed-out nonce is 8 bytes long.
			Assert.Equal(8, BeldetroDrvReq.DriverRequestNonce(address, DriverMessageTests.Keys()).Length);
		}
		finally { server.Stop(); }
		// With no server there, the request gives up instead of waiting for one.
		string unserved = "PIPE:BeldetroTest" + Guid.NewGuid().ToString("N");
		// Bounded at ten seconds, so a request that kept waiting for a pipe server would fail
		// here.
		Assert.True(Task.Run(() => BeldetroDrvReq.DriverRequestNonce(unserved, DriverMessageTests.Keys())).Wait(10000));
	}

	[Fact]
	public void OnlyOneDoItHandlerAndOnlyItsOwnerRemovesIt()
	{
		// Registration works without Start, and this port is never opened.
		BeldetroMessageServer server = new BeldetroMessageServer(DriverMessageTests.Keys(), "TCP:127.0.0.1:1");
		BeldetroMessageServer.RequestCallbackHandler first = Reply;
		BeldetroMessageServer.RequestCallbackHandler second = (s, m, n, k) => false;
		Assert.True(server.RegisterCallback(MsgType.DoIt, first));
		// A second DoIt handler is refused while the first is registered, and a Set handler is
		// refused as well.
		Assert.False(server.RegisterCallback(MsgType.DoIt, second));
		Assert.False(server.RegisterCallback(MsgType.Set, second));
		// Only the registered delegate removes the DoIt entry; after that the slot is free for
		// another handler.
		Assert.False(server.DeregisterCallback(MsgType.DoIt, second));
		Assert.True(server.DeregisterCallback(MsgType.DoIt, first));
		Assert.True(server.RegisterCallback(MsgType.DoIt, second));
	}
}
