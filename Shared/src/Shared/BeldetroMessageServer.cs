/*
 * Runs a background listener that takes encrypted request messages over a named pipe or a TCP
 * endpoint, chosen by an address string, and hands them to a registered callback. Start parses the
 * address and starts one thread running ServerPipe or ServerTCP. Each read of up to 4096 bytes is
 * wrapped in a BeldetroDrvCryptMsg built with the shared key field and passed to handleCMessage.
 * The thread draws a random nonce when it starts and replaces it whenever handleCMessage returns
 * true. A request with a different nonce is answered with the current one.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Shared
{
	public class BeldetroMessageServer
	{
		/// <summary>
		/// Each constant carries the "PIPE:" prefix so it can be passed straight to the constructor
		/// as the address; PipeNameBeldetroService makes Start serve the pipe
		/// "CtrlBeldetroService".
		/// </summary>
		public const String PipeNameBase = @"PIPE:Ctrl";
		public const String PipeNameBeldetroService = PipeNameBase + "BeldetroService";
		public const String PipeNameResilienceService = PipeNameBase + @"BeldetroResilienceService";

		/// <summary>
		/// Expected as "PIPE:name" or "TCP:ip:port"; Start splits it on ':'.
		/// </summary>
		private String address;
		private BeldetroKeyField Keys;
		/// <summary>
		/// Listener thread; stays null when Start does not recognise the address, and is reset to
		/// null by Stop.
		/// </summary>
		private Thread t;

		// request types implemented
		private RequestCallbackHandler DoitHandler;
		private static TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");

		/// <summary>
		/// Gets the stream to write any reply to, the request's inner message, the current nonce
		/// and the keys; returning true makes the server draw a fresh nonce.
		/// </summary>
		public delegate bool RequestCallbackHandler( Stream strm, BeldetroDrvMessage msg, byte[] Nonce, BeldetroKeyField keys);

		public BeldetroMessageServer( BeldetroKeyField kf, string addr )
		{
			address = addr;
			Keys = kf;
		}
		
		public bool Start() 
		{
			char[] delim = {':'};
			String[] elems = address.Split(delim);
			
			if ((elems.Length >= 2) && (elems[0].Equals("PIPE"))) {
				t = new Thread( () => ServerPipe(elems[1]) );
			} else if ((elems.Length >= 3) && (elems[0].Equals("TCP"))) {
				t = new Thread( () => ServerTCP(elems[1], (int)Convert.ToUInt32(elems[2])) );
			}

			if (t != null) {
				t.Start();
				// A fixed pause, not a signal, meant to give the thread time to create its pipe or
				// listener before the caller goes on.
				Thread.Sleep(2000);
				return true;
			}
			return false;
		}
		
		public bool Stop() 
		{
			// stop receiving callback requests
			DoitHandler = null;
			Thread.Sleep(2000);
			// stop listener thread
			if (t != null) {
				t.Abort();
				t = null;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Only DoIt can be registered, and only while no handler is set; a second registration
		/// fails and keeps the first.
		/// </summary>
		public bool RegisterCallback(MsgType type, RequestCallbackHandler cb ) 
		{
			switch (type) {
				case MsgType.DoIt:
					if (DoitHandler == null) {
						DoitHandler = cb;
						return true;
					}
					break;
				default:
					break;
			}
			return false;
		}
		
		/// <summary>
		/// Clears the handler only when cb equals the registered delegate, so one caller cannot
		/// remove another's handler by mistake.
		/// </summary>
		public bool DeregisterCallback(MsgType type, RequestCallbackHandler cb ) 
		{
			switch (type) {
				case MsgType.DoIt:
					if (DoitHandler == cb) {
						DoitHandler = null;
						return true;
					}
					break;
				default:
					break;
			}
			return false;
		}
		private void ServerPipe( String pipename)
		{
			// build request
			byte[] NonceData = new byte[8];
			byte[] buffer = new byte[4096];
			byte[] requestBytes = new byte[0];
			int len;
			bool keepServing = true;
			bool connected = false;
			// One nonce per serving thread, kept across client connections until a request is
			// reported as served.
			RandomFactory.getInstance().NextBytes(NonceData);
			
			while (keepServing) {
				try {
					// A maximum of one server instance means only one client is served at a time
					// on this pipe name.
					// The using block closes the pipe even when the client has broken it and the
					// flush below throws, so the next instance can be created.
					using (NamedPipeServerStream nns = new NamedPipeServerStream(pipename, PipeDirection.InOut, 
					  1, PipeTransmissionMode.Byte)) {
					// block for connection
					nns.WaitForConnection();
					connected = true;
					
					while (keepServing && connected && nns.IsConnected) {
						try {
							Array.Clear(buffer, 0, buffer.Length);
							len = nns.Read(buffer, 0, buffer.Length);
							nns.Flush();

							if (len>0) {
								// Copying exactly len bytes gives the message parser only what was
								// received, not the zeroed rest of the buffer.
								requestBytes = new byte[len];
								Array.Copy(buffer, requestBytes, len);
							} else {
								continue;
							}
							
							BeldetroDrvCryptMsg request = new BeldetroDrvCryptMsg(Keys,requestBytes);
							if (request == null) {
								connected = false;
								break;
							}
							// A true result retires the nonce, so a request that was served cannot
							// be repeated with the same nonce.
							if (handleCMessage( nns, request, NonceData, Keys )) {
								// new nonce
								RandomFactory.getInstance().NextBytes(NonceData);
							}
						}
						catch (Exception)
						{
							connected = false;
						}
						finally {
							connected = false;
							nns.Flush();
							Thread.Sleep(10);
						}
					}
					nns.Close();
					}
				}
				catch (Exception)
				{
					connected = false;
				}
			}
		}
		
		private void ServerTCP( String ip, int port)
		{
			// build request
			byte[] NonceData = new byte[8];
			byte[] buffer = new byte[4096];
			byte[] requestBytes = new byte[0];
			int len;
			bool keepServing = true;
			bool connected = false;
			RandomFactory.getInstance().NextBytes(NonceData);
			
			while (keepServing) {
				try {
				// The listener is built inside the retry loop, so a failure to bind is retried
				// after the pause in the SocketException handler.
				System.Net.Sockets.TcpListener socket = new System.Net.Sockets.TcpListener(
					IPAddress.Parse(ip), port);
				socket.Start();

				while (keepServing) {
					TcpClient clientSocket = null;
					try {
					// block for connection
					clientSocket = socket.AcceptTcpClient();
					NetworkStream nns = clientSocket.GetStream();
					
					connected = true;
					
					while (keepServing && connected != false) {
						try {
							Array.Clear(buffer, 0, buffer.Length);
							len = nns.Read(buffer, 0, buffer.Length);
							nns.Flush();

							if (len>0) {
								requestBytes = new byte[len];
								Array.Copy(buffer, requestBytes, len);
							} else {
								continue;
							}
							
							BeldetroDrvCryptMsg request = new BeldetroDrvCryptMsg(Keys,requestBytes);
							if (request == null) {
								connected = false;
								break;
							}
							if (handleCMessage( nns, request, NonceData, Keys )) {
								// new nonce
								RandomFactory.getInstance().NextBytes(NonceData);
							}
						}
						catch (Exception)
						{
							connected = false;
						}
						finally {
							connected = false;
							nns.Flush();
							nns.Close();
							Thread.Sleep(10);
						}
					}
					}
					catch (Exception) 
					{
						connected = false;
					}
				}
				}
				catch (SocketException e)
				{
					// The listener could not be created or started, for example because the port
					// is taken: the error is logged and the next try comes after a pause.
					log.Save(LogInit.getLogDateFilename(TraceLogType.Errors), e.ToString(), TraceLogType.Errors);
					Thread.Sleep(2000);
				}
				catch (Exception)
				{
				}
			}	
		}

		/// <summary>
		/// Only a valid message of type CryptMsg is handled; anything else returns false with
		/// nothing written. A nonce mismatch, or a Get asking for a Nonce, is answered with a Set
		/// holding the current nonce, and returns false so that nonce stays usable. A DoIt carrying
		/// an Action goes to the handler, whose result is returned, or false if none is set. Any
		/// other request gets a NotSupported response and returns true.
		/// </summary>
		private bool handleCMessage(Stream ns, BeldetroDrvCryptMsg cmsg, byte[] Nonce, BeldetroKeyField keys) 
		{

			if ((cmsg != null) && cmsg.IsValid() && cmsg.typeId == DataTypeID.CryptMsg) {
				if ((!ByteArrayCompare(cmsg.Nonce, Nonce)) || (cmsg.MType == MsgType.Get && cmsg.Msg.typeId == DataTypeID.Nonce )) {
					// serve new nonce
					BeldetroDrvNonce nonce = new BeldetroDrvNonce(Nonce, 0);
					BeldetroDrvCryptMsg rmsg = new BeldetroDrvCryptMsg(keys, MsgType.Set, nonce, Nonce);

					ns.Write(rmsg.serialBytes, 0, rmsg.serialBytes.Length);
					return false;
				} 
				if (cmsg.MType == MsgType.DoIt 
				&& cmsg.Msg.typeId == DataTypeID.Action ) {
					if (DoitHandler != null) {
						bool res;
						res = DoitHandler(ns, (BeldetroDrvAction)cmsg.Msg, Nonce, keys);
						return res;
					}
					return false;
				} 
					
				BeldetroDrvResult err = new BeldetroDrvResult(BeldetroDrvResult.ResultCode.NotSupported);
				BeldetroDrvCryptMsg rerr = new BeldetroDrvCryptMsg(keys, MsgType.Response, err, Nonce);
				ns.Write(rerr.serialBytes, 0, rerr.serialBytes.Length);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// An empty first array never matches, so an empty nonce always counts as a mismatch and is
		/// answered with the current nonce.
		/// </summary>
		private static bool ByteArrayCompare(byte[] a1, byte[] a2) 
		{
			if (a1.Length == 0 || a1.Length != a2.Length) {
				return false;
			}
			for (int i=0; i<a1.Length; ++i) {
				if (a1[i] != a2[i]) {
					return false;
				}
			}
			return true;
		}
		
	}
}
