/// <summary>
/// Stand-in for part of the product's hidden key machinery, which is not in this source: the key
/// is left as it is.
/// </summary>
internal static class Verifier
{
	public static void ek(byte[] key)
	{
	}
}
