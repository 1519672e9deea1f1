using System;
using System.Linq;
using System.Text;



namespace Shared
{
    public class BeldetroDrvFsConfig : BeldetroDrvMessage
    {
        private const int PldSize = 0;

        public byte BlockingMode;
        public UInt16 PldLen;
        public Groupconfig Config;

        private TraceLog log;

        // create FSconfig request message
        public BeldetroDrvFsConfig(Groupconfig conf, int opcode = 0)
        {
            int offs = 0;
            // Every message type uses the same logger name and category.
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 17;
            reserve = 0;
            typeId = DataTypeID.FsConfig;

            if (conf == null)
            {
                throw new ApplicationException("NULL <Config>!");
            }

            // An unlisted USBMode leaves BlockingMode at 0, so it is sent the same way as open.
            switch (conf.USBMode)
            {
                case Groupconfig.massstorage.open:
                    BlockingMode = 0;
                    break;
                case Groupconfig.massstorage.locked:
                    BlockingMode = 1;
                    break;
                case Groupconfig.massstorage.crypted:
                    BlockingMode = 2;
                    break;
                default:
                    break;
            }

            // Header (version, reserve, 2-byte type, 2-byte length) plus 1-byte BlockingMode and
            // 2-byte PldLen gives 6 + 3 = 9 bytes. The builder and the parser both compare the
            // final offset against this value.
            len = getComputedLength();
            Config = conf;

            /* fill serial */
            serialBytes = new Byte[len];
            serialBytes[offs++] = version;
            serialBytes[offs++] = reserve;

            byte[] typestr = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(typestr, 0, serialBytes, offs, typestr.Length);
            offs += typestr.Length;

            byte[] lenstr = BitConverter.GetBytes(len);
            Array.Copy(lenstr, 0, serialBytes, offs, lenstr.Length);
            offs += lenstr.Length;

            serialBytes[offs++] = BlockingMode;

            // PldLen is never assigned in this constructor, so it is always sent as 0.
            byte[] pldstr = BitConverter.GetBytes(PldLen);
            Array.Copy(pldstr, 0, serialBytes, offs, pldstr.Length);
            offs += pldstr.Length;

            if (offs != len)
            {
                return;
            }
            valid = true;

        }

        private UInt16 getComputedLength()
        {
            return 9;
        }


        public BeldetroDrvFsConfig(byte[] data)
        {
            int offs = 0;
            valid = false;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            if (data.Length < getComputedLength())
            {
                return;
            }

            version = data[offs++];
            reserve = data[offs++];
            // The type and length fields are read signed and cast. Lengths above 32767 wrap
            // through the negative range back to their unsigned value, so the comparison with
            // data.Length still works.
            typeId = (DataTypeID)BitConverter.ToInt16(data, offs);
            offs += 2;

            len = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            if (version != 17
                || reserve != 0
                || typeId != DataTypeID.FsConfig
                || len > data.Length)
            {
                return;
            }

            BlockingMode = data[offs++];
            PldLen = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            Config = new Groupconfig();

            // An unknown mode byte leaves Config.USBMode at its default, while the message can
            // still be valid.
            switch (BlockingMode)
            {
                case 0:
                    Config.USBMode = Groupconfig.massstorage.open;
                    break;
                case 1:
                    Config.USBMode = Groupconfig.massstorage.locked;
                    break;
                case 2:
                    Config.USBMode = Groupconfig.massstorage.crypted;
                    break;
                default:
                    break;
            }

            // The message is accepted only if the header length equals exactly the 9 bytes
            // consumed, so any trailing payload makes it invalid.
            if (offs != len)
            {
                return;
            }

            serialBytes = new Byte[offs];

            Array.Copy(data, serialBytes, offs);
            valid = true;
        }

        public override bool IsValid()
        {
            // IsValid also requires serialBytes, which stays null when parsing stopped early. The
            // valid flag is checked last, so a null serialBytes makes this throw rather than
            // return false.
            return (len >= 8)
                && (serialBytes.Length >= getComputedLength())
                && (version == 17)
                && (typeId == DataTypeID.FsConfig)
                && (valid);
        }
        public override string ToString()
        {
            if (!IsValid())
            {
                return "Config-Invalid ";
            }
            return "config< TODO > ";
        }
    }
    // end FsConfig

    public class BeldetroDrvLiz : BeldetroDrvMessage
    {
        public byte Active;
        public Int32 Code;
        public Int32 MaxUser;
        public Int32 ExpireDate;

        public Lizenz Lizenz;

        private TraceLog log;

        // create License-request message from Lizenz
        public BeldetroDrvLiz(Lizenz liz, int opcode = 0)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 17;
            reserve = 0;
            typeId = DataTypeID.License;
            // Layout: 2-byte header, 2-byte type, 2-byte length, 1-byte Active, then three 4-byte
            // fields, giving 7 + 12 = 19 bytes.
            len = 19;

            Lizenz = liz;
            Active = (byte)(liz.Aktiv ? 1 : 0);

            // convert after truncating the code to 32 bit ignoring the upper byte,
            // because the checksum is certainly not important for the driver
            // get the lower 10 digits of decoded/unpacked code if valid
            // substring including to last digit ie. (10), not (9) 
            try
            {
                if (liz.code.Length > 10)
                {
                    // Only the last 10 characters are converted, and the result is masked to its
                    // low 32 bits before the cast. For example, 9999999999 & 0xFFFFFFFF =
                    // 1410065407. A code that does not parse throws and is caught below, which
                    // leaves Code at 0.
                    Code = unchecked((Int32)(Convert.ToInt64(liz.code.Substring(liz.code.Length - 10)) & 0xFFFFFFFF));
                }
                else
                {
                    Code = unchecked((Int32)(Convert.ToInt64(liz.code) & 0xFFFFFFFF));
                }
                          
            }
            catch (Exception)
            {
            }

            // send the expiry year in steps of 64 to the driver
            try 
            {
                // Integer division, for example year 2030 / 64 = 31. On receipt the year is
                // rebuilt as 31 * 64 = 1984, so the exact year does not survive the round trip.
                ExpireDate = Convert.ToInt32(liz.ExpireDate.Year / 64);
            }
            catch (Exception)
            {
            }

            try
            {
                // A conversion failure is swallowed, which leaves MaxUser at 0 while the message
                // is still built and marked valid.
                MaxUser = Convert.ToInt32(liz.MaxUser);
            }
            catch (Exception)
            {
            }

            /* fill serial */
            serialBytes = new Byte[len];
            serialBytes[offs++] = version;
            serialBytes[offs++] = reserve;

            byte[] typestr = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(typestr, 0, serialBytes, offs, typestr.Length);
            offs += typestr.Length;

            byte[] lenstr = BitConverter.GetBytes(len);
            Array.Copy(lenstr, 0, serialBytes, offs, lenstr.Length);
            offs += lenstr.Length;

            serialBytes[offs++] = Active;

            byte[] codestr = BitConverter.GetBytes(Code);
            Array.Copy(codestr, 0, serialBytes, offs, codestr.Length);
            offs += codestr.Length;

            byte[] maxestr = BitConverter.GetBytes(MaxUser);
            Array.Copy(maxestr, 0, serialBytes, offs, maxestr.Length);
            offs += maxestr.Length;

            byte[] expdtstr = BitConverter.GetBytes(ExpireDate);
            Array.Copy(expdtstr, 0, serialBytes, offs, expdtstr.Length);
            offs += expdtstr.Length;

            if (offs != len)
            {
                return;
            }
            valid = true;
        }

        // create License-request-message from byte-array
        public BeldetroDrvLiz(byte[] data)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            // This check alone ensures the fixed 19-byte payload can be read, because the header
            // len is checked only against data.Length and never against 19.
            if (data.Length < 19)
            {
                return;
            }

            version = data[offs++];
            reserve = data[offs++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offs);
            offs += 2;

            len = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            if (version != 17
                || reserve != 0
                || typeId != DataTypeID.License
                || len > data.Length)
            {
                return;
            }

            Active = data[offs++];
            Code = BitConverter.ToInt32(data, offs);
            offs += 4;

            MaxUser = BitConverter.ToInt32(data, offs);
            offs += 4;

            ExpireDate = BitConverter.ToInt32(data, offs);
            offs += 4;

            Lizenz = new Lizenz();
            Lizenz.Aktiv = ((Active == 1 ? true : false));
            // Code is signed, so a masked value above Int32.MaxValue comes back here as a negative
            // string.
            Lizenz.code = Code.ToString();
            Lizenz.MaxUser = MaxUser;
            // Rebuilds only a multiple-of-64 year and fixes the date to 31 December. An ExpireDate
            // of 0 or above 156 makes the DateTime constructor throw, and that exception is not
            // caught here.
            Lizenz.ExpireDate = new DateTime(ExpireDate * 64, 12, 31);
            Lizenz.info = "Received/Truncated by driver";

            serialBytes = new Byte[offs];

            Array.Copy(data, serialBytes, offs);
            valid = true;
        }

        public override bool IsValid()
        {
            return (len >= 8)
                && (serialBytes.Length >= 19)
                && (version == 17)
                && (typeId == DataTypeID.License)
                && valid;
        }
        public override string ToString()
        {
            if (!valid)
            {
                return "License-Invalid ";
            }
            return "License<A:" + Active + ", C:" + Code + ", M:" + MaxUser +  ", E:" + ExpireDate + "> ";
        }
    }
    // end License

    public class BeldetroDrvAction : BeldetroDrvMessage
    {
        public enum Action
        {
            Start = 10,
            Stop = 11,
            Reload = 12,
            Unload = 13,
            StopService = 14,
            Ignore = 15,

            DebugOff = 100,
            DebugIncrease = 101,
            DebugShowStatus = 102,
        }
        public Action action;

        private TraceLog log;

        public BeldetroDrvAction(Action a)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 17;
            reserve = 0;
            typeId = DataTypeID.Action;
            len = 8;

            action = a;

            /* fill serial */
            serialBytes = new Byte[len];
            serialBytes[offs++] = version;
            serialBytes[offs++] = reserve;

            byte[] typestr = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(typestr, 0, serialBytes, offs, typestr.Length);
            offs += typestr.Length;

            byte[] lenstr = BitConverter.GetBytes(len);
            Array.Copy(lenstr, 0, serialBytes, offs, lenstr.Length);
            offs += lenstr.Length;

            byte[] actnstr = BitConverter.GetBytes((UInt16)action);
            Array.Copy(actnstr, 0, serialBytes, offs, actnstr.Length);
            offs += actnstr.Length;

            if (offs != len)
            {
                return;
            }
            valid = true;
        }

        public BeldetroDrvAction(byte[] data)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            if (data.Length < 8)
            {
                return;
            }

            version = data[offs++];
            reserve = data[offs++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offs);
            offs += 2;

            len = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            if (version != 17
                || reserve != 0
                || typeId != DataTypeID.Action
                || len > data.Length)
            {
                return;
            }

            // The action code is read as a signed 16-bit value. Debug actions are not in the list
            // below, so a received Debug action is rejected even though it can be built and sent.
            action = (Action)BitConverter.ToInt16(data, offs);
            offs += 2;
            if (action != Action.Ignore
                && action != Action.Reload
                && action != Action.Start
                && action != Action.Stop
                && action != Action.Unload
                && action != Action.StopService)
            {
                return;
            }
            serialBytes = new Byte[offs];

            Array.Copy(data, serialBytes, offs);
            valid = true;
        }

        public override bool IsValid()
        {
            return (len >= 8)
                && (serialBytes.Length >= 8)
                && (version == 17)
                && (typeId == DataTypeID.Action)
                && (valid);
        }
        public override string ToString()
        {
            if (!valid)
            {
                return "Action-Invalid ";
            }
            return "Action<" + action.ToString() + "> ";
        }
    }
    // end Action

    public class BeldetroDrvNonce : BeldetroDrvMessage
    {
        public UInt16 nonceLen;
        public byte[] nonceData;

        private TraceLog log;

        public BeldetroDrvNonce(byte[] nonce, int opcode)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            // A null or empty nonce gives an 8-byte message with a zero length field and an empty
            // nonceData.
            if (nonce == null || nonce.Length <= 0)
            {
                nonceLen = 0;
            }
            else
            {
                nonceLen = (UInt16)nonce.Length;
            }
            version = 17;
            reserve = 0;
            typeId = DataTypeID.Nonce;
            // More than 65527 nonce bytes overflow this UInt16 sum. The serial array then comes
            // out shorter than the copy below, which throws.
            len = (UInt16)(8 + nonceLen);
            nonceData = new Byte[nonceLen];
            if (nonceLen > 0)
            {
                Array.Copy(nonce, nonceData, nonce.Length);
            }

            /* fill serial */
            serialBytes = new Byte[len];
            serialBytes[offs++] = version;
            serialBytes[offs++] = reserve;

            byte[] typestr = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(typestr, 0, serialBytes, offs, typestr.Length);
            offs += typestr.Length;

            byte[] lenstr = BitConverter.GetBytes(len);
            Array.Copy(lenstr, 0, serialBytes, offs, lenstr.Length);
            offs += lenstr.Length;

            byte[] noncestr = BitConverter.GetBytes(nonceLen);
            Array.Copy(noncestr, 0, serialBytes, offs, noncestr.Length);
            offs += noncestr.Length;
            if (nonceLen > 0)
            {
                Array.Copy(nonceData, 0, serialBytes, offs, nonceLen);
                offs += nonceLen;
            }
            if (offs != len)
            {
                return;
            }
            valid = true;
        }

        public BeldetroDrvNonce(byte[] data)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            nonceLen = 0;
            if (data.Length < 8)
            {
                return;
            }

            version = data[offs++];
            reserve = data[offs++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offs);
            offs += 2;

            len = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            if (version != 17
                || reserve != 0
                || typeId != DataTypeID.Nonce
                || len > data.Length)
            {
                return;
            }

            nonceLen = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;
            // The bound uses the fixed 8-byte prefix, so a nonce that runs past the header length
            // but still fits in data is accepted. The cast to UInt16 keeps nonceLen non-negative.
            if (8 + nonceLen > data.Length)
            {
                return;
            }

            nonceData = new Byte[nonceLen];
            Array.Copy(data, offs, nonceData, 0 , nonceLen);
            offs += nonceLen;

            serialBytes = new Byte[offs];

            Array.Copy(data, serialBytes, offs);
            valid = true;
        }

        public override bool IsValid()
        {
            return (len >= 8)
                && (serialBytes.Length >= 8)
                && (version == 17)
                && (typeId == DataTypeID.Nonce)
                && valid;
        }
        public override string ToString()
        {
            if (!valid)
            {
                return "Nonce-Invalid ";
            }
            if (nonceLen <= 0)
            {
                return "Nonce<> ";
            }
            return "Nonce<" + BitConverter.ToString(nonceData) + "> ";
        }
    }
    // end Nonce

    public class BeldetroDrvResult : BeldetroDrvMessage
    {
        public enum ResultCode
        {
            Invalid = 0,
            OK = 1,
            FAIL = 2,
            NotSupported = 3,
            InvalidData = 4,
            GenericError = 5,
        };
        public ResultCode result;
        public UInt32 extra;

        private TraceLog log;

        public BeldetroDrvResult(ResultCode code, UInt32 e = 0)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            version = 17;
            reserve = 0;
            typeId = DataTypeID.Result;
            // 6-byte header plus a 2-byte code and a 4-byte extra gives 12 bytes.
            len = 12;

            result = code;
            extra = e;
            
            /* fill serial */
            serialBytes = new Byte[len];
            serialBytes[offs++] = version;
            serialBytes[offs++] = reserve;

            byte[] typestr = BitConverter.GetBytes((UInt16)typeId);
            Array.Copy(typestr, 0, serialBytes, offs, typestr.Length);
            offs += typestr.Length;

            byte[] lenstr = BitConverter.GetBytes(len);
            Array.Copy(lenstr, 0, serialBytes, offs, lenstr.Length);
            offs += lenstr.Length;

            byte[] codestr = BitConverter.GetBytes((UInt16)result);
            Array.Copy(codestr, 0, serialBytes, offs, codestr.Length);
            offs += codestr.Length;

            byte[] nonestr = BitConverter.GetBytes(extra);
            Array.Copy(nonestr, 0, serialBytes, offs, nonestr.Length);
            offs += nonestr.Length;

            if (offs != len)
            {
                return;
            }
            valid = true;
        }

        public BeldetroDrvResult(byte[] data)
        {
            int offs = 0;
            log = TraceLog.getLogger("BeldetroDrvReq.cs", "Beldetro Lateo");
            valid = false;
            if (data.Length < 12)
            {
                return;
            }

            version = data[offs++];
            reserve = data[offs++];
            typeId = (DataTypeID)BitConverter.ToInt16(data, offs);
            offs += 2;

            len = (UInt16)BitConverter.ToInt16(data, offs);
            offs += 2;

            if (version != 17
                || reserve != 0
                || typeId != DataTypeID.Result
                || len > data.Length)
            {
                return;
            }

            result = (ResultCode)BitConverter.ToInt16(data, offs);
            offs += 2;
            extra = (UInt32)BitConverter.ToInt32(data, offs);
            offs += 4;

            // Invalid (0) and unknown codes are rejected, so only results 1 to 5 can parse as
            // valid.
            if (result != ResultCode.OK
                && result != ResultCode.FAIL
                && result != ResultCode.NotSupported
                && result != ResultCode.InvalidData
                && result != ResultCode.GenericError)
            {
                return;
            }
            serialBytes = new Byte[offs];

            Array.Copy(data, serialBytes, offs);
            valid = true;
        }

        public override bool IsValid()
        {
            return (len >= 8)
                && (serialBytes.Length >= 8)
                && (version == 17)
                && (typeId == DataTypeID.Result)
                && valid;
        }
        public override string ToString()
        {
            if (!valid)
            {
                return "Result-Invalid ";
            }
            return "Result<" + result.ToString() + "> ";
        }
    }
    // end Result

    public class BeldetroKeyField
    {
        private byte[] KeyData;


        public BeldetroKeyField(byte[] data)
        {
            KeyData = data;
        }

        /// <summary>
        /// Reads key number keynum of length size from the table. A null, empty or too-short table
        /// gives an empty array, never an exception. With alg 1 the bytes are gathered by a scan
        /// pattern, any other alg copies them linearly. Every output byte is XORed with 0xa5.
        /// </summary>
        public byte[] getKey(int keynum, int size, int alg = 0)
        {
            if (KeyData == null || KeyData.Length == 0)
            {
                return new byte[0];
            }
            if (size > KeyData.Length)
            {
                return new byte[0];
            }

            byte[] buffer = new byte[size];

            //just a quick workaround, protection against unsafe key access outside of the structures boundaries
            if (size * (keynum + 1) > KeyData.Length)
            {
                // For keynum >= 0, keynum * size + size <= KeyData.Length after this line holds.
                keynum = keynum % (KeyData.Length / size);
            }
            int blocks = KeyData.Length / size;
                       
            int pos, i, j;


            switch (alg)
            {
                case 1: // 2 dimensional scan pattern

                    for (j = 0; j < size; j++)
                    {
                        // calculate access index (2D)
                        pos = (((keynum * size) + ((j + keynum) * (size + 1))) % KeyData.Length);
                        buffer[j] = (byte)(KeyData[pos] ^ 0xa5); // enforce some kind of "encryption"
                    }

                    break;
                case 0: // call default action
                default:
                // linear memory copy without any transforms
                {
                    for (i = 0; i < size; i++)
                    {
                        // This stays in range only because keynum was wrapped above and size is no
                        // larger than the table.
                        pos = (keynum * size) + i;
                        buffer[i] = (byte)(KeyData[pos] ^ 0xa5); // enforce some kind of "encryption" 
                    }
                    break;
                }                
            }        
            return buffer;
        }
        // key data placeholder
        public static byte[] DefaultKeyData = new Byte[] {
            0x00
    };
    }
}
