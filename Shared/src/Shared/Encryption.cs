/*
 * Wraps Rijndael encryption for byte arrays and strings, using keys passed in directly or derived
 * from a password through PasswordDeriveBytes with a fixed salt array. The private Encrypt and
 * Decrypt do the work. The public methods turn strings into UTF-16 bytes, derive a 32-byte key and
 * a 16-byte IV, and convert ciphertext to Base64 text or back. With salting on, Encrypt puts a
 * length byte and nine random bytes ahead of the data inside the ciphertext, and Decrypt strips
 * those ten bytes, so both sides must use the same salting flag. Objects are serialized with
 * BinaryFormatter before encryption and deserialized after decryption.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Shared
{
    /// Class to wrap encryption/decryption methods

    public class Encryption
    {
        /// <summary>
        /// Decrypt drops 1 + LENGTH_OF_SALT bytes but uses the literal 10 as its copy start, so the
        /// two must change together.
        /// </summary>
        const int LENGTH_OF_SALT = 9;

        private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV,
                                bool salting = false, int offset = 0)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();

            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            // The prefix is encrypted together with the data, so with a fixed key and IV the same
            // clear text yields different ciphertext on each call.
            if (salting)
            {
                byte len = 17;
                cs.WriteByte(len);

                byte[] rb = new byte[LENGTH_OF_SALT];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(rb);

                cs.Write(rb, 0, rb.Length);
            }

            // Only bytes from offset onward are encrypted. With the default PKCS7 padding the
            // output rounds up to whole 16-byte blocks, so 5 clear bytes plus the 10-byte prefix
            // give 16 bytes.
            cs.Write(clearData, offset, clearData.Length - offset);
            cs.Close();

            return ms.ToArray();
        }

        // --------------------------------
        private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV, bool salting, int offset = 0)
        {

            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();

            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, offset, cipherData.Length - offset);
            // Closing the stream flushes the final block and removes the padding before ms is
            // read.
            cs.Close();

            byte[] decryptedData = ms.ToArray();

            if (salting)
            {
                int offset2 = decryptedData[0];

                byte[] salt = new byte[LENGTH_OF_SALT];
                int i;
                for (i = 0; i < salt.Length; i++)
                {
                    salt[i] = decryptedData[1 + i];
                }

                // For example, 25 decrypted bytes leave 25 - 1 - 9 = 15 bytes of data; fewer than
                // 10 decrypted bytes throw here or on the salt reads above.
                byte[] imData = new byte[decryptedData.Length - 1 - LENGTH_OF_SALT];

                Array.Copy(decryptedData, 10, imData, 0, imData.Length);
                decryptedData = imData;
            }

            return decryptedData;
        }

        // -------------------------
        // **** string representations

        public static byte[] EncryptString(byte[] clearText, byte[] Key, byte[] IV,
                                bool salting = false, int offset = 0)
        {
            return Encrypt(clearText, Key, IV, salting, offset);
        }

        // -------------------- ***** string
        // Salt, salt...
        public static String EncryptString(String clearText, String Password, bool salting = false)
        {
            // Unicode here is UTF-16 little-endian, which DecryptString decodes with the same
            // encoding.
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

            byte[] pwdSalt = { 0x53, 0x41, 0x4c, 0x54, 0x2d, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c };
            // The first GetBytes(32) becomes the key and the next GetBytes(16) the IV.
            // DecryptString repeats this order with the same salt array, so the same password
            // yields the same pair.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, pwdSalt);

            byte[] encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16), salting, 0);

            return Convert.ToBase64String(encryptedData);
        } // EncryptString

        // encrypt byte dat (instat of string)
        public static String EncryptString(byte[] clearBytes, String Password, bool salting = false)
        {
            // Gives the same result as EncryptData: a password-derived key and Base64 output.
            return EncryptData(clearBytes, Password, salting);
        }

        // typical use case of <EncryptString>
        public static byte[] EncryptStringA(String clearText, String Password, bool salting = false)
        {
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

            byte[] pwdSalt = { 0x53, 0x41, 0x4c, 0x54, 0x2d, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c };
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, pwdSalt);

            // Returns the raw ciphertext bytes instead of Base64 text.
            return Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16), salting, 0);
        }

        public static byte[] DecryptString(byte[] cipherData, byte[] Key, byte[] IV, bool salting = false, int offset = 0)
        {
            return Decrypt(cipherData, Key, IV, salting, offset);
        }

        public static String DecryptString(string cipherText, String Password, bool salting = false)
        {
            // The input must be Base64, or FromBase64String throws.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            byte[] key = { 0x53, 0x41, 0x4c, 0x54, 0x2d, 0x50, 0x4c, 0x41,
                           0x43, 0x45, 0x48, 0x4f, 0x4c };
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, key);

            byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16), salting, 0);

            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }

        public static byte[] DecryptStringA(String cipherText, String Password, bool salting = false)
        {
            // Returns the decrypted bytes without decoding them as text.
            return DecryptData(cipherText, Password, salting);
        }

        // -------------------- ***** byte[]
        public static String EncryptData(byte[] clearBytes, String Password, bool salting = false)
        {
            byte[] key = { 0x53, 0x41, 0x4c, 0x54, 0x2d, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c };
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, key);

            byte[] encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16), salting, 0);

            return Convert.ToBase64String(encryptedData);
        }

        public static byte[] DecryptData(String cipherText, String Password, bool salting = false)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            byte[] key = { 0x53, 0x41, 0x4c, 0x54, 0x2d, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c };
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, key);

            byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16), salting, 0);

            return decryptedData;
        }

        public String EncryptObjectToString(Object o, String password, bool salting = false)
        {
            IFormatter formatter = new BinaryFormatter();

            // serialize into byte[]
            MemoryStream ms = new MemoryStream();
            // The object and everything it references must be marked serializable, or Serialize
            // throws.
            formatter.Serialize(ms, o);
            byte[] buffer = ms.ToArray();

            // encrypt into encrypted string
            return EncryptData(buffer, password, salting);
        }

        public Object DecryptObjectString(String txt, String password, bool salting = false)
        {
            IFormatter formatter = new BinaryFormatter();

            // password and salting must match those used by EncryptObjectToString, otherwise
            // decryption or deserialization fails.
            byte[] buffer = DecryptData(txt, password, salting);

            // deserialize Object from byte[] stream
            MemoryStream ms = new MemoryStream(buffer);
            return formatter.Deserialize(ms);
        }

        // class variables
        static TraceLog log = TraceLog.getLogger("Encryption", "Beldetro Lateo");
    }
}
