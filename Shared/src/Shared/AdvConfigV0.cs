/*
 * Holds a password value, a licence date and a Lizenz reference behind get/set methods; SetPass
 * refuses only the empty string, returning false and keeping the old value.
 */
using System;
using Shared;

namespace Shared
{
	[Serializable]
	public class AdvConfigV0
	{
		private string pw_hash = string.Empty;
		private DateTime lizdate = DateTime.MinValue;
		private Lizenz thisliz;

		public void SetLiz(Lizenz liz)
		{
			thisliz = liz;
		}

		public bool SetPass(string newpw)
		{
			if (newpw != string.Empty)
			{
				pw_hash = newpw;
				return true;
			}
			return false;
		}

		public string getPw()
		{
			return pw_hash;
		}

		public DateTime getLizDate()
		{
			return lizdate;
		}

		public void setLizDate(DateTime dt)
		{
			lizdate = dt;
		}
	};
}
