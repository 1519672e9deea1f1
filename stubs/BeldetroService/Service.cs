// Stand-in for the Beldetro service that the panel talks to on TCP port 9050, which is not part of
// this source. It keeps one VolleConfig (a new one at start), hands it out on GetConfig and keeps
// what SetConfig sends. The licence and licence date that LicenseTools.Send delivers it writes with
// LicenseTools.Save and SaveLizDate to MELRETOR\Beldetro Lateo below the folder that ProgramFiles
// names (that folder must exist), where the panel's LicenseManager.Load reads them back.
using System;
using System.Net;
using System.Net.Sockets;
using Shared;

namespace BeldetroService
{
	public static class Service
	{
		public static VolleConfig Config = new VolleConfig();

		static void Main()
		{
			Serve(new TcpListener(IPAddress.Loopback, LicenseTools.ClPort));
		}

		/// <summary>
		/// Serves one GroupEvent per connection until the listener is stopped.
		/// </summary>
		public static void Serve(TcpListener listener)
		{
			listener.Start();
			Console.WriteLine("Beldetro service stand-in listening on " + listener.LocalEndpoint);
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try
					{
						Handle(client.GetStream());
					}
					catch (Exception e)
					{
						Console.WriteLine("failed: " + e.Message);
					}
				}
			}
		}

		static void Handle(NetworkStream stream)
		{
			// The same password and salting as the panel's GroupManager.
			string pw = HardwareIdProvider.GetHardwareId();
			GroupEvent ev = (GroupEvent)LicenseTools.ObjectReceiveSecure(stream, pw, true);
			Console.WriteLine(DateTime.Now + " " + ev.evnt);
			switch (ev.evnt)
			{
				case gevent.GetConfig:
					LicenseTools.ObjectSendSecure(stream, new Result(Result.ResultCode.Ok, Config), pw);
					break;
				case gevent.SetConfig:
					Config = (VolleConfig)ev.data;
					LicenseTools.ObjectSendSecure(stream, new Result(Result.ResultCode.Ok), pw);
					break;
				case gevent.sendliz:
					LicenseTools.Save((Lizenz)ev.data, pw);
					break;
				case gevent.sendlizdate:
					LicenseTools.SaveLizDate((DateTime)ev.data, pw);
					break;
			}
		}
	}
}
