/*
 * Keeps an in-memory model of groups and computers, syncs it with a server as a VolleConfig, and
 * supports editing one group's settings at a time. Both arrays are replaced rather than resized on
 * every add or remove, and GroupEntries stays ordered by GroupEntry.CompareTo. Computers point to
 * their group only by name, and each GroupEntry's ComputerCount is kept in step by AddComputer,
 * RemoveComputer and MoveComputer. Connect fetches a config over TCP and LoadConfig rebuilds the
 * model from it. Each edit sets HasPendingChanges, and Synchronize then rebuilds a config through
 * BuildConfig and AppendGroup and sends it with SendConfigTo. Group settings are edited on a copy
 * in EditingConfig, which is stored back or dropped by CommitGroupEdit or CancelGroupEdit.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

using Shared;


public sealed class GroupManager
{
	private static TraceLog Log = TraceLog.getLogger(StringTable.Get(555732481), StringTable.Get(555732499));

	public ComputerEntry[] ComputerEntries;
	public GroupEntry[] GroupEntries;
	public Shared.VolleConfig ActiveConfig;
	public string ServerAddress;
	public bool IsConnected;
	public bool HasPendingChanges;
	public GroupEntry EditingGroup;
	public Shared.Groupconfig EditingConfig;
	/// <summary>
	/// Every group-name and MAC lookup, and every search, uses this comparison taken from
	/// GroupEntry, so matching here follows the same rule as GroupEntry.
	/// </summary>
	public StringComparison NameComparison = GroupEntry.NameComparison;
	public string DefaultGroupName = GroupEntry.DefaultGroupName;
	public string IsolationGroupName = GroupEntry.IsolationGroupName;

	/// <summary>
	/// The constructor does not contact the server. It only seeds the two built-in groups with a
	/// count of 0, so DetachComputer and RemoveGroup always have somewhere to move computers.
	/// </summary>
	public GroupManager(string ip = "127.0.0.1")
    {
		GroupEntries = new GroupEntry[0];
		ComputerEntries = new ComputerEntry[0];
		ServerAddress = ip;
		IsConnected = false;
		if (!IsConnected) {
			IsConnected = CreateGroup(DefaultGroupName, string.Empty);
			if (IsConnected) {
				CreateGroup(IsolationGroupName, string.Empty);
			}
		}
		// AddGroup sets HasPendingChanges, so it is cleared here and a fresh manager has nothing
		// to push.
		HasPendingChanges = false;
	}
    /// <summary>
    /// An empty address falls back to ServerAddress. ServerAddress is replaced only after a config
    /// has been fetched and loaded from the new address.
    /// </summary>
    public bool Connect(string address)
    {
		if (string.IsNullOrEmpty(address)) {
			address = ServerAddress;
		}

		// FetchConfig returns null on a timeout, a non-Ok result or any exception, so a failed
		// connect leaves the current model untouched.
		VolleConfig config = FetchConfig(address);
		if (config == null) {
			return false;
		}
		if (LoadConfig(config)) {
			// A fetched config may lack the isolation group. It is recreated so DetachComputer
			// and RemoveGroup can move computers into it.
			if (!GroupExists(IsolationGroupName)) {
				CreateGroup(IsolationGroupName, string.Empty);
			}
			ActiveConfig = config;
			ServerAddress = address;
			IsConnected = true;
			// LoadConfig and CreateGroup both set HasPendingChanges; it is cleared because the
			// model now matches what the server sent.
			HasPendingChanges = false;
			return true;
		} else {
			if (ActiveConfig != null) {
				LoadConfig(ActiveConfig);
			}
			return false;
		}
	}
    public bool Synchronize(string address)
    {
		// IsConnected is already set by the constructor; ActiveConfig stays null until Connect or
		// the caller sets it, and both the push and BuildConfig need it.
		if (!IsConnected || ActiveConfig == null) {
			return false;
		}

		if (string.IsNullOrEmpty(address)) {
			address = ServerAddress;
		}

		// A new config is built only when the model has changed. Otherwise the last fetched or
		// built ActiveConfig is pushed again unchanged.
		if (HasPendingChanges) {
			VolleConfig config = BuildConfig();
			if (config == null) {
				return false;
			}
			// ActiveConfig is replaced before the push. If the push fails, HasPendingChanges stays
			// true and the next call builds the config again.
			ActiveConfig = config;
		}

		if (PushConfig(address)) {
			HasPendingChanges = false;
			return true;
		}
		return false;
	}
    /// <summary>
    /// Unlike Synchronize, an empty address is refused rather than replaced by ServerAddress, and
    /// ActiveConfig is sent as it stands without rebuilding.
    /// </summary>
    public bool PushConfig(string address)
    {
		if (!IsConnected) {
			return false;
		}

		if (string.IsNullOrEmpty(address)) {
			return false;
		}

		return SendConfigTo(address, ActiveConfig);
	}
    /// <summary>
    /// Replaces the whole model with the content of config. Each group gets a fresh Group object,
    /// but each Computer from config is stored by reference in its new entry. Computers that fail
    /// AddComputer's checks, such as an empty MAC or hostname or a MAC already seen, are skipped
    /// without notice. If a group name repeats, AddGroup refuses the second group, but its
    /// computers still join the first group of that name.
    /// </summary>
    public bool LoadConfig(VolleConfig config)
    {
		if (config == null) {
			return false;
		}

		TraceMessage(config, StringTable.Get(555732524));

		ClearComputers();
		ClearGroups();

		foreach (Group source in config.Groups) {
			if (source == null)
				continue;

			Group copy = new Group();

			copy.conf = (Groupconfig)source.conf.Clone();
			copy.groupname = source.groupname;
			// The count starts at 0 because AddComputer below increments ComputerCount once for each
			// computer it accepts.
			AddGroup(copy.groupname, copy, 0);

			if (source.Computers == null)
				continue;

			foreach (Computer cc in source.Computers) {
				if (cc != null) {
					AddComputer(cc.mac, cc, source.groupname, false, string.Empty, string.Empty);
				}
			}
		}

		return true;
	}
    /// <summary>
    /// Returns an empty config when not connected or when there are no groups. Otherwise each group
    /// is appended in sorted GroupEntries order, and the advanced settings are copied from
    /// ActiveConfig, which must therefore be non-null.
    /// </summary>
    public VolleConfig BuildConfig()
    {
		VolleConfig config = new VolleConfig();

		if (config == null || !IsConnected || GroupEntries.Length == 0) {
			return config;
		}

		TraceMessage(config, StringTable.Get(555732543));

		foreach (GroupEntry entry in GroupEntries) {
			config = AppendGroup(config, entry);
		}

		TraceMessage(config, StringTable.Get(555732580));

		config.SetAdvConfig(ActiveConfig.GetAdvConfig());

		return config;
	}
    /// <summary>
    /// Makes sure a Group named like the entry exists in config, then gives it the entry's own conf
    /// object. It then adds every ComputerEntry whose GroupName matches that name. Membership is
    /// decided by name alone; ComputerCount is not read here.
    /// </summary>
    private VolleConfig AppendGroup(VolleConfig config, GroupEntry entry)
    {
		if (config == null || entry == null) {
			return config;
		}

		if (!config.Groups.Contains(entry.Name)) {
			config.Groups.Add(new Group(entry.Name));
		}

		Group g = entry.Group;

		Group target = config.Groups.Find(entry.Name);

		if (target == null) {
			return config;
		}

		target.conf = g.conf;

		foreach (ComputerEntry computerEntry in ComputerEntries) {
			if (string.Compare(computerEntry.GroupName, entry.Name, NameComparison) == 0) {
				AddComputerToGroup(computerEntry.Computer, target);
			}
		}

		return config;
	}
    public void TraceMessage(VolleConfig config, string message)
    {
	}
    /// <summary>
    /// Group counters are left untouched, which is why LoadConfig clears the groups right after
    /// this.
    /// </summary>
    public void ClearComputers()
    {
		ComputerEntries = new ComputerEntry[0];
		HasPendingChanges = true;
	}
    /// <summary>
    /// The key is the mac argument. It, computer.mac and computer.hostname must all be non-empty.
    /// Fails on a duplicate key or unknown group; otherwise grows the array by one and increments
    /// ComputerCount, which RemoveComputer and MoveComputer decrement in step.
    /// </summary>
    public bool AddComputer(string mac, Computer computer, string groupName, bool isManual, string note, string description)
    {
		if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(computer.mac) || string.IsNullOrEmpty(computer.hostname)) {
			return false;
		}

		if (ContainsComputer(mac)) {
			return false;
		}

		GroupEntry group = FindGroup(groupName);
		if (group == null) {
			return false;
		}

		// The array is rebuilt one slot larger, with existing order kept and the new entry last.
		// For example, with 3 entries the new one lands at index 3. The counter changes only after
		// every check has passed.
		ComputerEntry[] newComputers = new ComputerEntry[ComputerEntries.Length + 1];
		int j = 0;
		foreach (ComputerEntry existing in ComputerEntries) {
			newComputers[j] = existing;
			j++;
		}

		newComputers[j] = new ComputerEntry();
		newComputers[j].Mac = mac;
		newComputers[j].Computer = computer;
		newComputers[j].GroupName = groupName;
		newComputers[j].IsManual = isManual;
		newComputers[j].Note = note;
		newComputers[j].Description = description;

		group.ComputerCount++;

		ComputerEntries = newComputers;
		HasPendingChanges = true;

		return true;
	}
    /// <summary>
    /// Looks the MAC up with NameComparison and shrinks the array by one, dropping only the found
    /// entry by reference. If the entry's group no longer exists, nothing changes and false is
    /// returned.
    /// </summary>
    public bool RemoveComputer(string mac)
    {
		if (string.IsNullOrEmpty(mac)) {
			return false;
		}

		ComputerEntry entry = FindComputer(mac);
		if (entry == null) {
			return false;
		}

		GroupEntry group = FindGroup(entry.GroupName);
		if (group == null) {
			return false;
		}

		ComputerEntry[] newComputers = new ComputerEntry[ComputerEntries.Length - 1];
		int index = 0;
		foreach (ComputerEntry c in ComputerEntries) {
			if (!object.ReferenceEquals(c, entry)) {
				newComputers[index] = c;
				index++;
			}
		}

		group.ComputerCount--;

		ComputerEntries = newComputers;
		HasPendingChanges = true;

		return true;
	}
    /// <summary>
    /// Returns the result of the RemoveComputer or MoveComputer call it makes. It returns false for
    /// an empty or unknown MAC, or when the computer's group cannot be found.
    /// </summary>
    public bool DetachComputer(string mac)
    {
		if (string.IsNullOrEmpty(mac)) {
			return false;
		}

		ComputerEntry entry = FindComputer(mac);
		if (entry == null) {
			return false;
		}

		GroupEntry group = FindGroup(entry.GroupName);
		if (group == null) {
			return false;
		}

		// Computers in a built-in group are deleted outright. Elsewhere they fall back to the
		// isolation group, then to the default group.
		if (group.Name == DefaultGroupName || group.Name == IsolationGroupName) {
			return RemoveComputer(mac);
		} else {
			if (GroupExists(IsolationGroupName)) {
				return MoveComputer(mac, IsolationGroupName);
			} else {
				if (GroupExists(DefaultGroupName)) {
					return MoveComputer(mac, DefaultGroupName);
				}
				return false;
			}
		}
	}
    /// <summary>
    /// A linear scan that returns the first entry whose MAC matches under NameComparison, or null
    /// if none does.
    /// </summary>
    public ComputerEntry FindComputer(string mac)
    {
		foreach (ComputerEntry entry in ComputerEntries) {
			if (string.Compare(entry.Mac, mac, NameComparison) == 0) {
				return entry;
			}
		}

		return null;
	}
    public ComputerEntry[] SearchComputers(string text, bool byHostname, bool byIp, bool byGroup, bool byNote)
    {
		if (!(byHostname || byIp || byGroup)) {
			return null;
		}
		if (text == null) {
			return null;
		}

		if (text == string.Empty) {
			return ComputerEntries;
		}

		List<ComputerEntry> matches = new List<ComputerEntry>();
		char[] separators = { ' ' };
		string[] words = text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
		foreach (ComputerEntry entry in ComputerEntries) {
			for (int j = 0; j < words.Length; j++) {
				bool found = false;
				if (byHostname) {
					if (entry.Computer.hostname.IndexOf(words[j], NameComparison) >= 0) {
						found = true;
					}
				}
				if (byIp) {
					if (entry.Computer.ip.IndexOf(words[j], NameComparison) >= 0) {
						found = true;
					}
				}
				if (byGroup) {
					if (entry.GroupName.IndexOf(words[j], NameComparison) >= 0) {
						found = true;
					}
				}
				if (byNote) {
					if (entry.Note.IndexOf(words[j], NameComparison) >= 0) {
						found = true;
					}
				}

				// One word that matches no selected field rejects the entry at once. The entry is
				// added only once the last word has matched.
				if (!found) {
					break;
				}
				if (j == words.Length - 1) {
					matches.Add(entry);
				}
			}
		}

		if (matches.Count == 0) {
			return null;
		}

		return matches.ToArray();
	}
    public bool ContainsComputer(string mac)
    {
		if (FindComputer(mac) != null) {
			return true;
		}
		return false;
	}
    /// <summary>
    /// An empty group name means the default group. Moving into the group the computer is already
    /// in returns true and changes nothing. Only GroupName and the two counters change; the array
    /// is not replaced.
    /// </summary>
    public bool MoveComputer(string mac, string groupName)
    {
		if (string.IsNullOrEmpty(mac)) {
			return false;
		}

		if (string.IsNullOrEmpty(groupName)) {
			groupName = DefaultGroupName;
		}

		ComputerEntry entry = FindComputer(mac);
		if (entry == null) {
			return false;
		}
		if (groupName.Equals(entry.GroupName, NameComparison)) {
			return true;
		}

		GroupEntry source = FindGroup(entry.GroupName);
		if (source == null) {
			return false;
		}

		GroupEntry target = FindGroup(groupName);
		if (target == null) {
			return false;
		}

		entry.GroupName = groupName;

		source.ComputerCount--;
		target.ComputerCount++;

		HasPendingChanges = true;

		return true;
	}
    /// <summary>
    /// A new MAC creates a Computer in the default group marked as manual, and AddComputer applies
    /// its usual checks. A known MAC is updated in place: its note, description, IP and hostname
    /// change, it is marked manual, and its group stays the same. A null note becomes empty;
    /// description is stored as given.
    /// </summary>
    public bool AddOrUpdateComputer(string mac, string ip, string hostname, string note, string description)
    {
		bool result = false;

		if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(hostname)) {
			return false;
		}

		if (note == null) {
			note = string.Empty;
		}

		ComputerEntry entry = FindComputer(mac);
		if (entry == null) {
			Computer c = new Computer();
			c.ip = ip;
			c.mac = mac;
			c.hostname = hostname;

			result = AddComputer(mac, c, DefaultGroupName, true, note, description);
		} else {
			entry.IsManual = true;
			entry.Note = note;
			entry.Description = description;
			entry.Computer.ip = ip;
			entry.Computer.hostname = hostname;
			result = true;
		}

		return result;
	}
    public void ClearGroups()
    {
		GroupEntries = new GroupEntry[0];
		HasPendingChanges = true;
	}
    /// <summary>
    /// Returns false if the name is already taken. The new entry is inserted just before the first
    /// existing entry for which entry.CompareTo(existing) is negative, or appended if there is
    /// none. For example, with [A, C] and B ordered between them, A is copied, B is placed before
    /// C, and the result is [A, B, C].
    /// </summary>
    public bool AddGroup(string name, Group group, int count)
    {
		int index;

		if (GroupExists(name)) {
			return false;
		}

		GroupEntry entry = new GroupEntry();
		entry.Name = name;
		entry.ComputerCount = count;
		entry.Group = group;

		bool inserted = false;

		GroupEntry[] newGroups = new GroupEntry[GroupEntries.Length + 1];
		index = 0;
		foreach (GroupEntry existing in GroupEntries) {
			if (inserted) {
				newGroups[index] = existing;
				index++;
			} else {
				if (entry.CompareTo(existing) < 0) {
					newGroups[index] = entry;
					index++;
					inserted = true;
				}

				newGroups[index] = existing;
				index++;
			}
		}
		if (!inserted) {
			newGroups[index] = entry;
			index++;
			inserted = true;
		}

		GroupEntries = newGroups;

		HasPendingChanges = true;

		return true;
	}
    /// <summary>
    /// The template's conf is deep-copied with BinaryFormatter, so later edits to one group do not
    /// reach the other. An unknown or empty template leaves the defaults from new Group(name).
    /// </summary>
    public bool CreateGroup(string name, string templateName)
    {
		if (GroupExists(name)) {
			return false;
		}

		Group g = new Group(name);

		if (!string.IsNullOrEmpty(templateName)) {
			GroupEntry template = FindGroup(templateName);
			if (template != null) {
				g.conf = CloneGroupConfig(template.Group.conf);
			}
		}

		return AddGroup(name, g, 0);
	}
    public GroupEntry FindGroup(string name)
    {
		for (int j = 0; j < GroupEntries.Length; j++) {
			GroupEntry g = GroupEntries[j];
			if (string.Compare(g.Name, name, NameComparison) == 0) {
				return g;
			}
		}

		return null;
	}
    /// <summary>
    /// IndexOf(prefix) == 0 means the name starts with prefix under NameComparison, so an empty
    /// prefix returns every group. It returns null for a null prefix or if the scan throws.
    /// </summary>
    public GroupEntry[] FindGroupsByPrefix(string prefix)
    {
		if (prefix == null) {
			return null;
		}

		List<GroupEntry> result = new List<GroupEntry>();

		try {
			foreach (GroupEntry g in GroupEntries)
				if (g.Name.IndexOf(prefix, NameComparison) == 0)
					result.Add(g);
		} catch (Exception) {
			return null;
		}

		return result.ToArray();
	}
    public bool GroupExists(string name)
    {
		if (FindGroup(name) != null) {
			return true;
		}
		return false;
	}
    /// <summary>
    /// Renames both the GroupEntry and its Group, then re-sorts because the order depends on the
    /// name. It then repoints every computer of the old name, so membership by name keeps working.
    /// It fails if newName is already taken.
    /// </summary>
    public bool RenameGroup(string oldName, string newName)
    {
		if (string.IsNullOrEmpty(oldName)) {
			return false;
		}
		if (string.IsNullOrEmpty(newName)) {
			return false;
		}
		if (GroupExists(newName)) {
			return false;
		}

		GroupEntry group = FindGroup(oldName);
		if (group == null) {
			return false;
		}

		group.Name = newName;
		group.Group.groupname = newName;

		Array.Sort(GroupEntries);

		foreach (ComputerEntry entry in ComputerEntries) {
			if (string.Compare(entry.GroupName, oldName, NameComparison) == 0) {
				entry.GroupName = newName;
			}
		}

		HasPendingChanges = true;

		return true;
	}
    public bool RemoveGroup(string name)
    {
		if (string.IsNullOrEmpty(name)) {
			return false;
		}

		string fallbackGroupName;
		// The built-in groups can never be removed. The fallback is the isolation group if it
		// exists, otherwise the default group.
		if (string.Compare(DefaultGroupName, name, NameComparison) == 0 || string.Compare(IsolationGroupName, name, NameComparison) == 0) {
			return false;
		}
		GroupEntry group = null;
		if (GroupExists(IsolationGroupName)) {
			fallbackGroupName = IsolationGroupName;
		} else {
			fallbackGroupName = DefaultGroupName;
		}

		int count = 0;
		foreach (GroupEntry existing in GroupEntries) {
			if (string.Compare(existing.Name, name, NameComparison) == 0) {
				group = existing;
			}
			count++;
		}
		if (group == null) {
			return false;
		}

		// MoveComputer only rewrites GroupName and does not replace the array, so iterating it
		// here is unaffected. Members move before the group is dropped, since MoveComputer needs
		// the source group to decrement ComputerCount.
		foreach (ComputerEntry computer in ComputerEntries) {
			if (string.Compare(computer.GroupName, name, NameComparison) == 0) {
				MoveComputer(computer.Mac, fallbackGroupName);
			}
		}

		// AddGroup refuses duplicate names, so exactly one entry is skipped and the new array, one
		// slot shorter, is filled completely.
		GroupEntry[] newGroups = new GroupEntry[GroupEntries.Length - 1];
		count = 0;
		foreach (GroupEntry entry in GroupEntries) {
			if (string.Compare(entry.Name, group.Name, NameComparison) != 0) {
				newGroups[count] = entry;
				count++;
			}
		}
		GroupEntries = newGroups;
		HasPendingChanges = true;

		return true;
	}
    /// <summary>
    /// Only one edit can be open at a time. EditingConfig is a BinaryFormatter deep copy, so the
    /// group is unchanged until CommitGroupEdit.
    /// </summary>
    public bool BeginGroupEdit(string name)
    {
		if (EditingGroup != null || EditingConfig != null) {
			return false;
		}

		EditingGroup = FindGroup(name);
		if (EditingGroup == null) {
			return false;
		}

		EditingConfig = CloneGroupConfig(EditingGroup.Group.conf);
		if (EditingConfig == null) {
			EditingGroup = null;
			return false;
		}

		return true;
	}
    /// <summary>
    /// An empty name matches whichever edit is open. Any other name must equal EditingGroup.Name
    /// exactly, using == rather than NameComparison.
    /// </summary>
    public bool CancelGroupEdit(string name)
    {
		if (EditingGroup == null || EditingConfig == null || (name != string.Empty && name != EditingGroup.Name)) {
			return false;
		}

		EditingGroup = null;
		EditingConfig = null;

		return true;
	}
    /// <summary>
    /// Stores the edited copy as the group's conf and closes the edit. Name matching works the same
    /// way as in CancelGroupEdit.
    /// </summary>
    public bool CommitGroupEdit(string name)
    {
		if (EditingGroup == null || EditingConfig == null || (name != string.Empty && name != EditingGroup.Name)) {
			return false;
		}

		EditingGroup.Group.conf = EditingConfig;

		EditingGroup = null;
		EditingConfig = null;

		return true;
	}
    /// <summary>
    /// A deep copy made by serializing to memory and reading back, which needs Group to be
    /// serializable.
    /// </summary>
    public Group CloneGroup(Group group)
    {
		using (MemoryStream ms = new MemoryStream()) {
			BinaryFormatter f = new BinaryFormatter();
			f.Serialize(ms, group);
			ms.Position = 0;
			return f.Deserialize(ms) as Group;
		}
	}
    public Groupconfig CloneGroupConfig(Groupconfig config)
    {
		using (MemoryStream stream = new MemoryStream()) {
			BinaryFormatter formatter = new BinaryFormatter();
			formatter.Serialize(stream, config);
			stream.Position = 0;
			return formatter.Deserialize(stream) as Groupconfig;
		}
	}
    /// <summary>
    /// Only the Start of each exception is shown, as a dotted address.
    /// </summary>
    public string[] GetIpExceptionStrings(Groupconfig config)
    {
		List<IPRangeException> exceptions = config.getIPExceptions();
		string[] strings = new string[exceptions.Count];
		int i = 0;
		foreach (IPRangeException exception in exceptions)
			strings[i++] = FormatIp(exception.Start);
		return strings;
	}
    /// <summary>
    /// Each range is shown as the start and end addresses joined by a StringTable separator.
    /// </summary>
    public string[] GetIpRangeExceptionStrings(Groupconfig config)
    {
		List<IPRangeException> exceptions = config.getIPRangeExceptions();
		string[] strings = new string[exceptions.Count];
		int i = 0;
		foreach (IPRangeException exception in exceptions)
			strings[i++] = FormatIp(exception.Start) + StringTable.Get(555732598) + FormatIp(exception.End);
		return strings;
	}
    public string[] GetPortExceptionStrings(Groupconfig config)
    {
		List<PortRangeException> exceptions = config.getPortExceptions();
		string[] strings = new string[exceptions.Count];
		int i = 0;
		foreach (PortRangeException exception in exceptions)
			strings[i++] = exception.Start.ToString();
		return strings;
	}
    public string[] GetPortRangeExceptionStrings(Groupconfig config)
    {
		List<PortRangeException> exceptions = config.getPortRangeExceptions();
		string[] strings = new string[exceptions.Count];
		int i = 0;
		foreach (PortRangeException exception in exceptions)
			strings[i++] = exception.Start.ToString() + StringTable.Get(555732598) + exception.End.ToString();
		return strings;
	}
    /// <summary>
    /// BitConverter uses the machine's byte order. On a little-endian machine bytes[3] is the most
    /// significant byte, so it is printed first. For example, 0x0A000001 gives bytes [1,0,0,10] and
    /// prints 10, 0, 0, 1 joined by the separator.
    /// </summary>
    private string FormatIp(int value)
    {
		byte[] bytes = BitConverter.GetBytes(value);
		return (
			bytes[3] +
			StringTable.Get(555732600) + bytes[2] +
			StringTable.Get(555732600) + bytes[1] +
			StringTable.Get(555732600) + bytes[0]);
	}
    private void AddComputerToGroup(Computer computer, Group group)
    {
		group.Computers.Add(computer);
	}
    /// <summary>
    /// Connects to address on LicenseTools.ClPort, sends a GetConfig request through
    /// ObjectSendSecure keyed with the hardware id, and reads back a Result. The config is returned
    /// only when the code is Ok; every other outcome, including exceptions, gives null.
    /// </summary>
    private VolleConfig FetchConfig(string address)
    {
		VolleConfig result = null;

		TcpClient client = null;
		try {
			GroupEvent request = new GroupEvent();
			request.evnt = gevent.GetConfig;
			request.data = null;
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client = new TcpClient();
			try {
				IAsyncResult IAR = socket.BeginConnect(address, LicenseTools.ClPort, null, null);
				// The connect waits at most 5000 ms. A timeout throws into the catch just below,
				// so the method returns null and the socket is closed in finally.
				bool success = IAR.AsyncWaitHandle.WaitOne(5000, true);
				if (!success) {
					throw (new ApplicationException(StringTable.Get(555732608)));
				}
				client.Client = socket;
				if (LicenseTools.ObjectSendSecure(client.GetStream(), request, HardwareIdProvider.GetHardwareId(), true)) {
					Result res = (Result)LicenseTools.ObjectReceiveSecure(client.GetStream(), HardwareIdProvider.GetHardwareId(), true);
					if (res != null) {
						if (res.Code == Result.ResultCode.Ok) {
							result = (VolleConfig)res.Value;
						}
					}
				}
			} catch {
			} finally {
				socket.Close();
			}
			if (client != null) {
				client.Close();
			}
		} catch {
		}

		return result;
	}
    /// <summary>
    /// Same exchange as FetchConfig but sends a SetConfig request carrying config. It returns true
    /// only when the server answers with an Ok Result.
    /// </summary>
    public bool SendConfigTo(string address, VolleConfig config)
    {
		bool result = false;

		TcpClient client = null;
		try {
			GroupEvent request = new GroupEvent();
			request.evnt = gevent.SetConfig;
			request.data = config;
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client = new TcpClient();
			try {
				IAsyncResult IAR = socket.BeginConnect(address, LicenseTools.ClPort, null, null);
				bool success = IAR.AsyncWaitHandle.WaitOne(5000, true);
				if (!success) {
					throw (new ApplicationException(StringTable.Get(555732608)));
				}
				client.Client = socket;
				if (LicenseTools.ObjectSendSecure(client.GetStream(), request, HardwareIdProvider.GetHardwareId(), true)) {
					Result res = (Result)LicenseTools.ObjectReceiveSecure(client.GetStream(), HardwareIdProvider.GetHardwareId(), true);
					if (res != null) {
						if (res.Code == Result.ResultCode.Ok) {
							result = true;
						}
					}
				}
			} catch {
			} finally {
				socket.Close();
			}
			if (client != null) {
				client.Close();
			}
		} catch (Exception) {
			result = false;
		}

		return result;
	}
}
