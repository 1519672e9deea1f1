/*
 * Holds a reseller record and serializes it by hand through ISerializable, so the constructor must
 * read exactly the keys GetObjectData writes; the keys ResNummer, ResName and ResLand differ from
 * the field names and must stay as they are.
 */
using System;
using System.Runtime.Serialization;

namespace LizenzKlasse
{
	[Serializable]
	internal class Reseller : ISerializable
	{
		public int Resnummer;
		public string Kontakt;
		public string ResellerName;
		public string ResellerLand;

		public Reseller(SerializationInfo tt, StreamingContext ctxt)
		{
			Resnummer = (int) tt.GetValue("ResNummer", typeof (int));
			Kontakt = (string) tt.GetValue("Kontakt", typeof (string));
			ResellerName = (string) tt.GetValue("ResName", typeof (string));
			ResellerLand = (string) tt.GetValue("ResLand", typeof (string));
		}

		public void GetObjectData(SerializationInfo tt, StreamingContext ctxt)
		{
			tt.AddValue("ResNummer", Resnummer);
			tt.AddValue("Kontakt", Kontakt);
			tt.AddValue("ResName", ResellerName);
			tt.AddValue("ResLand", ResellerLand);
		}
	}
}
