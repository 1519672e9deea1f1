/*
 * Declares an empty class marked serializable, with no fields or other members.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters.Soap;

namespace LizenzKlasse
{
    [Serializable]
    class PayLoad
    {
    }
}
