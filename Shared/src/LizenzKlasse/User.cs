/*
 * Carries a password, a user id and a reseller id through .NET custom serialization, storing them
 * under the keys PW, UID and RESID.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


namespace LizenzKlasse
{
    /// serializable user data

    [Serializable]
    class User : ISerializable
    {
        public string password;
        public int userid;
        public int resellerid;

        //wird nur beim deserialisieren aufgerufen
        public User(SerializationInfo tt, StreamingContext ctxt)
        {
            // Keys and types must match those written in GetObjectData; GetValue throws if a key
            // is missing from the stream.
            password = (string)tt.GetValue("PW", typeof(string));
            userid = (int)tt.GetValue("UID", typeof(int));
            resellerid = (int)tt.GetValue("RESID", typeof(int));
        }

        //wird beim Serializable aufgerufen
        public void GetObjectData(SerializationInfo tt, StreamingContext ctxt)
        {
            
            // Writes the same three keys the deserializing constructor reads, so renaming one on
            // either side breaks reading.
            tt.AddValue("PW", password);
            tt.AddValue("UID", userid);
            tt.AddValue("RESID", resellerid);
        }
    }
}
