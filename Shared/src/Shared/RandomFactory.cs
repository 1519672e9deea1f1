using System;

namespace Shared
{
    /// Utility class to provide single-instance random generator
    public class RandomFactory
    {
        static public Random getInstance()
        {
            if (rnd == null)
                rnd = new Random();
            
            return rnd;
        }

        static private Random rnd = null;

        // class variables
        static TraceLog log = TraceLog.getLogger("Encryption.RandomFactory", "Beldetro Lateo");
    } // RandomFactory
}
