/*
 * Rewrites data in place and returns the same array. Each byte is XORed with key[1], with the
 * previous original byte plus three, and with a pseudo-random mask. The key must have at least
 * three bytes.
 */
using System.Security.Cryptography;




internal static class ByteScrambler
{
	public static byte[] Scramble(byte[] key, byte[] data)
	{
		byte keyByte = key[1];
		int length = data.Length;
		byte previous = (byte)(length + 11 ^ keyByte + 7);
		uint state = ((uint)key[0] | ((uint)key[2] << 8)) + ((uint)previous << 3);
		ushort randomBits = 0;
		for (int i = 0; i < length; i++)
		{
			if ((i & 1) == 0)
			{
				// Each generator step gives 16 bits, which are spent as two masks: the low byte at
				// an even i and the high byte at the following odd i.
				state = state * 214013u + 2531011u;
				randomBits = (ushort)(state >> 16);
			}
			byte mask = (byte)randomBits;
			randomBits = (ushort)(randomBits >> 8);
			byte original = data[i];
			data[i] = (byte)((int)original ^ keyByte ^ previous + 3 ^ mask);
			previous = original;
		}
		return data;
	}
}
