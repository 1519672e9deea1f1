using System;
using Shared;

/// <summary>
/// The panel's row for one group: its name (zm), how many computers the panel holds in it (zn)
/// and the Group with its settings (zo). Entries sort by name, compared with zq.
/// </summary>
public sealed class GroupEntry : IComparable<GroupEntry>
{
	public static readonly StringComparison zq = StringComparison.CurrentCultureIgnoreCase;
	public static readonly string zr = Group.DefaultGroupName;
	public static readonly string zs = Group.IsolationGroupName;

	public string zm;
	public int zn;
	public Shared.Group zo;

	public int CompareTo(GroupEntry other)
	{
		return string.Compare(zm, other.zm, zq);
	}
}
