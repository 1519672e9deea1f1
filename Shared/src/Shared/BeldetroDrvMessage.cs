/*
 * Builds and parses binary messages that share a 6-byte header: the version byte 0x11, a reserve
 * byte, a 16-bit type id and a 16-bit total length, all written by BitConverter in the machine's
 * byte order. BeldetroDrvMessage holds that header and the raw bytes in serialBytes, and the
 * subclasses add fields specific to their type. BeldetroDrvCryptMsg wraps an inner message. When
 * sending, it lays out a random salt, an HMAC-SHA256 slot, an optional nonce, the inner message's
 * bytes and random padding, then signs that payload and encrypts it with keys from a
 * BeldetroKeyField. When receiving, it decrypts the payload, verifies the signature and re-parses
 * the inner bytes by their type id. BeldetroDrvNetConfig turns a Groupconfig's IP, IP range, port
 * and port range lists into counted arrays and back, and the subclass constructors set valid only
 * when the bytes written or read end exactly at len.
 */
namespace Shared
{
    using System;

    /// <summary>
    /// The header fields mirror the first six bytes of serialBytes, and every subclass writes those
    /// six bytes in the same order before its own fields, so the layout must stay in step across
    /// all constructors.
    /// </summary>
    public class BeldetroDrvMessage
    {        
        // Message Header
        public byte version;
        public byte reserve;
        public DataTypeID typeId;
        public ushort len;
        // internal bytes array, used for primitive types
        public byte[] serialBytes;

        /// <summary>
        /// Set only by subclass constructors once building or parsing finished with matching
        /// lengths. The subclass IsValid overrides require it, but the base IsValid does not look
        /// at it.
        /// </summary>
        public bool valid;

        TraceLog log;

        /// construct invalid Message (with the right header), ready to be filled
        /// set firm attributes, serialize them
        public BeldetroDrvMessage()
        {
            // Builds a bare header with type Invalid. Bytes 0 and 1 hold version and reserve,
            // bytes 2 and 3 the type id, and bytes 4 and 5 len (6), so offset ends at 6 and the
            // buffer is exactly full.
            int offset = 0;

            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 0x11;
            reserve = 0x00;
            typeId = DataTypeID.Invalid;
            len = 6;

            serialBytes = new byte[len];
            serialBytes[offset++] = version;
            serialBytes[offset++] = reserve;
            byte[] tmpBytes = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(len);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
        }

        /// deserialize from buffer
        public BeldetroDrvMessage(byte[] data)
        {
            int offset = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            typeId = DataTypeID.Invalid;
            len = 0;
            version = 0;
            reserve = 0;

            valid = false;
            // A buffer shorter than the header leaves every field at zero or Invalid and
            // serialBytes null. IsValid still returns false, because len is 0 and the && chain
            // stops before serialBytes is touched.
            if (data == null || data.Length < 6)
                return;

            // deserialize from buffer
            version = data[offset++];
            reserve = data[offset++];
            // Type id and length are read as signed 16-bit values and then cast, so a stored
            // length above 32767 comes back as its unsigned value.
            typeId = (DataTypeID)BitConverter.ToInt16(data, offset);
            offset += 2;
            len = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;

            // A length below the header size, a different version or a length beyond the buffer
            // ends parsing here, leaving serialBytes null. The reserve byte is not checked in this
            // parser.
            if (len < 6 || version != 0x11 || len > data.Length)
                return;

            // Offset is 6 here, so only the header bytes are kept in serialBytes, and valid is
            // left false.
            serialBytes = new byte[offset];
            Array.Copy(data, serialBytes, offset);
        }

        /// return true if this is valid to be sent or after read
        public virtual bool IsValid()
        {
            // Requires a declared length of at least 8 bytes, two more than the bare header, so a
            // default-constructed message with len 6 never passes.
            return len >= 8 && serialBytes.Length >= 6
                && version == 0x11
                && typeId != DataTypeID.Invalid;
        }

        /// Get internal bytes to be written to some binary stream
        public byte[] GetBytes()
        {
            // Returns the internal array itself rather than a copy, so changes made by the caller
            // alter this message.
            return serialBytes;
        }

        public override string ToString()
        {
            if (!IsValid())
                return "Message-Invalid ";

            return "Message<" + typeId + "> ";  // identifier with parameters
        } // ToString()

    } // BeldetroDrvMessage

    //-------------------------------------------------*

    /// Message de-/encrypting and signing

    public class BeldetroDrvCryptMsg : BeldetroDrvMessage
    {
        /// <summary>
        /// encryptBuffer uses no padding mode and needs whole 16-byte blocks, so the serializing
        /// constructor pads the payload up to a multiple of this size.
        /// </summary>
        const int AesBlockSize = 16;
        const int HashSize = 32;    // SHA256 - HMAC 

        // message fields: frame header see MessageBase

        public MsgType MType;
        /// <summary>
        /// The serializing constructor always writes 1 here, and the parser reads the value back as
        /// it is.
        /// </summary>
        public byte SecMode;
        /// <summary>
        /// Lengths of the payload parts. PldLen must equal DataLen + PadLen + SaltLen + SigLen +
        /// NonceLen, and the parser throws when it does not.
        /// </summary>
        public ushort DataLen;
        public ushort PadLen;
        public ushort SaltLen;
        public ushort SigLen;
        public ushort NonceLen;
        public ushort PldLen;

        // data to be handled: also see MessageBase: len = encrypted part
        public BeldetroDrvMessage Msg;
        /// <summary>
        /// After either constructor runs past its first lines this is an empty array rather than
        /// null when there is no nonce.
        /// </summary>
        public byte[] Nonce;

        TraceLog log;

        /// Serialize: Message -> Buffer
        public BeldetroDrvCryptMsg(BeldetroKeyField kf,
            MsgType msgtype, BeldetroDrvMessage msg, byte[] nonce = null)
        {
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            Msg = msg;

            // set constant attributes
            version = 0x11;
            reserve = 0x00;
            typeId = DataTypeID.CryptMsg;
            MType = msgtype;
            SecMode = 0x01;

            int offset = 0, i = 0;
            byte[] tmpBytes;

            // The inner message is required because its serialBytes become the data part that is
            // signed and encrypted.
            if (msg == null)
                throw new ApplicationException("NULL <Msg>!");

            // set dimensions
            int off_data = 0;
            // Payload layout relative to data_offset: salt at 0, the signature at SaltLen (8), the
            // nonce at 40, then the inner message at off_cry (40 + NonceLen).
            SaltLen = 8;
            int off_sig = off_data + SaltLen;
            SigLen = 32;
            int off_nonce = off_sig + SigLen;

            if (nonce == null)
            {
                NonceLen = 0;
                Nonce = new byte[0];
            }
            else
            {
                NonceLen = (UInt16)nonce.Length;
                Nonce = nonce;
            }

            int off_cry = off_nonce + NonceLen;

            // DataLen covers the inner message's whole serialBytes, including its own 6-byte
            // header.
            DataLen = (UInt16)msg.serialBytes.Length;
            PldLen = (UInt16)(SaltLen + SigLen + NonceLen + DataLen);

            // treat encrypted data with alignment padding
            int off_cry_p = PldLen;
            // off_cry_p is taken before padding is added, so it marks where the padding starts,
            // right after the inner data. For example, a 17-byte inner message with no nonce gives
            // 8 + 32 + 0 + 17 = 57; 57 % 16 = 9, so PadLen = 7 and PldLen = 64.
            if (PldLen % AesBlockSize > 0)
            {
                PadLen = (UInt16)(AesBlockSize - (PldLen % AesBlockSize));
                PldLen += PadLen;
            }
            else
                PadLen = 0;

            // set overall buffer dimensions
            len = (UInt16)(20 + PldLen);
            // The frame is 20 header bytes (the common 6, then SecMode, MType and six 16-bit
            // lengths) followed by the padded payload. With PldLen 64, len is 84.
            serialBytes = new byte[len];

            // serialize field values
            serialBytes[offset++] = version;   // == 0x11
            serialBytes[offset++] = reserve;   // == 0
            tmpBytes = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(len);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;

            serialBytes[offset++] = SecMode;    // == 1: CAES
            serialBytes[offset++] = (byte)MType;

            // The six length fields follow in a fixed order, which the parsing constructor reads
            // back in the same order, so reordering one side breaks the other.
            tmpBytes = BitConverter.GetBytes(DataLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(PadLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(SaltLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(SigLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(NonceLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(PldLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            // data_offset is 20 here, the start of the payload that gets signed and encrypted. The
            // header before it stays in clear text.
            int data_offset = offset;

            byte[] tmp;

            //set internal offsets
            if (SaltLen > 0)
            {
                // The salt comes from a cryptographic generator, so two identical inner messages
                // still produce different signed payloads and signatures.
                tmp = new byte[SaltLen];
                using (System.Security.Cryptography.RandomNumberGenerator rng =
                            System.Security.Cryptography.RandomNumberGenerator.Create())
                    rng.GetBytes(tmp);
                Array.Copy(tmp, 0, serialBytes,
                        data_offset + off_data, SaltLen);
            }

            if (SigLen > 0)
            {
                // The signature slot is zeroed before hashing. The parser clears the same slot
                // before recomputing, so both sides hash identical bytes.
                for (i = 0; i < SigLen; i++)
                    serialBytes[data_offset + off_sig + i] = 0;
            }

            if (NonceLen > 0)
                Array.Copy(nonce, 0,
                           serialBytes, data_offset + off_nonce, NonceLen);

            if (DataLen > 0)
                Array.Copy(msg.serialBytes, 0, serialBytes,
                           data_offset + off_cry, DataLen);

            // fill up with random bytes
            if (PadLen > 0)
            {
                tmp = new byte[PadLen];
                // Padding bytes come from the shared System.Random instance in RandomFactory, not
                // from the cryptographic generator used for the salt.
                RandomFactory.getInstance().NextBytes(tmp);
                for (i = 0; i < PadLen; i++)
                    serialBytes[data_offset + off_cry_p + i] = tmp[i];
            }

            // create signature before encryption.
            if (SigLen > 0)
            {
                // The HMAC covers the whole plaintext payload from data_offset to the end while
                // the signature slot is still zero. The result is then written into that slot.
                byte[] signature = buildSignature(kf,
                        serialBytes, data_offset, serialBytes.Length - data_offset);
                Array.Copy(signature, 0, serialBytes, data_offset + off_sig, SigLen);
            }

            // The payload, signature included, is encrypted and copied back over the same
            // positions. The 20-byte header is left untouched so a receiver can read the lengths
            // before decrypting.
            byte[] encryptedData = encryptBuffer(kf, serialBytes,
                           data_offset, serialBytes.Length - data_offset);

            Array.Copy(encryptedData, 0, serialBytes,
                                       data_offset, encryptedData.Length);

            // valid is set only when header plus payload exactly fill len and the cipher returned
            // exactly PldLen bytes. Block-aligned input with no padding mode produces output of
            // that same length.
            if (offset + PldLen != len || encryptedData.Length != PldLen)
                return;

            valid = true;
        }

        /// de-serialize
        public BeldetroDrvCryptMsg(BeldetroKeyField kf, byte[] data)
        {
            int offset = 0;
            valid = false;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            typeId = DataTypeID.Invalid;
            len = 0;
            version = 0;
            reserve = 0;
            Nonce = new byte[0];

            // A buffer shorter than the 20-byte frame header leaves every field at its default.
            // IsValid then fails at once on len 0.
            if (data == null ||
                data.Length < 20)
                return;

            // deserialize from buffer
            version = data[offset++];
            reserve = data[offset++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offset);
            offset += 2;
            len = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;

            // Unlike the base parser, this one also requires reserve to be 0 and the type id to be
            // CryptMsg.
            if (version != 0x11 || reserve != 0 ||
                typeId != DataTypeID.CryptMsg || len > data.Length)
                return;

            // serialBytes points at the caller's array, which is decrypted in place below, so the
            // caller's buffer holds plaintext afterwards.
            serialBytes = data;
            SecMode = data[offset++];
            MType = (MsgType)data[offset++];

            DataLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;
            PadLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;
            SaltLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;
            SigLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;
            NonceLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;
            PldLen = (ushort)BitConverter.ToInt16(data, offset);
            offset += 2;

            // Parts that do not add up to PldLen throw instead of merely leaving valid false; the
            // sender example passes because 64 = 17 + 7 + 8 + 32 + 0.
            if (PldLen != DataLen + PadLen + SaltLen
                           + SigLen + NonceLen)
                throw new ApplicationException(
                    "BeldetroDrvCryptMsg(dec): Argument <CryptMsg> pld-size mismatch!");

            // decrypt data
            int data_offset = offset;

            //set internal offsets
            int off_data = 0;
            // The offsets follow the serializing constructor but use the lengths read from the
            // frame, so a different salt or nonce size is still located correctly.
            int off_sig = off_data + SaltLen;
            int off_nonce = off_sig + SigLen;
            int off_cry = off_nonce + NonceLen;

            // The PldLen bytes after the header are decrypted with the same key and IV derivation
            // as encryptBuffer and written back into data.
            byte[] encrData = decryptBuffer(kf, data, data_offset, PldLen);
            Array.Copy(encrData, 0, data, data_offset, encrData.Length);

            if (NonceLen > 0)
            {
                Nonce = new byte[NonceLen];
                Array.Copy(data, data_offset + off_nonce, Nonce, 0, NonceLen);
            }

            if (SigLen > 0)
            {
                // verify signature
                byte[] sig = new byte[SigLen];
                // The received signature is saved and its slot zeroed, then the HMAC is recomputed
                // over the full payload, matching how the sender hashed it with a zero slot.
                Array.Copy(data, data_offset + off_sig, sig, 0, SigLen);
                Array.Clear(data, data_offset + off_sig, SigLen);

                byte[] signature = buildSignature(kf,
                         data, data_offset, PldLen);

                // A mismatch throws, and a frame with SigLen 0 throws as well, so valid can become
                // true only after a matching signature.
                if (!ByteArrayCompare(sig, signature))
                    throw new ApplicationException("<CryptMsg> Wrong signature!");

            }
            else
                throw new ApplicationException("BeldetroDrvCryptMsg(dec): " +
                    "<CryptMsg> NO signature!");

            // The DataLen bytes at off_cry are the inner message including its own header, and the
            // padding after them is dropped.
            byte[] msg_buffer = new byte[DataLen];
            Array.Copy(data, data_offset + off_cry, msg_buffer, 0, DataLen);

            // The inner bytes are first parsed as a plain message only to learn typeId, then
            // parsed again by the constructor of the class named in the switch. Any other type
            // keeps the plain message, whose serialBytes holds only its 6-byte header.
            Msg = new BeldetroDrvMessage(msg_buffer);
            Msg.IsValid();

            switch (Msg.typeId)
            {
                case DataTypeID.NetConfig:
                    Msg = new BeldetroDrvNetConfig(msg_buffer);
                    break;
                case DataTypeID.FsConfig:
                    Msg = new BeldetroDrvFsConfig(msg_buffer);
                    break;
                case DataTypeID.License:
                    Msg = new BeldetroDrvLiz(msg_buffer);
                    break;
                case DataTypeID.Action:
                    Msg = new BeldetroDrvAction(msg_buffer);
                    break;
                case DataTypeID.Nonce:
                    Msg = new BeldetroDrvNonce(msg_buffer);
                    break;
                case DataTypeID.Result:
                    Msg = new BeldetroDrvResult(msg_buffer);
                    break;                
            }

            // This length check runs after Msg is set, so on a mismatch Msg is already filled
            // while valid stays false.
            if (data_offset + PldLen != len || encrData.Length != PldLen)
                return;

            // serialBytes becomes a copy of just the 20 header bytes, so GetBytes on a received
            // message does not return the payload.
            serialBytes = new byte[offset];
            Array.Copy(data, serialBytes, offset);

            valid = true; // everything fine

        } // CryptMsg(deserialize)

        // check equality of two byte arrays
        private bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            // Arrays of different length never match, and the loop returns at the first differing
            // byte.
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

        // -------------------------------------------------
        public override bool IsValid()
        {
            // Besides the base checks, this requires the CryptMsg type, an MType other than
            // Invalid, and the valid flag set by a constructor.
            return len >= 8
                && serialBytes.Length >= 6
                && version == 0x11
                && typeId == DataTypeID.CryptMsg
                && MType != MsgType.Invalid
                && valid;
        }

        public override string ToString()
        {
            if (!IsValid())
                return "CMsg-Invalid ";

            // do the real stuff after valid attributes are set
            return "CMsg< TODO > "; // ToString()
        }

        // -------------------------------------------------
        private byte[] encryptBuffer(BeldetroKeyField kf,
                byte[] buffer, int offset, int len)
        {
            // The IV comes from the same getKey index as the key. Each of its 16 bytes is XORed
            // with 0xa5 and with its own position, so byte 2 becomes b ^ 0xa5 ^ 2.
            byte[] IV = kf.getKey(1, 16);
            int i;
            for (i = 0; i < IV.Length; i++)
                IV[i] = (byte)(IV[i] ^ 0xa5 ^ i);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            System.Security.Cryptography.Rijndael alg =
                                System.Security.Cryptography.Rijndael.Create();
            alg.Key = kf.getKey(1, 32);
            alg.IV = IV;
            // With no padding mode, the input must be a whole number of 16-byte blocks, which the
            // serializing constructor ensures through PadLen, and the output keeps the input's
            // length.
            alg.Padding = System.Security.Cryptography.PaddingMode.None;

            System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(
                    ms, alg.CreateEncryptor(),
                    System.Security.Cryptography.CryptoStreamMode.Write);

            cs.Write(buffer, offset, buffer.Length - offset);
            // Closing the CryptoStream flushes the final block into ms, which is why ToArray is
            // read only afterwards.
            cs.Close();

            return ms.ToArray();
        }

        private byte[] decryptBuffer(BeldetroKeyField kf, byte[] buffer, int offset, int len)
        {

            // Key and IV are derived exactly as in encryptBuffer, so any change to one derivation
            // must be made in both methods.
            byte[] IV = kf.getKey(1, 16);
            int i;
            for (i = 0; i < IV.Length; i++)
                IV[i] = (byte)(IV[i] ^ 0xa5 ^ i);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            System.Security.Cryptography.Rijndael alg =
                        System.Security.Cryptography.Rijndael.Create();

            alg.Key = kf.getKey(1, 32);
            alg.IV = IV;
            alg.Padding = System.Security.Cryptography.PaddingMode.None;

            System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(
            ms, alg.CreateDecryptor(),
            System.Security.Cryptography.CryptoStreamMode.Write);
            // Decrypts exactly len bytes from offset. With no padding mode, len is expected to be
            // a multiple of 16, as the sender's padding makes it.
            cs.Write(buffer, offset, len);
            cs.Close();

            return ms.ToArray();
        } // decryptBuffer

        /// <summary>
        /// HMAC-SHA256 keyed with kf.getKey(0, 16), a different getKey index from the one used for
        /// encryption. The result is 32 bytes, matching SigLen.
        /// </summary>
        private byte[] buildSignature(BeldetroKeyField kf, byte[] buffer, int ofs, int len)
        {
            System.Security.Cryptography.HMACSHA256 m;
            m = new System.Security.Cryptography.HMACSHA256(kf.getKey(0, 16));
            return m.ComputeHash(buffer, ofs, len);
        }

        /// <summary>
        /// Recomputes the HMAC over the given range and compares it with signature. Any exception
        /// from key lookup or hashing yields false instead of propagating.
        /// </summary>
        private bool verifyFileSignature(BeldetroKeyField kf,
                    byte[] buffer, int ofs, int len,
                    byte[] signature)
        {
            try
            {
                byte[] sig = buildSignature(kf, buffer, ofs, len);

                return sig.Length != 0 && ByteArrayCompare(sig, signature);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    //-------------------------------------------------*

    /// network config request
    public class BeldetroDrvNetConfig : BeldetroDrvMessage
    {
        /// <summary>
        /// These limits are checked only when parsing. PldSize is the payload with every count at
        /// its limit: 170*4 + 85*8 + 80*2 + 40*4 = 1680 bytes.
        /// </summary>
        const int NumberOfIPs = 170;
        const int NumberOfIpRanges = 85;
        const int NumberOfPorts = 80;
        const int NumberOfPortRanges = 40;
        const int PldSize = NumberOfIPs * 4 +
                            NumberOfIpRanges * 8 +
                            NumberOfPorts * 2 +
                            NumberOfPortRanges * 4; // min 1680

        /// message fields: frame header see base class

        // protocol attributes: data to be handled

        public byte NetMode;    // = whitelist or blacklist
        public ushort lenIp;    // single IPv4
        public ushort lenIpRange; // IPv4 from-to
        public ushort lenPort; // single TCP
        public ushort lenPortRange; // TCP from-to
        public ushort PldLen;   // len of payload

        /// <summary>
        /// Holds the source object when building, and a newly built Groupconfig when parsing.
        /// </summary>
        public Groupconfig Config;

        TraceLog log;

        // create new, valid buffer fron Config object
        public BeldetroDrvNetConfig(Groupconfig conf, int opcode = 0)
        {
            int offset = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 0x11;
            reserve = 0x00;
            typeId = DataTypeID.NetConfig;

            // The ips, ipra, ports and pra arrays set the counts. iprb and prb must be at least as
            // long as ipra and pra, because the same loop indices read them.
            if (conf == null)
                throw new ApplicationException("NULL <Config>!");

            // Writes 1 when EnableNetworkEncryption is set and 0 otherwise; the parser maps only
            // the value 1 back to true.
            NetMode = (byte)(conf.EnableNetworkEncryption ? 1 : 0);
            lenIp = (ushort)conf.ips.Length;
            lenIpRange = (ushort)conf.ipra.Length;
            lenPort = (ushort)conf.ports.Length;
            lenPortRange = (ushort)conf.pra.Length;

            // An IP takes 4 bytes, an IP range 8, a port 2 and a port range 4. For example, 2 IPs,
            // 1 IP range, 3 ports and 1 port range give (2 + 2) * 4 + (3 + 2) * 2 = 26 bytes.
            PldLen = (ushort) ((lenIp + lenIpRange * 2) * 4 +
                               (lenPort + lenPortRange * 2) * 2);

            // The 17 header bytes are the common 6, NetMode and five 16-bit fields; with the
            // 26-byte example, len is 43.
            len = (ushort)(17 + PldLen);

            Config = conf; // backup for later use

            serialBytes = new byte[len];

            // write header fields: length as n byte list
            serialBytes[offset++] = version;   // == 0x11
            serialBytes[offset++] = reserve;   // == 0
            byte[] tmpBytes = BitConverter.GetBytes((ushort)typeId);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(len);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;

            // After the common header come NetMode, the four counts and PldLen, then the IPs, IP
            // ranges, ports and port ranges. The parser reads them in this same order.
            serialBytes[offset++] = NetMode;
            tmpBytes = BitConverter.GetBytes(lenIp);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(lenIpRange);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(lenPort);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;
            tmpBytes = BitConverter.GetBytes(lenPortRange);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;

            tmpBytes = BitConverter.GetBytes(PldLen);
            Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
            offset += tmpBytes.Length;

            int i;
            if (lenIp > 0)
                for (i = 0; i < lenIp; i++)
                {
                    tmpBytes = BitConverter.GetBytes(conf.ips[i]);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                }

            if (lenIpRange > 0)
                for (i = 0; i < lenIpRange; i++)
                {
                    // Each range is written as its low bound then its high bound at the same
                    // index, interleaved rather than as two separate lists.
                    tmpBytes = BitConverter.GetBytes(conf.ipra[i]);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                    tmpBytes = BitConverter.GetBytes(conf.iprb[i]);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                }

            UInt16 cp;
            if (lenPort > 0)
                for (i = 0; i < lenPort; i++)
                {
                    // & 0xFFFF keeps the low 16 bits, so 65616 would be written as 80.
                    cp = (UInt16)(conf.ports[i] & 0xFFFF);
                    tmpBytes = BitConverter.GetBytes(cp);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                }

            if (lenPortRange > 0)
                for (i = 0; i < lenPortRange; i++)
                {
                    cp = (UInt16)(conf.pra[i] & 0xFFFF);
                    tmpBytes = BitConverter.GetBytes(cp);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                    cp = (UInt16)(conf.prb[i] & 0xFFFF);
                    tmpBytes = BitConverter.GetBytes(cp);
                    Array.Copy(tmpBytes, 0, serialBytes, offset, tmpBytes.Length);
                    offset += tmpBytes.Length;
                }

            // valid is set only when writing ended exactly at len; any other end position leaves
            // the message invalid.
            if (offset != len) // last field filled up?
                return;

            valid = true;
        }

        // parse buffer into internal fields
        public BeldetroDrvNetConfig(byte[] data)
        {
            int offset = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;

            // A buffer shorter than the 17-byte header returns with valid false and len still 0,
            // so IsValid fails at its first test.
            if (data.Length < 17)
                return;

            // parse from const part header field values
            version = data[offset++];
            reserve = data[offset++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offset);
            offset += 2;
            len = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;

            // These are the same header checks as the CryptMsg parser, with NetConfig as the
            // required type.
            if (version != 0x11 || reserve != 0 ||
                typeId != DataTypeID.NetConfig || len > data.Length)
                return;

            NetMode = data[offset++];
            lenIp = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;
            lenIpRange = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;
            lenPort = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;
            lenPortRange = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;

            PldLen = (UInt16)BitConverter.ToInt16(data, offset);
            offset += 2;

            // A PldLen that disagrees with the counts throws; counts of 2, 1, 3 and 1 require
            // PldLen 26.
            if (PldLen != (lenIp + lenIpRange * 2) * 4 +
                          (lenPort + lenPortRange * 2) * 2)
                throw new ApplicationException(
                    "Argument <Config> pld-size mismatch!");

            // Counts above the class limits throw before any element is read.
            if (lenIp > NumberOfIPs || lenIpRange > NumberOfIpRanges ||
                lenPort > NumberOfPorts || lenPortRange > NumberOfPortRanges)
                throw new ApplicationException(
                    "<Config> too big: too many IPs, Ports, or Ranges!");

            // Every entry, whether IP, IP range, port or port range, goes into the new Groupconfig
            // through AddIPException, each wrapped in its own exception type.
            Config = new Groupconfig();
            Config.EnableNetworkEncryption = (NetMode == 1 ? true : false);

            int rl, rh;
            if (lenIp > 0)
                for (int i = 0; i < lenIp; i++)
                {
                    // IPs are read as signed 32-bit values in the machine's byte order, the same
                    // way BitConverter wrote them.
                    Config.AddIPException(new IPAddressException(
                                            BitConverter.ToInt32(data, offset)));
                    offset += 4;
                }
            if (lenIpRange > 0)
                for (int i = 0; i < lenIpRange; i++)
                {
                    rl = BitConverter.ToInt32(data, offset);
                    offset += 4;
                    rh = BitConverter.ToInt32(data, offset);
                    offset += 4;
                    Config.AddIPException(new IPRangeException(rl, rh));
                }
            if (lenPort > 0)
                for (int i = 0; i < lenPort; i++)
                {
                    // Ports are read as unsigned 16-bit values, so any value from 0 to 65535
                    // written by the masking code comes back unchanged.
                    Config.AddIPException(new PortException(
                                            BitConverter.ToUInt16(data, offset)));
                    offset += 2;
                }
            if (lenPortRange > 0)
                for (int i = 0; i < lenPortRange; i++)
                {
                    rl = BitConverter.ToUInt16(data, offset);
                    offset += 2;
                    rh = BitConverter.ToUInt16(data, offset);
                    offset += 2;
                    Config.AddIPException(new PortRangeException(rl, rh));
                }

            // Parsing must end exactly at len; otherwise valid stays false.
            if (offset != len) // last field filled up?
                return;

            // Offset equals len here, so unlike the base parser serialBytes keeps the complete
            // message.
            serialBytes = new byte[offset];
            Array.Copy(data, serialBytes, offset);

            valid = true;
        }

        public override bool IsValid()
        {
            // Requires serialBytes to hold at least the 17-byte NetConfig header, and requires the
            // valid flag.
            return len >= 8
                && serialBytes.Length >= 17
                && version == 0x11
                && typeId == DataTypeID.NetConfig
                && valid;
        }

        public override string ToString()
        {
            if (!IsValid())
                return "Config-Invalid ";

            // do the real stuff after valid attributes are set
            return "config< TODO > "; // ToString()
        }
    } // BeldetroDrvNetConfig
}
