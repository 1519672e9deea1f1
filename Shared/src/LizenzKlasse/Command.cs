/*
 * Declares an empty serializable type whose custom serialization constructor and GetObjectData
 * neither read nor write any values.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Shared;



namespace LizenzKlasse
{
    [Serializable]
    class Command : ISerializable
    {
        public Command(SerializationInfo tt, StreamingContext ctxt)
        {
        }

        public void GetObjectData(SerializationInfo tt, StreamingContext ctxt)
        {
        }
    }
}
