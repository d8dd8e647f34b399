/*
 * Emulates the device side of a framed ASCII protocol: requests are checked for layout and
 * checksum, decoded into a Dh960Message, and replies are encoded back into frames. A request is
 * SOH, two bytes, STX, two hex digits of the message id, '(', hex-encoded data, optionally 32
 * digest characters, ')', ETX and a one-byte checksum. ParseRequest runs ValidateRequest first and
 * decodes only frames it accepts, using GetRequestIdInfo to learn from the id whether digest
 * characters are present. Replies are a bare ACK or NACK byte, or STX '(' id data ')' ETX checksum
 * without SOH.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using ObvoFen.Dh960Protocol;
using ObvoFen.Common;

namespace ObvoFen.ZveiDeviceEmulation
{
    public class ZveiEvvanixProtocol : IZveiProtocol
    {
        /// <summary>
        /// ASCII control codes used to frame messages; NACK holds the ASCII NAK value.
        /// </summary>
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte LF = 0x0a;
        public const byte DLE = 0x10;
        public const byte NACK = 0x15;

        #region private_methods

        /// <summary>
        /// XOR of msg[1] through msg[len-1]; the first byte is left out, so a leading SOH or STX
        /// does not count. Example: {0x01, 0x02, 0x03} with len 3 gives 0x02 ^ 0x03 = 0x01.
        /// </summary>
        private byte CalculateCrc(byte[] msg, int len)
        {
            int crc = 0;

            for (int i = 1; i < len; i++)
            {
                crc ^= msg[i];
            }

            return (byte)crc;
        }
        private byte CalculateCrc(ArrayList msg)
        {
            // ToArray(typeof(byte)) needs every element to be a boxed byte, which is why literals
            // are cast to byte before they are added to the list.
            byte[] buf = (byte[])msg.ToArray(typeof(byte));

            return CalculateCrc(buf, msg.Count);
        }

        /// <summary>
        /// Returns false for an id outside the listed opcodes and then leaves both ref arguments as
        /// passed in. Read-style cases yield "R1" and write-style ones "W1"; digestNeeded is true
        /// only in the cases that set it, and ParseRequest uses it to size the data field.
        /// </summary>
        private bool GetRequestIdInfo(byte id, ref bool digestNeeded, ref string operationCode)
        {
            bool retVal = true;
            Dh960CommandDictionary.enOpCodes cmdCode = (Dh960CommandDictionary.enOpCodes)id;

            // for simple commands
            switch (cmdCode)
            {
                case Dh960CommandDictionary.enOpCodes.READ_REQ_002:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITE_REQ_004:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_006:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_008:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_10:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.SET_REQ_12:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.SETTAB_REQ_14:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.COMMAND_REQ_018:
                    digestNeeded = false;
                    operationCode = GetWriteCode();

                    break;

                case Dh960CommandDictionary.enOpCodes.GETTAB_REQ_030:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.GETTAB_REQ_031:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.READ_REQ_AUTH_102:
                    digestNeeded = true;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITE_REQ_AUTH_104:
                    digestNeeded = true;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_AUTH_106:
                    digestNeeded = true;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_AUTH_108:
                    digestNeeded = true;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110:
                    digestNeeded = true;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.SETTAB_REQ_AUTH_114:
                    digestNeeded = true;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.CE_STATUS_WORD_116:
                    digestNeeded = true;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118:
                    digestNeeded = true;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.SETIC_REQ_040:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.WRITETABIC_REQ_042:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.ADDREAD_REQ:
                    digestNeeded = false;
                    operationCode = "R1";
                    break;

                case Dh960CommandDictionary.enOpCodes.ADDWRITE_REQ:
                    digestNeeded = false;
                    operationCode = "W1";
                    break;

                case Dh960CommandDictionary.enOpCodes.REPROG_AUTH_101:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                case Dh960CommandDictionary.enOpCodes.REPROG_100:
                    digestNeeded = false;
                    operationCode = GetWriteCode();
                    break;

                default:
                    retVal = false;
                    break;
            }

            return retVal;
        }

        private string GetWriteCode()
        {
            return "W1";
        }
        
        #endregion

        #region IZveiProtocol containened methods

        public enStubErrCode ValidateRequest(byte[] rawRequest, int byteLen)
        {
            // Anything under five bytes counts as still arriving, even a complete four-byte break
            // sequence.
            if (rawRequest.Length < 5)
            {
                return enStubErrCode.IncompleteMsg;
            }
            // The break sequence is searched anywhere in the buffer, decoded as ASCII, and takes
            // precedence over every frame check below.
            Match m = Regex.Match(Encoding.ASCII.GetString(rawRequest), @"\x01(B0)\x03");
            if (m.Success)
            {
                return enStubErrCode.Break;
            }
            if (rawRequest.Length < 12)
            {
                return enStubErrCode.IncompleteMsg;
            }
            // Fixed positions: SOH at 0, STX at 3 and '(' (0x28) at 6; the two bytes between SOH
            // and STX are not checked.
            if ((rawRequest[0] != SOH) || (rawRequest[3] != STX) || (rawRequest[6] != 0x28))
            {
                return enStubErrCode.ProtocolError;
            }
            // The first ')' (0x29) ends the payload; hex data digits never equal it.
            int idx = Array.IndexOf(rawRequest, (byte)0x29);
            if (idx < 0)
            {
                return enStubErrCode.IncompleteMsg;
            }
            if (idx + 1 >= rawRequest.Length)
            {
                return enStubErrCode.IncompleteMsg;
            }
            if (rawRequest[idx + 1] != ETX)
            {
                return enStubErrCode.ProtocolError;
            }
            // The frame must end exactly one byte after ETX: a missing checksum byte means more
            // input is awaited, while any extra byte is a protocol error.
            if (rawRequest.Length < idx + 3)
            {
                return enStubErrCode.IncompleteMsg;
            }
            if (rawRequest.Length > idx + 3)
            {
                return enStubErrCode.ProtocolError;
            }
            // The length now equals idx + 3, so the checksum covers bytes 1 through ETX and is
            // compared with the final byte.
            byte crc = CalculateCrc(rawRequest, rawRequest.Length - 1);
            if (crc != rawRequest[idx + 2])
            {
                return enStubErrCode.CrcError;
            }

            return enStubErrCode.Ok;
        }

        public enStubErrCode ParseRequest(byte[] rawRequest, int byteLen, out Dh960Message request, out RawData targetAddress)
        {
            // Both out values are assigned before validation, so callers get fresh objects even
            // when an error code comes back.
            request = new Dh960Message();
            targetAddress = new RawData(6);
            enStubErrCode rc = ValidateRequest(rawRequest, byteLen);
            if (rc != enStubErrCode.Ok)
            {
                return rc;
            }

            int idx = Array.IndexOf(rawRequest, (byte)0x29);
            string sValue = "";

            sValue += Convert.ToChar(rawRequest[4]);
            sValue += Convert.ToChar(rawRequest[5]);
            // Characters 4 and 5 are two hex digits; for example '1','2' gives id 0x12.
            request.Id = byte.Parse(sValue, System.Globalization.NumberStyles.HexNumber);

            bool digestNeeded = false;
            string opCode = "";
            bool retVal = GetRequestIdInfo(request.Id, ref digestNeeded, ref opCode);
            if (!retVal)
            {
                return enStubErrCode.ProtocolError;
            }

            int rawDataLen;
            if (digestNeeded)
            {
                // Data runs from index 7 up to the ')' at idx, and with a digest the last 32
                // characters before ')' are excluded. Example: idx 47 with a digest gives 47 - 39
                // = 8 characters, or 4 bytes; without a digest idx 15 also gives 8.
                rawDataLen = (idx - 16 - 16 - 7);
            }
            else
            {
                rawDataLen = (idx - 7);
            }
            // An odd character count, or a frame too short for its digest, is a protocol error.
            if (rawDataLen < 0 || rawDataLen % 2 != 0)
            {
                return enStubErrCode.ProtocolError;
            }
            // Each data byte takes two hex characters, so the byte count is half the character
            // count; digest characters are not copied into the message.
            request.Data.ByteLen = rawDataLen / 2;
            for (int i = 0; i < rawDataLen; i += 2)
            {
                sValue = "";
                sValue += Convert.ToChar(rawRequest[7 + i]);
                sValue += Convert.ToChar(rawRequest[7 + i + 1]);
                request.Data[i >> 1] = byte.Parse(sValue, System.Globalization.NumberStyles.HexNumber);
            }

            return enStubErrCode.Ok;
        }

        public enStubErrCode ComposeReply(Dh960Message reply, out byte[] rawReply)
        {
            ArrayList resp = new ArrayList();
            string sReply;

            // An ACK or NACK id is sent as a single bare byte, and any data in the message is
            // dropped.
            if ((reply.Id == ACK) || (reply.Id == NACK))
            {
                resp.Add(reply.Id);
            }
            else
            {
                resp.Add(STX);
                resp.Add((byte)0x28);
                // Id and data bytes are written as two uppercase hex characters each, so 0x0a
                // becomes '0','A'.
                sReply = String.Format("{0:X2}", reply.Id);
                resp.Add((byte)sReply[0]);
                resp.Add((byte)sReply[1]);
                for (int i = 0; i < reply.Data.ByteLen; i++)
                {
                    sReply = String.Format("{0:X2}", reply.Data[i]);
                    resp.Add((byte)sReply[0]);
                    resp.Add((byte)sReply[1]);
                }
                resp.Add((byte)0x29);
                resp.Add(ETX);
                // The checksum covers everything added so far except the leading STX, from '('
                // through ETX, and is appended as the final byte.
                resp.Add(CalculateCrc(resp));
            }
            rawReply = (byte[])resp.ToArray(typeof(byte));

            return enStubErrCode.Ok;
        }

        public byte Nack
        {
            get { return NACK; }
        }

        public byte Ack
        {
            get { return ACK; }
        }

        /// <summary>
        /// A new RawData is built on each read, so changes to a returned object do not carry over
        /// to later reads.
        /// </summary>
        public RawData AckExtraInfo
        {
            get { return new RawData(""); }
        }

        /// <summary>
        /// The pattern needs one word character after ETX; the filler ends in 'q', so it matches
        /// the whole pattern.
        /// </summary>
        public void GetBreakTokens(out string pattern, out string partialMatchFiller)
        {
            pattern = @"\x01(B0)\x03\w{1}";
	        partialMatchFiller = "\x01B0\x03q";
        }
        #endregion
    }
}
