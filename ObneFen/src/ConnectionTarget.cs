/*
 * Maps a name to a device identifier through two WMI queries. It uppercases the name, adds a
 * suffix if the name lacks it and finds items whose quoted name matches. From each match it takes
 * an index and then looks for an entity with that index and the required kind. Resolve clears
 * deviceId first, so it returns null when nothing matches, and the last match wins when several
 * do.
 */
using System;
using System.Management;

public sealed class ConnectionTarget
{
	private string deviceId;

	private string targetName;

	public string Resolve(string name)
	{
		deviceId = null;
		// A null name throws here.
		targetName = name.ToUpper();
		if (!targetName.Contains(StringTable.Get(555736511)))
		{
			targetName += StringTable.Get(555736511);
		}
		FindDevice();
		return deviceId;
	}

	private void FindDevice()
	{
		ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.Get(555713754));
		foreach (ManagementObject item in searcher.Get())
		{
			string itemName = ExtractQuoted(item[StringTable.Get(555713813)].ToString());
			string[] parts = ExtractQuoted(item[StringTable.Get(555713829)].ToString()).Split(new char[] { ',' });
			// Drops the first six characters of the first comma-separated part, so a shorter part
			// throws.
			string index = parts[0].Remove(0, 6).Trim();
			if (itemName != targetName)
			{
				continue;
			}
			ManagementObjectSearcher entitySearcher = new ManagementObjectSearcher(StringTable.Get(555713844));
			foreach (ManagementObject entity in entitySearcher.Get())
			{
				bool sameIndex = entity[StringTable.Get(555713872)].ToString() == StringTable.Get(555713893) + index;
				bool sameKind = entity[StringTable.Get(555713917)].ToString() == StringTable.Get(555713929);
				if (sameIndex && sameKind)
				{
					deviceId = ExtractDeviceId(entity[StringTable.Get(555713939)].ToString());
				}
			}
		}
	}

	/// <summary>
	/// For example, "A\\B\\XYZ&amp;1&amp;2" yields "XYZ".
	/// </summary>
	private string ExtractDeviceId(string path)
	{
		string[] segments = path.Split(new char[] { '\\' });
		string lastSegment = segments[segments.Length - 1];
		return lastSegment.Split(new char[] { '&' })[0];
	}

	/// <summary>
	/// Returns the text between the first and second occurrence of the table delimiter.
	/// </summary>
	private string ExtractQuoted(string text)
	{
		int start = text.IndexOf(StringTable.Get(555713965));
		int end = text.IndexOf(StringTable.Get(555713965), start + 1);
		return text.Substring(start + 1, end - start - 1);
	}
}
