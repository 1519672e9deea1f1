/*
 * Holds one computer's MAC, group name, note and description, and whether it was entered by hand,
 * around a Shared.Computer record.
 */
using Shared;

public sealed class ComputerEntry
{
	public string Mac;
	public bool IsManual;
	public string Note;
	public Shared.Computer Computer;
	public string GroupName;
	public string Description;

	public ComputerEntry()
	{
		Mac = string.Empty;
		IsManual = false;
		Note = string.Empty;
		Computer = new Shared.Computer();
		GroupName = string.Empty;
		Description = string.Empty;
	}
}
