using System;
using System.Collections;

using ObvoFen.Dh960Protocol;
using ObvoFen.Common;
using ObvoFen.ST7581ProxyLib;

namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// Framing of a Valbeza meter once its session is open (binary mode): STX, a length byte, the
    /// 6-byte target address, the request id, the data, then the CRC of the Valbeza frames that
    /// the modem carries (ProtocolValbeza), sent low byte first. The length counts the address, id
    /// and data bytes; the CRC covers the length byte through the last data byte. A reply has the
    /// same layout and carries the address of the request it answers; Ack and Nack are replies
    /// with the ids 0xFD and 0xFF.
    /// Example: 02 08 010203040506 06 01 CRC asks meter 010203040506 for a read of table 01.
    /// </summary>
    class ZveiValbezaProtocol : IZveiProtocol
    {
        public const byte STX = 0x02;
        public const byte ACK = 0xFD;
        public const byte NACK = 0xFF;
        const int ADDRESS_LEN = 6;

        private RawData lastTargetAddress_ = new RawData(ADDRESS_LEN);

        #region IZveiProtocol contained methods

        /// <summary>
        /// Checks in order: start byte and length byte, frame length, then the CRC.
        /// </summary>
        public enStubErrCode ValidateRequest(byte[] rawRequest, int byteLen)
        {
            if (byteLen < 2)
            {
                return enStubErrCode.IncompleteMsg;
            }
            if ((rawRequest[0] != STX) || (rawRequest[1] < ADDRESS_LEN + 1))
            {
                return enStubErrCode.ProtocolError;
            }
            // STX, the length byte, the counted bytes and the two CRC bytes.
            int frameLen = rawRequest[1] + 4;
            if (byteLen < frameLen)
            {
                return enStubErrCode.IncompleteMsg;
            }
            if (byteLen > frameLen)
            {
                return enStubErrCode.ProtocolError;
            }
            long crc = ProtocolValbeza.CalculateCrc(new RawData(rawRequest), 1, frameLen - 3);
            if ((rawRequest[frameLen - 2] != (byte)(crc & 0xFF)) || (rawRequest[frameLen - 1] != (byte)(crc >> 8)))
            {
                return enStubErrCode.CrcError;
            }

            return enStubErrCode.Ok;
        }

        /// <summary>
        /// Both out values are always assigned. The target address is kept for the reply.
        /// </summary>
        public enStubErrCode ParseRequest(byte[] rawRequest, int byteLen, out Dh960Message request, out RawData targetAddress)
        {
            request = new Dh960Message();
            targetAddress = new RawData(ADDRESS_LEN);
            enStubErrCode rc = ValidateRequest(rawRequest, byteLen);
            if (rc != enStubErrCode.Ok)
            {
                return rc;
            }

            targetAddress = new RawData(rawRequest, 2, ADDRESS_LEN);
            lastTargetAddress_ = targetAddress;
            request.Id = rawRequest[2 + ADDRESS_LEN];
            request.Data = new RawData(rawRequest, 3 + ADDRESS_LEN, rawRequest[1] - ADDRESS_LEN - 1);

            return enStubErrCode.Ok;
        }

        public enStubErrCode ComposeReply(Dh960Message reply, out byte[] rawReply)
        {
            ArrayList resp = new ArrayList();

            resp.Add(STX);
            resp.Add((byte)(ADDRESS_LEN + 1 + reply.Data.ByteLen));
            resp.AddRange(lastTargetAddress_.ByteArray);
            resp.Add(reply.Id);
            for (int i = 0; i < reply.Data.ByteLen; i++)
            {
                resp.Add(reply.Data[i]);
            }
            long crc = ProtocolValbeza.CalculateCrc(new RawData((byte[])resp.ToArray(typeof(byte))), 1, resp.Count - 1);
            resp.Add((byte)(crc & 0xFF));
            resp.Add((byte)(crc >> 8));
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

        public RawData AckExtraInfo
        {
            get { return new RawData(""); }
        }

        /// <summary>
        /// The same break frame as the other protocols: SOH 'B' '0' ETX and one more byte.
        /// </summary>
        public void GetBreakTokens(out string pattern, out string partialMatchFiller)
        {
            pattern = @"\x01(B0)\x03\w{1}";
            partialMatchFiller = "\x01B0\x03q";
        }
        #endregion
    }
}
