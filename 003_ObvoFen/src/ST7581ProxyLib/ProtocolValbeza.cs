using System;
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
        public RawData ComposeRequest(RawData targetAddress, IEnumerable<RawData> repeaterChain, GenericMeterProxy.enSecurityLevel securityLevel,
                                      ulong lmon, string readKey, string writeKey, string requestId, string requestData, int timeout)
        {
            throw new NotImplementedException();
        }

        public RawData ComposeRequest(RawData targetAddress, IEnumerable<RawData> repeaterChain, string requestId, string requestData, int timeout)
        {
            throw new NotImplementedException();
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
