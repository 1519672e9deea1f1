/*
 * Client-side helpers for licences: reading and writing licence files, talking to the licence
 * server and pushing data to clients. Every payload uses one format: BinaryFormatter bytes,
 * encrypted by Encryption into a string, and that string is serialized again onto the stream.
 * LicenseRequestUpdate goes through LicenseServerRequestItem to LicenseServerClient, which opens a
 * TLS stream checked by SslValidateServerCertificate; ObjectSendSecure then writes the request and
 * ObjectReceiveSecure reads back a Result. Load/Save handle license.liz and
 * LoadLizDate/SaveLizDate handle ld.liz, both defaulting to the folder from getBeldetroPath.
 * Writer and reader must agree on the password and the salted flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;

namespace Shared
{
	/// <summary>
	/// Klasse mit verschiedenen Funktionen rund um Lizenzauswertung
	/// Zugriff Internetlizenzserver, Lesen/Schreiben von license.liz/ld.liz
	/// </summary>
	public class LicenseTools
	{
		public const bool   IsCrypted                        = true;
		/// <summary>
		/// Fallback port for licence-server requests, and the fixed TCP port used when pushing
		/// licences or dates to clients.
		/// </summary>
		public const int    ClPort                           = 9050;
		public const int    ClAdminPort                      = 9055;
		public const bool   ClLicenseServerSsl               = true;
		public const string ClLicenseServerIP                = "licenseserver.example";
		public const int    ClLicenseServerPort              = 9050;
		/// <summary>
		/// Used both as the default host name and as the TLS target name that the server
		/// certificate is checked against.
		/// </summary>
		public const string LicSrvCertificateName            = "licenseserver.example";

		private static TraceLog log = TraceLog.getLogger("LicenceTools.cs", "Beldetro Lateo");
		/// <summary>
		/// Base64 of a root certificate that validation accepts as a chain anchor;
		/// Convert.FromBase64String skips the embedded CR/LF characters.
		/// </summary>
		private static string SslBtsRootCertificateBase64 = "\r\n"+
			"MIIE4DCCA8igAwIBAgIQj9JcepQhDqBEtllDsSPsGDANBgkqhkiG9w0BAQsFADCBmTELMAkGA1UE\r\n" +
			"BhMCQ0gxCzAJBgNVBAgTAlpIMQ8wDQYDVQQHEwZVcmRvcmYxFDASBgNVBAsTC0RldmVsb3BtZW50" +
			"MSowKAYDVQQKEyFCYXJjbGF5IFRlY2hub2xvZ2llcyAoU2Nod2VpeikgQUcxKjAoBgNVBAMTIUJh" +
			"cmNsYXkgVGVjaG5vbG9naWVzIChTY2h3ZWl6KSBDQTAeFw0xMTA5MTIxNTEyMTdaFw0xOTA5MTIx" +
			"NTEyMTZaMIGZMQswCQYDVQQGEwJDSDELMAkGA1UECBMCWkgxDzANBgNVBAcTBlVyZG9yZjEUMBIG" +
			"A1UECxMLRGV2ZWxvcG1lbnQxKjAoBgNVBAoTIUJhcmNsYXkgVGVjaG5vbG9naWVzIChTY2h3ZWl6" +
			"KSBBRzEqMCgGA1UEAxMhQmFyY2xheSBUZWNobm9sb2dpZXMgKFNjaHdlaXopIENBMIIBIjANBgkq" +
			"hkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvOyDoJXkV1JOUilJubZwsRGOdZvOSXHixS91EOsEuiF2" +
			"ZLZAI8PYkZcJPGI9D6AoZPv8ozZQIYvkM47sz3Nvuh5iXaDdAZ0z1imZMfllxzkSMW9rqbrqdprh" +
			"IJFbT2pg1YTWjB1x+uGbyAgGFOPBMpDIrjNAy86sua5RWv+ACpxIcLgM9vlOYQhJznJsvZsdfxLE" +
			"jcUYy3RqvvjMgX/NFheU6jZD4BD65PaRkx13QurCbrIAF9e3q+sLh5w5bwHYl3pBA7DFIhWjh7ut" +
			"oYo6OhrjGVsgBSOgZQIB2fOArQAL73Fzqgczl40UqNLaByDf1ZMrk1gwl1X4MOWWGmCbdwIDAQAB" +
			"o4IBIDCCARwwIAYDVR0EAQH/BBYwFDAOMAwGCisGAQQBgjcCARYDAgeAMCcGA1UdJQQgMB4GCCsG" +
			"AQUFBwMBBggrBgEFBQcDAgYIKwYBBQUHAwMwgc4GA1UdAQSBxjCBw4AQT+RawPUNJuavoIIZ8FzO" +
			"OqGBnDCBmTELMAkGA1UEBhMCQ0gxCzAJBgNVBAgTAlpIMQ8wDQYDVQQHEwZVcmRvcmYxFDASBgNV" +
			"BAsTC0RldmVsb3BtZW50MSowKAYDVQQKEyFCYXJjbGF5IFRlY2hub2xvZ2llcyAoU2Nod2Vpeikg" +
			"QUcxKjAoBgNVBAMTIUJhcmNsYXkgVGVjaG5vbG9naWVzIChTY2h3ZWl6KSBDQYIQj9JcepQhDqBE" +
			"tllDsSPsGDANBgkqhkiG9w0BAQsFAAOCAQEATQ0bL1R5I3jGACQXMeU6Ooa6wAtuT/zwZ9WQowfr" +
			"PyztUg3LOklb2MPgVLlvay8OScdTlA6Av/X6rHrnT50UakCXYxP0TUnRW0nSe1dhZ3xrWnmUQyM/" +
			"A+7kdz+m7Rr7T0hFvj31JqtznncJlxtVKnzs5m6xadLfls9e6HXTEKRDlUEjGDOEPQS3ncAmh8Rc" +
			"a+/MWfHvfBtss+Qe2hzpQ3HS9hAKHDXNOrPlAQ0wU3Hc7kuPiamrG/t6gcMAApDW8/dsyDGb4bHA" +
			"IMqQNdsp8WvPL2lGUIKTHrckEtXJ5e+xDBkr6I2hMzgdJEzZFm+1kU2EyPkrElkakJAFcBfiUg==\r\n";

		// -------- Support functions
		public static string getBeldetroPath()
		{
			// ProgramFiles is tried first, then ProgramW6432, which for a 32-bit process on 64-bit
			// Windows points to the 64-bit folder. If neither folder exists the result is empty,
			// and callers then report failure instead of building a path.
			string f = System.Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo";
			if(!Directory.Exists(f)) f = System.Environment.GetEnvironmentVariable("ProgramW6432")+"\\MELRETOR\\Beldetro Lateo";
			if(!Directory.Exists(f)) f = string.Empty;
			return f;
		}

		/// <summary>
		/// TLS validation callback: it returns true only when the sole reported problem is a chain
		/// error and the chain ends in the embedded root.
		/// </summary>
		public static bool SslValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Checken nach Server-Zertifikat-Fehler
			if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
			{
				// Rebuilds the chain with the embedded root as an extra store and no revocation
				// check, so a root missing from the system store shows up as UntrustedRoot.
				X509Certificate2 privateRoot = new X509Certificate2 (Convert.FromBase64String (SslBtsRootCertificateBase64));
				X509ChainPolicy policy = new X509ChainPolicy();
				policy.ExtraStore.Add (privateRoot);
				policy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy = policy;
				chain.Build (certificate as X509Certificate2);
				// Accepts exactly one status entry, and only UntrustedRoot; an expired or
				// otherwise broken chain adds more entries and fails here.
				if (chain.ChainStatus.Length == 1 && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot)
				{
					// The last chain element is the root; comparing it with the embedded
					// certificate stops an unrelated self-signed root from passing.
					if (chain.ChainElements [chain.ChainElements.Count - 1].Certificate.Equals (privateRoot))
					{
						return true;
					}
				}
			}
			// Any other error combination, such as a name mismatch, is refused.
			return false;
		}

		/// <summary>
		/// Objekt ueber Networkstream senden (Format ist gleich wie im Log)
		/// </summary>
		/// <param name="strm">Networkstream</param>
		/// <param name="item">Objekt zum Senden</param>
		/// <param name="pw">Pass, der Liz-Verschluesselung
		/// <param name="salted">Wenn true, wird finale Crypto mit SlatString kaschiert
		/// <returns>True wenn erfolgreich uebertragen</returns>
		public static bool ObjectSendSecure(Stream strm, object item, string pw, bool salted = true)
		{
			// The item is serialized into a buffer first, because encryption needs the full byte
			// array before anything reaches the stream.
			IFormatter formatter = new BinaryFormatter();
			MemoryStream ms = new MemoryStream();
			try 
			{ 
				formatter.Serialize(ms, item);
				// The encrypted result is serialized as a second object, so the reader must
				// deserialize twice, in the same order.
				formatter.Serialize(strm, Encryption.EncryptString(ms.ToArray(),pw, salted)); 
				// Flush pushes buffered bytes out, so the peer or file sees the whole payload
				// before the caller reads or closes.
				strm.Flush();
			} 
			catch (Exception e) 
			{ 
				// Failures are logged and turned into false; no exception reaches the caller.
				log.Save (LogInit.getLogDateFilename (TraceLogType.Errors),e.ToString(),TraceLogType.Errors);
				return false; 
			}
			return true;
		}
		/// <summary>
		/// Objekt ueber Networkstream empfangen (Format ist gleich wie im Log)
		/// </summary>
		/// <param name="strm">Networkstream</param>
		/// <param name="item">Objekt zum Senden</param>
		/// <returns>null, Fehler, object: sonst OK</returns>
		public static object ObjectReceiveSecure(Stream strm, string pw, bool salted = true)
		{
			IFormatter formatter = new BinaryFormatter();
			MemoryStream ms = new MemoryStream();
			// Unlike the send side, this method has no catch: bad data, a wrong password or salt
			// flag, or a closed stream throws to the caller. The cast fails if the outer object is
			// not a string.
			byte[] data = Encryption.DecryptStringA((string)formatter.Deserialize(strm), pw, salted);
			ms = new MemoryStream(data);
			// The decrypted bytes are deserialized into the object that was sent; the caller casts
			// it to the type it expects.
			return formatter.Deserialize(ms);
		}

		/// <summary>
		/// veraltert,besser ObjectSendSecure verwende
		/// </summary>
		/// <param name="strm"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		[Obsolete]
		public static bool ObjectSendUncrypted(Stream strm, object item)
		{
			// Writes the object with no encryption layer, so ObjectReceiveSecure cannot read this
			// output.
			IFormatter formatter = new BinaryFormatter();
			formatter.Serialize(strm, item);
			strm.Flush();
		  return true;
		}

		/// <summary>
		/// veraltert,besser ObjectReceiveSecure verwende
		/// </summary>
		/// <param name="strm"></param>
		/// <returns></returns>
		[Obsolete]
		public static object ObjectReceiveUncrypted(Stream strm)
		{
			IFormatter formatter = new BinaryFormatter();
			return formatter.Deserialize(strm);
		}

		/// <summary>
		/// These wrappers default salted to false, while the Secure methods default to true; a
		/// writer and reader using different defaults will not read each other's data.
		/// </summary>
		public static bool ObjectSend(Stream strm, object item, string pw,   bool salted=false)
		  { return ObjectSendSecure(strm,item,pw,salted); }
		public static object ObjectReceive(Stream strm, string pw, bool salted = false)
		  { return ObjectReceiveSecure(strm,pw,salted); }

		/// <summary>
		/// With Conditional("DEBUG"), calls to these methods are removed from builds without the
		/// DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		private static void SslDisplaySecurityLevel(SslStream stream)
		{
		}

		[Conditional("DEBUG")]
		private static void SslDisplaySecurityServices(SslStream stream)
		{
		}

		[Conditional("DEBUG")]
		private static void SslDisplayStreamProperties (SslStream stream)
		{
		}

		[Conditional("DEBUG")]
		private static void SslDisplayCertificateInformation(SslStream stream)
		{
			// Logs whether X509Certificate2.Verify accepts the local certificate, then its subject
			// and validity dates, both to the Errors log.
			if (stream.LocalCertificate != null)
			{
				log.Save (LogInit.getLogDateFilename (TraceLogType.Errors),
					string.Format ("Certificate revocation list checked: {0}", (bool)(stream.LocalCertificate as X509Certificate2).Verify ()),
					TraceLogType.Errors);
			}
			if (stream.LocalCertificate != null)
			{
				log.Save (LogInit.getLogDateFilename (TraceLogType.Errors),
					string.Format ("Local cert was issued to {0} and is valid from {1} until {2}.",
						stream.LocalCertificate.Subject,
						stream.LocalCertificate.GetEffectiveDateString (),
						stream.LocalCertificate.GetExpirationDateString ()),
					TraceLogType.Errors);
			}
			// The same two log entries for the certificate the peer presented.
			if (stream.RemoteCertificate != null)
			{
				log.Save (LogInit.getLogDateFilename (TraceLogType.Errors),
					string.Format ("Certificate revocation list checked: {0}", (bool)(stream.RemoteCertificate as X509Certificate2).Verify ()),
					TraceLogType.Errors);
			}
			if (stream.RemoteCertificate != null)
			{
				log.Save (LogInit.getLogDateFilename (TraceLogType.Errors),
					string.Format ("Remote cert was issued to {0} and is valid from {1} until {2}.",
						stream.RemoteCertificate.Subject,
						stream.RemoteCertificate.GetEffectiveDateString (),
						stream.RemoteCertificate.GetExpirationDateString ()),
					TraceLogType.Errors);
			}
		}

		[Conditional("DEBUG")]
		public static void SslDisplayInformation(SslStream stream)
		{
		}
		// --------------- Lizenzserver/Client-Funktionen

		/// <summary>
		/// Request um Lizenz upzudaten - wird vor dem Speichern liz.liz gemacht
		/// </summary>
		/// <param name="code"></param>
		/// <returns></returns>
		public static Lizenz LicenseRequestUpdate (Lizenz lic, string pw, string server = "", int port = -1)
		{
			// Returns null for a null licence, for any exception (including a reply of the wrong
			// type) and for a non-Ok server result.
			Lizenz liz = null;
			if (lic == null) return null;
			// Sends a LizItem with action get that carries the licence code and the whole licence
			// object; the server's answer replaces the licence.
			try
			{ liz = (Lizenz)LicenseServerRequestItem (new LizItem { code = lic.code,action = LizItem.Action.get,item = lic }, pw, server, port); } 
			catch  
			{ liz = null; }
			return liz;
		}

		/// <summary>
		/// Request/Response mit request gegen Lizenzserver - request lizitem, liefert das item zurueck 
		/// </summary>
		/// <param name="lic"></param>
		/// <returns></returns>
		public static object LicenseServerRequestItem(object obj, string pw, string server = "", int port = -1)
		{
			object resobj = null;
			if (obj == null) return null;
			// Server>0
			if (String.IsNullOrEmpty(server)) 
				server = LicSrvCertificateName;
			// Out-of-range ports fall back to ClPort: -1 and 40000 both become 9050, while 9055 is
			// kept.
			if (port <= 0 || port > 32767) port = ClPort;
			try 
			{
				// Returns null when the connection or the TLS handshake fails.
				Stream stream = LicenseServerClient(server,port);
				try
				{
					if (stream == null) return null;
					// Request and reply both use salted encryption, the default. The reply must be
					// a Result, and only ResultCode.Ok passes its Value on.
					if (ObjectSendSecure(stream, obj, pw)) {
						Result result = (Result)ObjectReceiveSecure(stream, pw); 
						if (result != null) 
						  {
							switch(result.Code)
							{ case Result.ResultCode.Ok: 
								resobj=result.Value;
								break; 
							  default: resobj = null; break;}
						   }
					}
				}
				catch(Exception e) 
				{ 
					// Errors raised while talking to the server are logged here, so the stream is
					// still closed below.
					log.Save(LogInit.getLogFilename(),e.ToString()+Environment.NewLine+e.StackTrace,TraceLogType.Errors);
					resobj = null; }
				stream.Close();
			} 
			catch(Exception e)
			{ log.Save(LogInit.getLogFilename(),e.ToString()+Environment.NewLine+e.StackTrace,TraceLogType.Errors);
				// Exceptions from opening the connection itself are also logged, so every failure
				// path gives null.
				resobj = null; }
			return resobj;
		}

		/// <summary>
		/// Macht eine SSL-Verbindung mit dem Server in TcpClient (TCP-Verbindung lassen wir als SslStream)
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public static Stream LicenseServerClient(string server="", int port=-1)
		{
			// Same defaults as LicenseServerRequestItem, so the function can also be called on its
			// own.
			if (string.IsNullOrEmpty (server)) server = LicSrvCertificateName;
			if (port <= 0 || port > 32767) port = ClPort;
			try 
			{
				// The TcpClient constructor connects at once and throws on failure; the outer
				// catch logs that and returns null.
				TcpClient client = new TcpClient(server,port);
				try
				{
					if (client == null) return null;
					// leaveInnerStreamOpen is false, so closing the returned SslStream also closes
					// the network stream.
					SslStream stream = new SslStream(client.GetStream(), false,
						new RemoteCertificateValidationCallback(SslValidateServerCertificate),null);
					try	
					{
						// The name given to the handshake is always LicSrvCertificateName,
						// whatever host was dialled, so the server certificate must match that
						// name.
						stream.AuthenticateAsClient(LicSrvCertificateName); }
					catch (AuthenticationException e) 
					{
						// Status der gesamten Public Verbindung checkt SslValid..., wir nehmen hier nur den Trigger fuer FALSCH auf
						log.Save(LogInit.getLogDateFilename(TraceLogType.Errors), LogInit.formatException(e), TraceLogType.Errors);
						client.Close();
						return null;
					}
					// A handshake that completes without encryption or authentication is treated
					// as failure too.
					if (!stream.IsEncrypted || !stream.IsAuthenticated) { client.Close(); return null; } 
					// The caller owns the stream and must close it when done.
					return stream;
				} 
				catch(Exception e)
				{ log.Save(LogInit.getLogFilename(),e.ToString()+Environment.NewLine+e.StackTrace,TraceLogType.Errors); }
			} 
			catch(Exception e)
			{ log.Save(LogInit.getLogFilename(),e.ToString()+Environment.NewLine+e.StackTrace,TraceLogType.Errors); }
			return null;
		}


		// ---------- Verschiedene Sende-Empfangsfunktionen

		/// <summary>
		/// Liz-Datum laden
		/// </summary>
		/// <param name="pw"></param>
		/// <param name="file"></param>
		/// <returns></returns>
		public static DateTime? LoadLizDate (string pw, string file = null)
		{
			// ld.liz holds the date as DateTime ticks (a long), written with salted encryption.
			Stream strm = null;
			// Filename ggf. Standard aus Zertifikatserverpath
			if (string.IsNullOrEmpty (file))
			{
				string p = LicenseTools.getBeldetroPath ();
				if (string.IsNullOrEmpty (p)) return null;
				file = p + "\\ld.liz"; 
			}
			if (File.Exists (file))
			{
				try
				{
					strm = File.OpenRead(file);
					// Any read, decrypt or cast failure gives null, the same result as a missing
					// file.
					DateTime dt = new DateTime((long)ObjectReceiveSecure(strm, pw));
					strm.Close();
					return dt;
				}
				catch { return null; }
			}
			return null;
		}
		/// <summary>
		/// Liz-Datum Speichern
		/// </summary>
		/// <param name="lizdate"></param>
		/// <param name="pw"></param>
		/// <param name="file"></param>
		/// <returns></returns>
		public static bool SaveLizDate (DateTime lizdate, string pw, string file = null)
		{
			// The default location is ld.liz next to license.liz in the program folder.
			if (string.IsNullOrEmpty (file))
			{
				string p = LicenseTools.getBeldetroPath ();
				if (string.IsNullOrEmpty (p)) return false;
				file = p + "\\ld.liz"; 
			}
			try
			{
				// The old file is deleted first because FileMode.CreateNew throws if the file
				// already exists.
				if (File.Exists(file)) File.Delete(file);
				Stream strm    = File.Open(file,FileMode.CreateNew);
				// Ticks are stored instead of the DateTime itself; LoadLizDate expects a long.
				ObjectSendSecure(strm, lizdate.Ticks, pw);
				strm.Close();
			} 
			catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace); return false; }
			return true;
		}

		/// <summary>
		/// Sendet Lizenz und Lizenzdatum
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="liz"></param>
		/// <param name="lizdate"></param>
		/// <param name="pw"></param>
		/// <returns></returns>
		public static bool Send(string ip, Lizenz liz, DateTime lizdate, string pw)
		  {return Send(ip,liz,pw) && Send(ip, lizdate,pw);}
		/// <summary>
		/// Schickt Lizenzobjekt verschluesselt an einen Client
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="liz"></param>
		/// <param name="pw">Verschlüsselung des Lizenzobjekts</param>
		/// <returns></returns>
		public static bool Send(string ip, Lizenz liz, string pw)
		{
			// Plain TCP without TLS to the given address on ClPort. The licence is wrapped in a
			// GroupEvent tagged sendliz and encrypted with salt; no reply is read.
			bool sent = false;
			try
			{
				TcpClient   server = new TcpClient(ip, ClPort);
				try 
				{
					if (server == null) return false;
					NetworkStream ns = server.GetStream();
					GroupEvent ev = new GroupEvent();
					ev.evnt = gevent.sendliz;
				  ev.data = liz;
					sent = ObjectSendSecure(ns, ev, pw);
				}
				catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
				// The client is closed whether or not sending succeeded. The result only tells
				// whether the write succeeded; a failed connect leaves it false.
				server.Close();
			}
			catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			return sent;
		}
		/// <summary>
		/// Schickt Lizenzdatum verschlüsselt an Client
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="lizdate"></param>
		/// <returns></returns>
		public static bool Send(string ip, DateTime lizdate,string pw)
		{
			// Same scheme as the licence overload, but tagged sendlizdate with the DateTime itself
			// as data, not ticks as in ld.liz.
			bool sent = false;
			try
			{
				TcpClient   server = new TcpClient(ip, ClPort);
				try
				{
					if (server == null) return false;
					NetworkStream ns = server.GetStream();
					GroupEvent ev = new GroupEvent();
					ev.evnt = gevent.sendlizdate;
					ev.data = lizdate;
					sent = ObjectSendSecure(ns, ev, pw);
				}
				catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
				server.Close();
			}
			catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			return sent;
		}

		/// <summary>
		/// Unverschlüsselten Bytecode giessen an weltweites Netz
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="port"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool SendUdp(string ip,int port,byte[] data)
		{
			// The constructor fixes the default remote end point, so Send needs no address. A null
			// data array throws inside the inner try and is logged.
			bool sent = false;
			try
			{
				UdpClient   client = new UdpClient(ip,port);
				try
				{
					if (client == null) return false;
					// Success means the sent byte count equals the data length: 512 bytes reported
					// for a 512-byte array gives true.
					int bs = client.Send(data, data.Length);
					// sollte LaenGE PAKET ergeben
					sent = bs == data.Length;
				}
				catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
				client.Close();
			}
			catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			return sent;
		}

		/// <summary>
		/// Unverschlüsselten Bytecode giessen an lokale Interfaces
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="port"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static int SendUdpBroadcast(int port, byte[] data)
		{
			// Returns how many local addresses sent a full datagram, not whether any receiver got
			// it.
			int cnt = 0;
			// Alle lokalen Ips holen
			List<IPAddress> ls = new List<IPAddress>();
			// Collects every non-loopback, non-IPv6 unicast address of adapters that are up, one
			// entry per address.
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces() )
			{
				if (adapter.OperationalStatus != OperationalStatus.Up) continue;
				if (adapter.GetIPProperties().UnicastAddresses.Count > 0)
				{
					foreach (IPAddressInformation addressInformation in adapter.GetIPProperties().UnicastAddresses)
					{
						// IPv6 is skipped because it has no broadcast address.
						if (!IPAddress.IsLoopback(addressInformation.Address) 
							&& addressInformation.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
							ls.Add(addressInformation.Address);
					}
				}
			}
			foreach (var ip in ls)
			{
				try
				{
					// Binding to each address with port 0 (the OS picks a free port) sends the
					// broadcast out through that address's interface.
					var endpoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), 0);
					UdpClient client = new UdpClient(endpoint); 
					client.EnableBroadcast=true;
					client.Connect(new IPEndPoint(IPAddress.Broadcast, port));
					// sollte LängE PAKET ergeben
                    int a = client.Send(data, data.Length);
					// Example: two adapters that are up, each with one IPv4 address, and both
					// sends complete, so cnt is 2. A failure on one address is logged and the loop
					// goes on.
					if (a >= data.Length) cnt++;
					client.Close();
				}
				catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			}
			return cnt;
		}

		// ---------- Lizenzdatei-Schreiben-Funktionen
		/// <summary>
		/// Lizenz, auch if no file exists
		/// </summary>
		/// <param name="file"></param>
		/// <param name="pw">Verschlüsselung</param>
		/// <returns></returns>
		public static Lizenz Load(string pw, string file=null)
		{
			// Lizenz is a reference type here, so the default is null. Null comes back when there
			// is no program folder, the file is missing, or reading fails.
			Lizenz  lic   = default(Lizenz);
			Stream  strm  = null;
			// Filename ggf. Standard aus Zertifikatserverpath
			if (string.IsNullOrEmpty(file))
			{
				string p = getBeldetroPath();
				if (string.IsNullOrEmpty(p)) return null;
				file = p + "\\license.liz"; 
			}

			if (File.Exists(file)) 
			{
				try
				{
					strm = File.OpenRead(file);
					// license.liz is read unsalted; this must match the false passed in Save.
					object o = ObjectReceiveSecure(strm, pw, false);
					lic = (Lizenz)o;
					strm.Close();
				}
				catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			}
			return lic;
		}
		/// <summary>
		/// Lizenzdatei schreiben/verschlüsseln
		/// </summary>
		/// <param name="liz">die zu schreibende Lizenz</param>
		/// <param name="file">Schreibort (normal leer)</param>
		/// <param name="pw">Verschlüsselungspw</param>
		/// <returns>True, wenn gelungen</returns>
		public static bool Save(Lizenz lic, string pw, string file=null)
		{
			// The result of ObjectSendSecure is passed on, so a failed write gives false.
			bool val = false;
			// Filename ggf. Standard aus Zertifikatserverpath
			if (string.IsNullOrEmpty(file))
			{
				string p = getBeldetroPath();
				if (string.IsNullOrEmpty(p)) return val;
				file = p + "\\license.liz"; 
			}
			try
			{
				// Delete before CreateNew, as in SaveLizDate, so that each save writes a fresh
				// file.
				if (File.Exists(file)) File.Delete(file);
				Stream strm = File.Open(file,FileMode.CreateNew);
				val         = ObjectSendSecure(strm, lic, pw, false);
				strm.Close();
			} 
			catch (Exception ex) { log.Save(LogInit.getLogFilename(),ex.ToString()+Environment.NewLine + ex.StackTrace);}
			return val;
		}
	}
}
