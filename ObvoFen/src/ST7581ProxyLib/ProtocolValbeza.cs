using System.Collections.Generic;
using ObvoFen.Common;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// Framing of the Valbeza protocol over the modem: frames 02 L CC payload CRC, where L is the
    /// payload length minus one and the CRC (low byte first) is the 16-bit sum of L, CC and the
    /// payload.
    /// </summary>
    public class ProtocolValbeza
    {
        protected byte transactionId_ = 0;

        /// <summary>
        /// A MacData request in the layout of the MacData indication that ModemMessage parses:
        /// 02 L 24, 00 and the transaction id (one more per request, so a resent frame keeps its
        /// id), the message length, the target address (low byte first), Ctl, the repeaters (low
        /// byte first; 2 bytes each behind an ADBR target, else 6), Nb, the security level, Lsap,
        /// then the payload of Nb bytes: for a secured request the lmon counter (8 bytes, low byte
        /// first), the request id and its data; then the CRC. The keys are not applied; the
        /// timeout is the caller's wait for the reply.
        /// </summary>
        public RawData ComposeRequest(RawData targetAddress, IEnumerable<RawData> repeaterChain, GenericMeterProxy.enSecurityLevel securityLevel,
                                      ulong lmon, string readKey, string writeKey, string requestId, string requestData, int timeout)
        {
            RawData payload = new RawData();
            if (securityLevel != GenericMeterProxy.enSecurityLevel.None)
                payload.Add(RawData.Reverse(string.Format("{0:X016}", lmon)));
            payload.Add(requestId + requestData);

            int width = Adce.IsAdbr(targetAddress) ? 2 : 6;
            RawData repeaters = new RawData();
            foreach (RawData repeater in repeaterChain)
                repeaters.Add(RawData.Reverse(repeater.GetRange(repeater.ByteLen - width, width)));
            int repeaterCount = repeaters.ByteLen / width;

            RawData message = RawData.Reverse(targetAddress);
            // Ctl: high nibble 8 allows a reply of up to 141 bytes; low nibble 1 is a request
            // without repeaters, an even one (count - 1) * 2.
            message.Add((byte)(repeaterCount == 0 ? 0x81 : 0x80 | ((repeaterCount - 1) << 1)));
            message.Add(repeaters);
            message.Add((byte)payload.ByteLen);
            message.Add((byte)securityLevel);
            message.Add((byte)0x00); // Lsap: application message, no cipher
            message.Add(payload);

            RawData frame = new RawData();
            frame.Add(St7581Modem.STX);
            frame.Add((byte)(message.ByteLen + 3 - 1));
            frame.Add((byte)ModemMessage.enCommandCode.MacData_Request);
            frame.Add((byte)0x00);
            frame.Add(transactionId_++);
            frame.Add((byte)message.ByteLen);
            frame.Add(message);
            long crc = CalculateCrc(frame, 1, frame.ByteLen - 1);
            frame.Add(string.Format("{0:X02}{1:X02}", crc & 0x00ff, (crc >> 8) & 0x00ff));
            return frame;
        }

        /// <summary>
        /// Request without security.
        /// </summary>
        public RawData ComposeRequest(RawData targetAddress, IEnumerable<RawData> repeaterChain, string requestId, string requestData, int timeout)
        {
            return ComposeRequest(targetAddress, repeaterChain, GenericMeterProxy.enSecurityLevel.None, 0, "", "", requestId, requestData, timeout);
        }

        /// <summary>
        /// 16-bit sum of count bytes of data from offset.
        /// </summary>
        public static long CalculateCrc(RawData data, int offset, int count)
        {
            long crc = 0;
            for (int i = offset; i < offset + count; i++)
                crc += data[i];

            return crc & 0xFFFF;
        }

        /// <summary>
        /// Checks the CRC of the frame at the start of buffer, whose length byte 1 gives; bytes after
        /// the frame are not looked at.
        /// </summary>
        public static bool CrcIsValid(RawData buffer)
        {
            if (buffer.ByteLen < 6)
                return false;

            int frameLen = buffer[1] + 6;
            if (buffer.ByteLen < frameLen)
                return false;

            long crc = buffer[frameLen - 2] + (buffer[frameLen - 1] << 8);
            return crc == CalculateCrc(buffer, 1, frameLen - 3);
        }
    }
}
