/*
 * Holds the whole configuration: an AdvConfig and the list of computer groups. A new instance
 * starts with a default group and an isolation group, while the copy constructor clones each group
 * but shares the AdvConfig reference. The computer methods search all groups for a MAC and take
 * the first group or computer found, then move, add or remove computers by changing the stored
 * Group objects that Groups.Find returns.
 */
using System;
using System.Collections.Generic;
using Shared;

namespace Shared
{
	[Serializable]
	public class VolleConfig
	{
		private AdvConfig advcfg;
		private InstrumentedList<Group> internalGroupList = new InstrumentedList<Group>();

		public InstrumentedList<Group> Groups { get { return internalGroupList; } }
		[Obsolete("Use VolleConfig.Groups now")]
		public InstrumentedList<Group> groups { get { return internalGroupList; } }

		public AdvConfig GetAdvConfig()
		{
			return advcfg;
		}

		public void SetAdvConfig(AdvConfig x)
		{
			advcfg = x;
		}

		public VolleConfig()
		{
			advcfg = new AdvConfig();
			Groups.Add(new Group());
			Groups.Add(new Group(Shared.Group.IsolationGroupName));
		}

		/// <summary>
		/// Copies the groups and shares the AdvConfig, as BuildConfig in the panel does.
		/// </summary>
		public VolleConfig(VolleConfig volleConfig)
		{
			advcfg = volleConfig.advcfg;
			foreach (Group g in volleConfig.Groups)
				Groups.Add((Group)g.Clone());
		}

		public VolleConfig Clone()
		{
			return new VolleConfig(this);
		}

		public override string ToString()
		{
			string s="VolleConfig.ToString():\n";
			int count = 0;
			foreach (Group g in Groups)
			{
				// count only goes up for groups that are not null, so the number shown for a null
				// entry is how many groups were printed before it.
				if (g == null)
					s += string.Format("Group {0}:  NULL !!\n", count);
				else
				{
					s += g.ToString();
					count++;
				}
			}
			return s;
		}


		#region Group/Computer-Functions

		public Group FindGroupOfComputer(string mac)
		{
			foreach (Group g in Groups)
			{
				// Find(string) compares each computer's MAC with mac by case-sensitive string
				// equality.
				Computer c = g.Computers.Find(mac);
				if (c != null)
					return g;
			}
			return null;
		}

		public string FindGroupnameOfComputer(string mac)
		{
			Group g = FindGroupOfComputer(mac);
			if (g == null)
				return string.Empty;
			return g.groupname;
		}

		public Computer FindComputer(string mac)
		{
			foreach (Group g in Groups)
			{
				Computer c = g.Computers.Find(mac);
				if (c != null)
					return c;
			}
			return null;
		}

		public bool ContainsComputer(string mac)
		{
			if (FindComputer(mac) == null)
				return false;
			else
				return true;
		}

		public bool MoveComputerToGroup(string mac, string groupname)
		{
			// Groups.Find(string) returns the stored group, so changing its Computers here updates
			// this configuration.
			Group toGroup= Groups.Find(groupname);
			Group fromGroup = FindGroupOfComputer(mac);
			Computer c = FindComputer(mac);
			if (toGroup == null || fromGroup == null || c == null)
				return false;
			// Removing first matters when toGroup is fromGroup: adding first would be skipped as a
			// duplicate, and the removal would then lose the computer.
			fromGroup.Computers.Remove(c);
			toGroup.Computers.Add(c);
			return true;
		}

		public bool AddComputerToGroup(Computer comp, string groupname)
		{
			// Add clones comp and skips it if this group already holds that MAC, yet true is still
			// returned; other groups are not checked, so one MAC can end up in two groups.
			Group g = Groups.Find(groupname);
			if (g == null)
				return false;
			else
				g.Computers.Add(comp);
			return true;
		}

		public bool RemoveComputer(string mac)
		{
			Group g = FindGroupOfComputer(mac);
			Computer c = FindComputer(mac);
			if (g == null || c == null)
				return false;
			else
				g.Computers.Remove(c);
			return true;
		}


		public bool RemoveComputer(Computer comp)
		{
			return RemoveComputer(comp.mac);
		}

		#endregion
	}

}
