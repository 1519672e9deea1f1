/*
 * Represents a named group of computers together with its Groupconfig settings. Equality and
 * hashing use only the group name, so InstrumentedList can find a group by a name string and
 * treats two groups with the same name as duplicates. Naming a group after the isolation group,
 * ignoring case, switches on its restrictive settings; the copy constructor copies the settings
 * and the computers for Clone.
 */
using System;

namespace Shared
{
	/// <summary>
	/// Group object
	/// </summary>
	[Serializable]
	public class Group: System.ICloneable, ConfigObject
	{
		public static readonly string DefaultGroupName = "DefaultGroup";
		public static readonly string IsolationGroupName = "IsolationGroup";

		public string groupname=DefaultGroupName;
		private InstrumentedList<Computer> computerList = new InstrumentedList<Computer>();

		public Groupconfig conf = new Groupconfig();

		[Obsolete("Use Group.Computers instead")]
		public InstrumentedList<Computer> computer { get { return computerList; } }
		public InstrumentedList<Computer> Computers {  get { return computerList; } }

		public Group()
		{
		}

		public Group(string Name)
		{
			this.groupname = Name;
			// The check ignores case, so a name such as isolationgroup also gets these settings,
			// while the name is kept as given and Equals later compares it case-sensitively.
			if (Name.Equals(Group.IsolationGroupName, StringComparison.CurrentCultureIgnoreCase))
			{
				conf.EnableCDBlocking = true;
				conf.EnableNetworkEncryption = true;
				conf.USBMode = Groupconfig.massstorage.locked;
				conf.EnableSplashScreen = true;
				conf.EnableTrayIcon = true;
			}
		}

        	public Group(Group group)
		{
			// Calls Groupconfig.Clone instead of sharing the source's conf reference.
			conf=(Groupconfig) group.conf.Clone();
			// Computers.Add clones again, so each computer is copied twice here, and source
			// entries with the same MAC are kept only once.
			foreach (Computer c in group.Computers)
				Computers.Add((Computer)c.Clone());
			// string.Clone returns the same instance, which is fine because strings are immutable.
			groupname=(string)group.groupname.Clone();
		}

		public object Clone()
		{
			return new Group(this);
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
				if (this.getKey().Equals((string)OtherObject))
					return true;
				else
					return false;
			}
			// This type check stops an instance of a derived type from equalling a Group that has
			// the same name.
			if(this.GetType()!=OtherObject.GetType())
				return false;
			return CompareGroups(this, (Group)OtherObject);
		}

		private bool CompareGroups(Group a, Group b)
		{
			if(a.groupname!=b.groupname)
				return false;
			return true;
		}

		/// <summary>
		/// Hashes the name alone, as Equals compares only the name.
		/// </summary>
		public override int GetHashCode()
		{
			return this.groupname.GetHashCode();
		}

		public string getKey()
		{
			return groupname;
		}

		public override string ToString()
		{
			string s = string.Format("Group '{0}'\n", groupname);
			s += string.Format("  EnableNetworkEncryption: {0}   USBMode: {1}   EnableTrayIcon: {2}   EnableSplashScreen: {3}\n",
				conf.EnableNetworkEncryption, conf.USBMode, conf.EnableTrayIcon, conf.EnableSplashScreen);


			s += "  Network Exceptions:\n";
			foreach (IPExceptionObject exo in conf.IPExceptionList)
				s += string.Format("    {0}\n", exo.ToString());

			s += "  Contained Computers:\n";
			foreach (Computer c in Computers)
			{
				if (c == null)
					s += "    NULL Entry in Computers\n";
				else
					s += string.Format("    Computer: {0}\n", c.ToString());
			}

			return s;
		}
	}
}
