/*
 * Sends a serialized, encrypted request to a driver or service and decodes its reply over one of
 * four transports: a device IOCTL, a filter-manager communication port, a TCP socket or a local
 * named pipe. DriverRequestMsg first gets a nonce through DriverRequestNonce, wraps the caller's
 * message and that nonce in a BeldetroDrvCryptMsg, and passes it to DriverDoRequest, which picks
 * the transport from the driver name string. Each transport helper returns the raw reply bytes, or
 * an empty array on failure. An empty reply reaches callers as an empty nonce or a default
 * BeldetroDrvMessage rather than as an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Pipes;


namespace Shared
{
	/// <summary>
	/// Derives from Attribute, but every member is static: it holds Win32 interop declarations and
	/// the request helpers.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum |
	                 AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Field |
	                 AttributeTargets.Interface | AttributeTargets.Delegate,
	                AllowMultiple = false, Inherited = false)]
	public sealed class BeldetroDrvReq  : Attribute
	{

		/// <summary>
		/// Access rights for CreateFile's dwDesiredAccess; DriverIoctlBytes combines the read and
		/// write bits.
		/// </summary>
		public const UInt32 GENERIC_READ 					= 0x80000000;
		public const UInt32 GENERIC_WRITE 				= 0x40000000;
		public const UInt32 GENERIC_EXECUTE 			= 0x20000000;
		public const UInt32 GENERIC_ALL 					= 0x10000000;
		
		/// <summary>
		/// Share-mode flags for CreateFile; only FILE_SHARE_WRITE is used here.
		/// </summary>
		public const UInt32 FILE_SHARE_READ 			= 0x00000001;
		public const UInt32 FILE_SHARE_WRITE 			= 0x00000002;
		public const UInt32 FILE_SHARE_DELETE 			= 0x00000004;
		
		/// <summary>
		/// Creation dispositions; DriverIoctlBytes uses OPEN_EXISTING, so the device must already
		/// exist.
		/// </summary>
		public const UInt32 CREATE_NEW 					= 1;
		public const UInt32 CREATE_ALWAYS 				= 2;
		public const UInt32 OPEN_EXISTING 				= 3;
		public const UInt32 OPEN_ALWAYS 					= 4;
		public const UInt32 TRUNCATE_EXISTING 			= 5;

		/// <summary>
		/// Closes handles from CreateFile, which this class carries as UInt32 values; the IntPtr
		/// overload below closes filter ports.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern UInt32 CloseHandle(	UInt32 handle);

		[DllImport("kernel32.dll", SetLastError = true, CharSet=CharSet.Auto)]
		public static extern bool DeviceIoControl(
		[MarshalAs(UnmanagedType.U4)] UInt32 hDevice,
		[MarshalAs(UnmanagedType.U4)] UInt32 dwIoControlCode, 
		IntPtr lpInBuffer, 
		[MarshalAs(UnmanagedType.U4)] UInt32 nInBufferSize,
		IntPtr lpOutBuffer,
		[MarshalAs(UnmanagedType.U4)] UInt32 nOutBufferSize, 
		[MarshalAs(UnmanagedType.U4)] out Int32 lpBytesReturned, 
		[MarshalAs(UnmanagedType.U4)] UInt32 lpOverlapped);
		
		[DllImport("kernel32.dll", SetLastError = true, CharSet=CharSet.Auto)]
		public static extern UInt32 CreateFile (
		[MarshalAs(UnmanagedType.LPTStr)] String lpFileName, 
		[MarshalAs(UnmanagedType.U4)] UInt32 dwDesiredAccess, 
		[MarshalAs(UnmanagedType.U4)] UInt32 dwShareMode,
		[MarshalAs(UnmanagedType.LPStruct)] SecurityAttributes lpSecurityAttributes, 
		[MarshalAs(UnmanagedType.U4)] UInt32 dwCreationDisposition, 
		[MarshalAs(UnmanagedType.U4)] UInt32 dwFlagsAndAttributes, 
		[MarshalAs(UnmanagedType.U4)] UInt32 hTemplateFile);

		// see https://learn.microsoft.com/en-us/windows/win32/api/fltuser/nf-fltuser-filterconnectcommunicationport
		[DllImport("fltlib")]
		public static extern int FilterConnectCommunicationPort(
			[MarshalAs(UnmanagedType.LPWStr)] string portName,
			UInt32 options,
			IntPtr context,
			UInt32 sizeOfContext,
			IntPtr securityAttributes,
			ref IntPtr portPtr);

		[DllImport("Kernel32", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hPort);

		// see https://learn.microsoft.com/en-us/windows/win32/api/fltuser/nf-fltuser-filtersendmessage
		[DllImport("fltlib", SetLastError = true)]
		public static extern int FilterSendMessage(IntPtr hPort, 
			IntPtr lpInBuffer, UInt32 dwInBufferSize, 
			IntPtr lpOutBuffer, Int32 dwOutBufferSize, out int lpBytesReturned);

		/// <summary>
		/// Passed to CreateFile; sequential layout keeps the fields in SECURITY_ATTRIBUTES order:
		/// length, descriptor pointer, inherit flag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SecurityAttributes
		{
			public int nLength = Marshal.SizeOf(typeof(SecurityAttributes));
			public IntPtr lpSecurityDescriptor = IntPtr.Zero;
			public bool bInheritHandle = false;
		}
		
		/// <summary>
		/// Never instantiated here; only its marshaled size of 4096 bytes is used, as the upper
		/// bound on a request in the IOCTL and filter-port paths.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, Pack=1 )]
	    public struct IoctlBuffer
	    {
	    	public FixedBytes buffer;
	    	
	    	[StructLayout(LayoutKind.Sequential, Size=4096)]
	    	[System.Runtime.CompilerServices.UnsafeValueType]
	    	public struct FixedBytes {
	    		public byte FixedElementField;
	    	}
	    }

		// client/driver keys and nonce should be negotiated at a higher level
		// ie. protocol should have MsgTypes like VerifyID and Challenge/Response
		public static byte[] DriverRequestNonce(	string drivername, BeldetroKeyField kf )
		{
			// Stays empty unless a valid nonce reply arrives; DriverRequestMsg treats a
			// zero-length result as failure and sends nothing further.
			byte[] NonceArray = new byte[0];
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			UInt32 i;
			
			// The nonce request carries no nonce of its own, so the outer crypt message is built
			// with a null nonce.
			BeldetroDrvNonce nreq = new BeldetroDrvNonce(null, 0);
			BeldetroDrvCryptMsg cmsg = new BeldetroDrvCryptMsg(kf, MsgType.Get, nreq, null);
			BeldetroDrvCryptMsg crepl;

			try {
				crepl = (BeldetroDrvCryptMsg) DriverDoRequest(drivername, kf, cmsg, "GetNonce");
				if (crepl.valid && crepl.typeId==DataTypeID.CryptMsg)	{
					BeldetroDrvNonce rr = (BeldetroDrvNonce) crepl.Msg;
					if (rr.valid && rr.typeId == DataTypeID.Nonce)	{
						// Copies exactly nonceLen bytes, so the returned length is the nonce
						// length the driver reported.
						NonceArray = new byte[rr.nonceLen];
						for (i=0; i< NonceArray.Length; ++i)
							NonceArray[i] = rr.nonceData[i];
					}
				}
			} catch (Exception ) {
				// Any failure, including a failed cast of the reply, yields an empty nonce.
				NonceArray = new byte[0];
			}
			return NonceArray;
		}

		
		public static BeldetroDrvMessage DriverRequestMsg(	string drivername, BeldetroKeyField kf, BeldetroDrvMessage msg, MsgType msgtype)
		{
			// For example, MsgType.Get with a message whose typeId is Nonce gives "Get-Nonce".
			string rqstName = msgtype.ToString() + "-" + msg.typeId.ToString();
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			BeldetroDrvMessage rmsg = new BeldetroDrvMessage();
			byte[] Nonce;
			// Every request takes two round trips: one for a fresh nonce, then one for the message
			// encrypted with that nonce.
			Nonce = DriverRequestNonce( drivername, kf);
			if (Nonce.Length == 0)
				return rmsg;
			
			BeldetroDrvCryptMsg cmsg = new BeldetroDrvCryptMsg(kf, msgtype, msg, Nonce);
			
			rmsg = DriverDoRequest(drivername, kf, cmsg, rqstName);
			try {
			if (rmsg!=null)	
				if (rmsg.IsValid() && rmsg.typeId == DataTypeID.CryptMsg )
				{
					// The reply arrives as a crypt message; the caller receives only the decrypted
					// inner message.
					BeldetroDrvCryptMsg c_rmsg = rmsg as BeldetroDrvCryptMsg;
					rmsg = c_rmsg.Msg;
					if (rmsg.IsValid())
						return rmsg;
				}
			} catch (Exception ) {}
			// Reached on a null, invalid or non-crypt reply, or on an exception while unwrapping;
			// a default message is returned in each case.
			return new BeldetroDrvMessage();
		}
		
		
		private static BeldetroDrvMessage DriverDoRequest(string drivername, BeldetroKeyField kf, BeldetroDrvMessage msg, string requestName="" )
		{
			IntPtr pData = IntPtr.Zero;
			byte[] ObjectIn = new byte[0];
			BeldetroDrvMessage omsg = new BeldetroDrvMessage();
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			
			DataTypeID type = msg.typeId;

			// Matching is case-sensitive: exactly "Beldetro" uses a device IOCTL and exactly
			// "BeldetroFS" a filter port, while names starting with "TCP" or "PIPE" carry their
			// endpoint after colons. Any other name leaves ObjectIn empty, so a default message is
			// returned.
			if (drivername.Equals("Beldetro")) {
				ObjectIn = DriverIoctlBytes(drivername, msg.serialBytes, requestName );
			} else if (drivername.Equals("BeldetroFS")) {
				ObjectIn = DriverFltSendBytes(drivername, msg.serialBytes, requestName);
			} else if (drivername.StartsWith("TCP")) {
				ObjectIn = DriverTcpSendObj( drivername, msg.serialBytes, requestName);
			} else if (drivername.StartsWith("PIPE")) {
				ObjectIn = DriverPipeSendObj( drivername, msg.serialBytes, requestName);

			}
			if (ObjectIn.Length > 0)
			{
				// A non-empty reply is parsed as a crypt message with the same key field used to
				// build the request.
				omsg = new BeldetroDrvCryptMsg(kf, ObjectIn);
			}

			return omsg;
		}

		private static byte[] DriverIoctlBytes( string drivername, byte[] msgBytes, 
			string requestName = "")
		{
			IntPtr pData = IntPtr.Zero;
			UInt32 hDevice;
			int ioctlIn;
			byte[] ObjectIn = new byte[0];
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			SecurityAttributes secAttr = new SecurityAttributes();
			secAttr.nLength = (UInt16)Marshal.SizeOf(secAttr);
			secAttr.lpSecurityDescriptor = IntPtr.Zero;
			secAttr.bInheritHandle = false;
	
			// Opens the device path formed by prefixing \\.\ to the driver name, for example
			// \\.\Beldetro.
			hDevice = CreateFile(@"\\.\" + drivername , GENERIC_READ|GENERIC_WRITE, FILE_SHARE_WRITE, 
			secAttr, OPEN_EXISTING, 0, 0);
			Int32 err = Marshal.GetLastWin32Error();
			if (err  == 0x2)	// file not found
				return ObjectIn;
			if (err == 0x3)		// path not found
				return ObjectIn;
			
			// CTL_CODE(40001, 0x902, METHOD_BUFFERED, FILE_ANY_ACCESS)
			UInt32 ioCode = 0x9C412408;
			int buffSize = msgBytes.Length;
			// Requests larger than IoctlBuffer's 4096 bytes are refused before anything is sent.
			if (buffSize > Marshal.SizeOf(typeof(IoctlBuffer))) {
				CloseHandle(hDevice);
				return ObjectIn;
			}

			// One unmanaged buffer holds the request and then receives the reply, so it is widened
			// to at least 200 bytes to leave room for a reply longer than a short request. A
			// 64-byte request gets a 200-byte buffer; a 3000-byte request keeps 3000.
			if (buffSize<200)
				buffSize = 200;

			IntPtr pMsgBytes = Marshal.AllocHGlobal(buffSize); 
			if (pMsgBytes == IntPtr.Zero )
				return ObjectIn;
			
			try {
				Marshal.Copy(msgBytes, 0, pMsgBytes, msgBytes.Length);
				// Only msgBytes.Length bytes go in as input, but the whole buffer is offered for
				// output.
				DeviceIoControl(hDevice, ioCode, pMsgBytes, (uint)msgBytes.Length, 
					pMsgBytes, (uint)buffSize, out ioctlIn, 0);
				
				// ioctlIn is the number of bytes the driver wrote; zero leaves the reply empty.
				if (ioctlIn>0) {
					ObjectIn = new byte[ioctlIn];
					Marshal.Copy(pMsgBytes, ObjectIn, 0, ioctlIn);
				}
			} finally {
				// Frees the buffer even if DeviceIoControl or the copy throws.
				Marshal.FreeHGlobal(pMsgBytes);
			}
			CloseHandle(hDevice);
			
			return ObjectIn;
		}

		// use a filter port for this one
		private static byte[] DriverFltSendBytes( string drivername, byte[] msgBytes, string requestName = "")
		{
			int iolen;
			byte[] ObjectIn = new byte[0];
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			// establish connection to the filter communication port named after the driver
			IntPtr pHandle = IntPtr.Zero;
			// The port name is the driver name with a leading backslash; for example, "BeldetroFS"
			// becomes "\BeldetroFS". A negative HRESULT means the connect failed.
			int ioctlIn = FilterConnectCommunicationPort(@"\" + drivername, 0, IntPtr.Zero, 0, IntPtr.Zero, ref pHandle);	

			if (ioctlIn<0)		// error
				return ObjectIn;
			
			int buffSize = msgBytes.Length;
			// Uses the same 4096-byte cap and 200-byte minimum as the IOCTL path, because the port
			// also sends and receives through a single buffer.
			if (buffSize > Marshal.SizeOf(typeof(IoctlBuffer))) {
				CloseHandle(pHandle);
				return ObjectIn;
			}
			if (buffSize<200)
				buffSize = 200;

			IntPtr pMsgBytes = Marshal.AllocHGlobal(buffSize); 
			if (pMsgBytes == IntPtr.Zero ) {
				CloseHandle(pHandle);
				return ObjectIn;
			}
			
			try {
			Marshal.Copy(msgBytes, 0, pMsgBytes, msgBytes.Length);

			// iolen is the number of reply bytes the filter driver wrote into the shared buffer.
			FilterSendMessage(pHandle, pMsgBytes, (UInt32)msgBytes.Length, pMsgBytes, buffSize, out iolen);
			
			if (iolen>0) {
				
				ObjectIn = new byte[iolen];
				Marshal.Copy(pMsgBytes, ObjectIn, 0, iolen);
			}
			}	catch ( Exception ) { }
			// Runs after the catch, so an exception during the send or copy still releases the
			// buffer and the port.
			Marshal.FreeHGlobal(pMsgBytes);
			CloseHandle(pHandle);
			
			return ObjectIn;
		}

		private static byte[] DriverTcpSendObj( string drivername, byte[] msgBytes, string requestName = "")
		{
			int ioctlIn = 0;
			byte[] ObjectIn = new byte[0];
			byte[] recvBytes = new Byte[4096];
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
			
			char[] delim = {':'};
			// The name must have the form TCP:host:port, splitting into exactly three parts; a
			// non-numeric port throws inside the try and yields an empty reply.
			String[] elems = drivername.Split(delim);
			if (elems.Length != 3) return ObjectIn;
		
			try {
				System.Net.Sockets.TcpClient clientSocket = new System.Net.Sockets.TcpClient(elems[1], Convert.ToInt32(elems[2])); 
			System.Net.Sockets.NetworkStream nns = clientSocket.GetStream();

			nns.Write(msgBytes, 0, msgBytes.Length);
			// A single Read takes whatever has arrived, up to 4096 bytes, and uses it as the whole
			// reply.
			ioctlIn = nns.Read(recvBytes, 0, recvBytes.Length);
			
			if (ioctlIn>0) {
				ObjectIn = new byte[ioctlIn];
				Array.Copy(recvBytes, ObjectIn, ioctlIn);
			}
			nns.Close();
			clientSocket.Close();
			} catch (Exception ) { }
			
			return ObjectIn;
		}

		private static byte[] DriverPipeSendObj( string drivername, byte[] msgBytes, string requestName = "")
		{
			int ioctlIn = 0;
			byte[] ObjectIn = new byte[0];
			byte[] recvBytes = new Byte[4096];
			TraceLog log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");

			char[] delim = {':'};
			// The name must have the form PIPE:pipename, splitting into exactly two parts; the
			// pipe is opened on the local machine.
			String[] elems = drivername.Split(delim);
			if (elems.Length != 2) return ObjectIn;
		
			try {
				System.IO.Pipes.NamedPipeClientStream nns = new System.IO.Pipes.NamedPipeClientStream(".", elems[1], System.IO.Pipes.PipeDirection.InOut);
				Console.Write("DriverPipeSendObj(): Attempting to connect to pipe...");
				// Waits at most two seconds for a server pipe of that name; a timeout ends in the
				// catch below with an empty reply.
				nns.Connect(2000);
				nns.Write(msgBytes, 0, msgBytes.Length);
				// As with TCP, one Read of up to 4096 bytes is taken as the whole reply.
				ioctlIn = nns.Read(recvBytes, 0, recvBytes.Length);
				
				if (ioctlIn>0) {
					ObjectIn = new byte[ioctlIn];
					Array.Copy(recvBytes, ObjectIn, ioctlIn);
				}
				nns.Close();
			} catch (Exception ) { }
			
			return ObjectIn;
		}

	}
}
