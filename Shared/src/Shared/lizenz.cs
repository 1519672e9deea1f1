/*
 * Declares plain serializable licensing data: a Lizenz with a user limit, expiry, active flag,
 * code, customer and info, plus holders for a packed licence, a check code and shutdown codes.
 */
using System;

namespace Shared
{

	[Serializable]
	public class ShutdownCommands
	{
		public int code1;
		public int code2;
		public string CLS;
		public ServiceCodes code;
	}	

	[Serializable]
	public class NewPack
	{
		public string stickA;
		public string stickB;
		public long packSerial;
		public long serialSerial;
		public Lizenz liz;
		public string verpacker;
	}

	[Serializable]
	public class LizenzCheck
	{
		public string code;
	}

	[Serializable]
	public class Lizenz
	{
		public int MaxUser;
		public DateTime ExpireDate;
		public bool Aktiv;
		public string code;
		public string Customer;
		public string info;
		public override string ToString()
		{
			return "Kunde: " + Customer + " UserLimit: " + MaxUser + " IsAktiv: " + Aktiv + " Expiredate: " + ExpireDate.ToLongDateString();
		}

	}
}
