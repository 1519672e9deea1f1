using System;
using Shared;

/// <summary>
/// The panel's row for one group: its name, how many computers the panel holds in it and the
/// Group with its settings. Entries sort by name, compared with NameComparison.
/// </summary>
public sealed class GroupEntry : IComparable<GroupEntry>
{
	public static readonly StringComparison NameComparison = StringComparison.CurrentCultureIgnoreCase;
	public static readonly string DefaultGroupName = Shared.Group.DefaultGroupName;
	public static readonly string IsolationGroupName = Shared.Group.IsolationGroupName;

	public string Name;
	public int ComputerCount;
	public Shared.Group Group;

	public int CompareTo(GroupEntry other)
	{
		return string.Compare(Name, other.Name, NameComparison);
	}
}
