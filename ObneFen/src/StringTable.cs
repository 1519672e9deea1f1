using System.Globalization;

/// <summary>
/// Stand-in for the product's hidden string table, whose strings are not in this source: every
/// id gives its own number as text, so each string is distinct and shows as its number.
/// </summary>
internal static class StringTable
{
	public static string Get(int id)
	{
		return id.ToString(CultureInfo.InvariantCulture);
	}
}
