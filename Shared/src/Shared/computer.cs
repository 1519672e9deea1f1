/*
 * Describes a client computer by MAC, IP, hostname and a server flag string. Its identity is the
 * MAC alone: Equals matches a Computer with the same MAC or a string equal to the MAC, and
 * GetHashCode hashes the MAC, which InstrumentedList's key lookups and duplicate check rely on.
 */
using System;

namespace Shared
{
	/// <summary>
	/// Client-Computer object
	/// </summary>
	[Serializable]
	public class Computer: System.ICloneable, ConfigObject
	{
		public string mac="";
		public string ip="";
		public string hostname="";
		public string isserver="";

		public Computer()
		{
		}

		public Computer(Computer Computer)
		{
			mac = Computer.mac;
			ip = Computer.ip;
			hostname = Computer.hostname;
			isserver = Computer.isserver;
		}

		public Computer(string mac)
		{
			this.mac = mac;
		}

		//Deep copy clone this machine
		public object Clone()
		{
			return new Computer(this);
		}

		//For usage in InstrumentedList
		public override bool Equals(object OtherObject)
		{
			if (OtherObject == null)
				return false;
			if (object.ReferenceEquals(this, OtherObject))
				return true;

			if (OtherObject.GetType().Equals(typeof(string)))
			{
				// The comparison is ordinal and case-sensitive, so MACs must be written the same
				// way to match.
				if (this.getKey().Equals((string)OtherObject))
					return true;
				else
					return false;
			}
			return CompareComputers(this, (Computer)OtherObject);
		}

		public override int GetHashCode()
		{
			return this.mac.GetHashCode();
		}

		private bool CompareComputers(Computer a, Computer b)
		{
			if (a.mac != b.mac)
				return false;
			return true;
		}

		public string getKey()
		{
			return mac;
		}


		public override string ToString()
		{
			return "Hostname: " + hostname + " IP: " + ip + " MAC: " + mac + " isServer: " + isserver;
		}
	}
}
