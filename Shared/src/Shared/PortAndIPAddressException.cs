using System;

namespace Shared
{
    /// <summary>
    /// Implements the Exception for port number problems. This class provides a port-specific exception.
    /// </summary>
    [Serializable]
    public class PortException : PortRangeException
    {
        //************************************************************** 
        /// <summary>Generates new PortException.</summary>         
        /// <param name="Portnumber">Port</param>         
        //****************************************************************     
        public PortException(int Portnumber) : base(Portnumber, Portnumber)
        {
        }

        /// <summary>
        /// Returns the complete port exception message.
        /// </summary>
        /// <returns>Port exception message</returns>
        public override string ToString()
        {
            // The constructor passes the same port as both range bounds, so Start alone identifies
            // the faulty port. This override replaces the inherited text, so no message or stack
            // trace is included.
            return "PortException: " + Start;
        }
    }


    /// <summary>
    /// Implements the Exception for IP problems. This class provides an IP-specific exception.
    /// </summary>
    [Serializable]
    public class IPAddressException : IPRangeException
    {
        //************************************************************** 
        /// <summary>Generates new IPAddressException.</summary>         
        /// <param name="Address">IP address</param>          
        //****************************************************************     

        public IPAddressException(int Address) : base(Address, Address)
        {
        }

        /// <summary>
        /// Returns the complete IP exception message.
        /// </summary>
        /// <returns>IP exception message</returns>
        public override string ToString()
        {

            // Start and the end bound hold the same address, so only Start is shown, converted
            // from its int form by IpIntToString.
            return "IPAddressException: " + IpIntToString(Start);
        }
    }
}
