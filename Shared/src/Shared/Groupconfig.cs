/*
 * Holds one group's settings: feature flags, a USB storage mode, a creation timestamp and a list
 * of port and IP address exceptions. Each exception object stores an int start and end, and a
 * single port or address is a range whose two ends are equal. Groupconfig keeps clones of added
 * exceptions, and its get methods return new clones split into single values and ranges. The
 * Obsolete properties map older short names onto these fields and lists. AdvConfig holds an int
 * version and an untyped settings object, starting with an AdvConfigV0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Shared
{
	[Serializable]
	public abstract class IPExceptionObject : ICloneable
    {
        /// <summary>
        /// Ports or addresses as plain ints; an IP address is packed into one int, as
        /// IPRangeException.IpIntToString reads it back.
        /// </summary>
        protected int start, end;

        public int Start
        {
            get { return start; }
        }

        public int End
        {
            get { return end; }
        }

        public object Clone()
        {
            // A shallow copy is enough because the only fields are the two ints, so the clone
            // shares no state with the original.
            return MemberwiseClone();
        }

        public bool isPortOrPortRange()
        {
            if (this is PortException || this is PortRangeException)
            {
                return true;
            }
            return false;
        }

        public bool isIPOrIPRange()
        {
            if (this is IPAddressException || this is IPRangeException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Two objects are equal when both or neither are port kinds and their Start and End match;
        /// an IPRangeException(5,5) is not equal to a PortRangeException(5,5). This equality drives
        /// Contains and Remove in Groupconfig.
        /// </summary>
        public override bool Equals(object OtherObject)
        {
            if (OtherObject == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, OtherObject))
            {
                return true;
            }

            if (OtherObject.GetType().IsValueType)
            {
                return false;
            }

            if (!OtherObject.GetType().IsSubclassOf(typeof(IPExceptionObject)))
            {
                return false;
            }

            IPExceptionObject OtherExceptionObject = (IPExceptionObject)OtherObject;

            if (OtherExceptionObject.isPortOrPortRange() != this.isPortOrPortRange())
            {
                return false;
            }

            return ((OtherExceptionObject.Start == this.Start) && (OtherExceptionObject.End == this.End));
        }

        public override int GetHashCode()
        {
            // For int, GetHashCode is the value itself, so (1024, 2048) hashes to 1024 ^ 2048 =
            // 3072; equal objects share Start and End and so share a hash.
            return Start.GetHashCode() ^ End.GetHashCode();
        }
	}

    [Serializable]
	public class PortRangeException : IPExceptionObject
	{
		/// <summary>
		/// Construct an instance which represents a range of ports
		/// A single port is a range where: Start == End
		/// </summary>        
        public PortRangeException(int Start, int End)
        {
			start = Start;
			end = End;	
		}

		override public String ToString(){
			return "PortRangeException: "+Start+"-"+End;
        }
		
	}
	
    [Serializable]
	public class IPRangeException : IPExceptionObject
	{
		/// <summary>
		/// Construct an instance which represents a range of IP addresses
		/// A single address is a range where: Start == End
		/// </summary>        
		public IPRangeException(int Start, int End){
			start = Start;
			end = End;	
		}

        protected string IpIntToString(int ip)
        {
            byte[] ipByteArray = BitConverter.GetBytes(ip);

            string IP = ipByteArray[3] + "." + ipByteArray[2] + "." + ipByteArray[1] + "." + ipByteArray[0];
            return IP;
        }

		override public string ToString() {
			return "IPRangeException: "+IpIntToString(Start)+"-"+IpIntToString(End);
		}
	}
	
	
	[Serializable]
	public class Groupconfig : ICloneable
	{
		public enum massstorage { locked = 0, open = 1, crypted = 2}
		/// <summary>
		/// Defaults for a new config: splash screen and tray icon on, network encryption and CD
		/// blocking off.
		/// </summary>
		public bool EnableSplashScreen = true, EnableNetworkEncryption = false, EnableTrayIcon = true, EnableCDBlocking = false;
		public massstorage USBMode = Shared.Groupconfig.massstorage.open;
        private List <IPExceptionObject> ipExceptionList = new List<IPExceptionObject>();
		/// <summary>
		/// Whole seconds since 1970-01-01 UTC at construction, truncated to Int32.
		/// </summary>
		public Int32 Timestamp;

        public Groupconfig()
        {
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            Timestamp = (Int32)t.TotalSeconds;
        }

		public object Clone() {
			return new Groupconfig(this);
		}

		// copy constructor
        public Groupconfig(Groupconfig Groupconfig)
        {
            // Each exception is cloned so the copy's list can be changed without touching the
            // source's entries.
            foreach (IPExceptionObject ExceptionObject in Groupconfig.ipExceptionList)
            {
                ipExceptionList.Add((IPExceptionObject)ExceptionObject.Clone());
            }
            this.EnableSplashScreen = Groupconfig.EnableSplashScreen;
            this.EnableNetworkEncryption = Groupconfig.EnableNetworkEncryption;
            this.EnableTrayIcon = Groupconfig.EnableTrayIcon;
            this.EnableCDBlocking = Groupconfig.EnableCDBlocking;
            this.USBMode = Groupconfig.USBMode;
            this.Timestamp = Groupconfig.Timestamp;
        }

        public void AddIPException(IPExceptionObject IPException)
        {
            // Contains uses Equals, so an entry of the same kind with the same start and end is
            // not added twice.
            if (ipExceptionList.Contains(IPException))
            {
                return;
            }

            // A clone is stored so later changes to the caller's object do not reach the list.
            ipExceptionList.Add((IPExceptionObject)IPException.Clone());
        }

        public void RemoveIPException(IPExceptionObject IPException)
        {
            // Remove also uses Equals, so an equal object removes the first matching entry, not
            // only the same instance.
            ipExceptionList.Remove(IPException);
        }

        public void ClearIPExceptions()
        {
            ipExceptionList.Clear();
        }

        public ReadOnlyCollection<IPExceptionObject> IPExceptionList
        {
            get
            {
                // A read-only view of the live list: it shows later additions and removals, and
                // its elements are the stored objects, not clones.
                return ipExceptionList.AsReadOnly();
            }
        }

        protected List<PortRangeException> getExceptionPortsAndPortRanges()
        {
            // Collects entries by kind, not by range; getPortExceptions and getPortRangeExceptions
            // then split these by whether Start equals End.
            List<PortRangeException> portsAndPortRanges = new List<PortRangeException>();
            
            foreach(IPExceptionObject ExceptionObject in this.ipExceptionList)
            {
                if(ExceptionObject.isPortOrPortRange())
                {
                    portsAndPortRanges.Add((PortRangeException)ExceptionObject);
                }
            }

            return portsAndPortRanges;
        }

        protected List<IPRangeException> getExceptionIPsAndIPRanges()
        {
            List<IPRangeException> IPsAndIPRanges = new List<IPRangeException>();

            foreach (IPExceptionObject ExceptionObject in this.ipExceptionList)
            {
                if (ExceptionObject.isIPOrIPRange())
                {
                    IPsAndIPRanges.Add((IPRangeException)ExceptionObject);
                }
            }

            return IPsAndIPRanges;
        }

        public List<PortRangeException> getPortExceptions()
        {
            List<PortRangeException> ports = new List<PortRangeException>();

            foreach(PortRangeException ExceptionPort in this.getExceptionPortsAndPortRanges())
            {
                // Start == End marks a single port; the result holds clones, so editing it leaves
                // the config unchanged.
                if(ExceptionPort.Start == ExceptionPort.End)
                {
                    ports.Add((PortRangeException)ExceptionPort.Clone());
                }
            }

            return ports;
        }

        public List<PortRangeException> getPortRangeExceptions()
        {
            List<PortRangeException> portRanges = new List<PortRangeException>();

            foreach (PortRangeException ExceptionPortRange in this.getExceptionPortsAndPortRanges())
            {
                if (ExceptionPortRange.Start != ExceptionPortRange.End)
                {
                    portRanges.Add((PortRangeException)ExceptionPortRange.Clone());
                }
            }
            return portRanges;
        }

        public List<IPRangeException> getIPExceptions()
        {
            List<IPRangeException> IPs = new List<IPRangeException>();

            foreach (IPRangeException ExceptionIP in this.getExceptionIPsAndIPRanges())
            {
                if (ExceptionIP.Start == ExceptionIP.End)
                {
                    IPs.Add((IPRangeException)ExceptionIP.Clone());
                }
            }

            return IPs;
        }

        public List<IPRangeException> getIPRangeExceptions()
        {
            List<IPRangeException> IPRanges = new List<IPRangeException>();

            foreach (IPRangeException ExceptionIPRange in this.getExceptionIPsAndIPRanges())
            {
                if (ExceptionIPRange.Start != ExceptionIPRange.End)
                {
                    IPRanges.Add((IPRangeException)ExceptionIPRange.Clone());
                }
            }
            return IPRanges;
        }

        [Obsolete("No longer supported, use getPortExceptions() instead")]
        public int[] ports
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionPort in getPortExceptions()) {
					l.Add(ExceptionPort.Start);
				}
				return l.ToArray();
            }
        }
        
		[Obsolete("No longer supported, use getPortRangeExceptions() instead")]
        public int[] pra
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionPR in getPortRangeExceptions()) {
					l.Add(ExceptionPR.Start);
				}
				return l.ToArray();
            }
        }
        
        [Obsolete("No longer supported, use getPortRangeExceptions()  instead")]
        public int[] prb
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionPR in getPortRangeExceptions()) {
					l.Add(ExceptionPR.End);
				}
				return l.ToArray();
            }
        }

        [Obsolete("No longer supported, use getIPExceptions() instead")]
        public int[] ips
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionIP in getIPExceptions()) {
					l.Add(ExceptionIP.Start);
				}
				return l.ToArray();
            }
        }
        
		[Obsolete("No longer supported, use getIPRangeExceptions() instead")]
        public int[] ipra
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionIPR in getIPRangeExceptions()) {
					l.Add(ExceptionIPR.Start);
				}
				return l.ToArray();
            }
        }
        
        [Obsolete("No longer supported, use getIPRangeExceptions() instead")]
        public int[] iprb
        {
			get {
				List<int> l = new List<int>();
				foreach(IPExceptionObject ExceptionIPR in getIPRangeExceptions()) {
					l.Add(ExceptionIPR.End);
				}
				return l.ToArray();
            }
        }

        [Obsolete("Use Config.EnableSplashScreen instead")]
        public bool splash
        {
            get { return this.EnableSplashScreen; }
            set { this.EnableSplashScreen = value; }
        }

        [Obsolete("Use Config.EnableNetworkEncryption instead")]
        public bool sl
        {
            get { return this.EnableNetworkEncryption; }
            set { this.EnableNetworkEncryption = value; }
        }

        [Obsolete("Use Config.EnableTrayIcon instead")]
        public bool tray
        {
            get { return this.EnableTrayIcon; }
            set { this.EnableTrayIcon = value; }
        }

        [Obsolete("Use Config.EnableCDBlocking instead")]
        public bool cd
        {
            get { return this.EnableCDBlocking; }
            set { this.EnableCDBlocking = value; }
        }

        [Obsolete("Use Config.USBMode instead")]
        public massstorage mass
        {
            get { return this.USBMode; }
            set { this.USBMode = value; }
        }

        [Obsolete("Use Config.Timestamp instead")]
        public Int32 date
        {
            get { return this.Timestamp; }
            set { this.Timestamp = value; }
        }
    }

	[Serializable]
	public class AdvConfig
	{
		/// <summary>
		/// Not set by any code in this class, so GetVersion returns 0 unless the field is filled
		/// from outside, for example by deserialization.
		/// </summary>
		private int version;
		private object advconfobj;

		public AdvConfig()
		{
			advconfobj = new AdvConfigV0();
		}

		public int GetVersion()
		{
			return version;
		}

		public object getAdvObj()
		{
			return advconfobj;
		}
		/// <summary>
		/// Accepts any object with no type check; callers of getAdvObj must cast to the type they
		/// expect.
		/// </summary>
		public void setAdvObj(object advo)
		{
			advconfobj = advo;
		}
	}
}
