using System;
using System.Collections;

namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// Frame layout as handled here: byte 0 is the 0x7E start, byte 1 the data length, byte 2 the
    /// message id, then the data, then a one byte XOR checksum.
    /// </summary>
    class ZveiElvisProtocol : IZveiProtocol
    {
        const byte MSG_CODE_BREAK = 0x05;

        /// <summary>
        /// Escapes every 0x7E and 0x7D after the first byte as 0x7D followed by 0x5E or 0x5D, so
        /// the start byte can only appear at position 0. Example: 7E 03 7D becomes 7E 03 7D 5D.
        /// </summary>
        private void EncodeMessage(byte[] input, out byte[] output)
        {
        
            // 1000 byte buffer. In the worst possible case (every body reads this as ASCII text --->
            // 500 escapes --> 1000 bytes :-/) 
            int n = 1;
            // Fixed size buffer; an input whose escaped form passes 1000 bytes throws
            // IndexOutOfRangeException.
            byte[] buffer = new byte[1000];
            // The start byte is copied as is, since escaping it would hide the frame start.
            buffer[0] = input[0];

            for (int i = 1; i < input.Length; i++)
            {
                switch (input[i])
                {
                    case 0x7E:
                        buffer[n] = 0x7D;
                        buffer[n+1] = 0x5E;
                        n += 2;
                        break;

                    case 0x7D:
                        buffer[n] = 0x7D;
                        buffer[n + 1] = 0x5D;
                        n += 2;
                        break;

                    default:
                        buffer[n] = input[i];
                        ++n;
                        break;
                }
            }
            
            output = new byte[n];
            for (int i = 0; i < n; i++)
                output[i] = buffer[i];
        }


        /// <summary>
        /// XOR of request[1] through request[numChar] inclusive, skipping the start byte. Example:
        /// bytes 7E 01 02 03 with numChar 3 give 01^02^03 = 00.
        /// </summary>
        private byte CalculateCrc(byte[] request, int numChar)
        {
            byte crc = 0;
            byte c;

            for (int i = 1; i <= numChar; i++)
            {
                c = request[i];
                crc ^= c;
            }

            return crc;
        }

        /// <summary>
        /// Reverses EncodeMessage: byte 0 is kept, and each 0x7D pair collapses back to one byte.
        /// </summary>
        private enStubErrCode DecodeMessage(byte[] inMsg, out byte[] outMsg)
        {
            // assumes inmsg[0] has the magic break value (0x7e) thus we skip this element

            ArrayList decodedMessage = new ArrayList();
            decodedMessage.Add(inMsg[0]);
            outMsg = null;

            for (int i = 1; i < inMsg.Length; i++)
            {
                if (inMsg[i] == 0x7D)
                {
                    // A trailing 0x7D with nothing after it means the frame was cut short, so more
                    // bytes are needed rather than this being a protocol error.
                    if (i + 1 >= inMsg.Length)
                        return enStubErrCode.IncompleteMsg;

                    switch (inMsg[i + 1])
                    {
                        case 0x5E:
                            decodedMessage.Add((byte)0x7E);
                            // Skips the second byte of the escape pair, already consumed.
                            ++i;
                            break;
                        case 0x5D:
                            decodedMessage.Add((byte)0x7D);
                            ++i;
                            break;
                        default:
                            return enStubErrCode.ProtocolError;
                    }
                }
                else
                    decodedMessage.Add(inMsg[i]);
            }

            outMsg = (byte[])decodedMessage.ToArray(typeof(byte));
            return enStubErrCode.Ok;
        }

        private bool ExtractData(byte[] request, out byte[] data)
        {
            data = null;
            if (request.Length < 3)
                return false;

            // Byte 1 counts the id and the data, and the data starts at byte 3, after the start,
            // length and id bytes.
            int len = request[1] - 1;
            if (request.Length < 3 + len)
                return false;

            data = new byte[len];
            for (int i = 0; i < len; i++)
                data[i] = request[3 + i];

            return true;
        }

        /// <summary>
        /// Checks in order: start byte, minimum size, escaping, exact length, checksum; a valid
        /// frame with zero data length is reported as Break.
        /// </summary>
        public enStubErrCode ValidateRequest(byte[] rawRequest, int byteLen)
        {
            byte[] decodedMessage;
            enStubErrCode err;
            byte calculatedCrc;
            byte decodedCrc;
            int dataLen;
            int requestLen;
            int minLen;

            // we may not even have the master push counter
            if (rawRequest.Length < 1)
                return enStubErrCode.IncompleteMsg;

            // check magic break
            if (rawRequest[0] != 0x7e)
                return enStubErrCode.ProtocolError;

            // msg must be at least 3 bytes
            if (rawRequest.Length < 3)
                return enStubErrCode.IncompleteMsg;

            // decode
            err = DecodeMessage(rawRequest, out decodedMessage);
            if (err != enStubErrCode.Ok)
                return err;

            // check length
            dataLen = decodedMessage[1];
            // Example: a length byte of 4 makes requestLen 7, and a frame of 6 bytes is incomplete
            // while 8 bytes is a protocol error.
            requestLen = dataLen + 2 + 1; // payload + data + CRC

            if (decodedMessage.Length < requestLen)
                return enStubErrCode.IncompleteMsg;
            else if (decodedMessage.Length > requestLen)
                return enStubErrCode.ProtocolError;

            // proper length, crc is in place
            decodedCrc = decodedMessage[decodedMessage.Length - 1];
            // Covers bytes 1 through Length-2, which is everything between the start byte and the
            // checksum byte.
            calculatedCrc = CalculateCrc(decodedMessage, decodedMessage.Length - 2);
            if (decodedCrc != calculatedCrc)
                return enStubErrCode.CrcError;

            // break ?
            if (dataLen == 0)
                return enStubErrCode.Break;

            // all ok
            return enStubErrCode.Ok;
        }

        /// <summary>
        /// The id and the data are both taken from the decoded message.
        /// </summary>
        public enStubErrCode ParseRequest(byte[] rawRequest, int byteLen, out Dh960Protocol.Dh960Message request, out Common.RawData targetAddress)
        {
            enStubErrCode err;
            byte[] decodedMessage;
            byte[] payload;


            targetAddress = new Common.RawData(6);
            request = new Dh960Protocol.Dh960Message();

            // decode
            err = DecodeMessage(rawRequest, out decodedMessage);
            if (err != enStubErrCode.Ok)
                return err;

            if (decodedMessage.Length < 3)
                return enStubErrCode.ProtocolError;

            // extract data
            if (!ExtractData(decodedMessage, out payload))
                return enStubErrCode.ProtocolError;


            // fill in message
            request.Id = decodedMessage[2];
            request.Data.ByteArray = payload;

            return enStubErrCode.Ok;
        }

        public enStubErrCode ComposeReply(Dh960Protocol.Dh960Message request, out byte[] rawReply)
        {

            // compose message
            ArrayList replyMessageArray = new ArrayList();
            byte replyCrc;

            replyMessageArray.Add((byte)0x7E);                  // magic escape
            // The length byte counts the data plus one.
            replyMessageArray.Add((byte)(request.Data.ByteLen + 1));  // len of data won't change as nacks are represented as single 0x05 bytes in both directions
            replyMessageArray.Add(request.Id);

            for (int i = 0; i < request.Data.ByteLen; i++ )
                replyMessageArray.Add(request.Data.ByteArray[i]);

            // Count - 1 as numChar makes the XOR run from byte 1 through the last data byte; the
            // start byte is left out and the checksum is not yet added.
            replyCrc = CalculateCrc((byte[])replyMessageArray.ToArray(typeof(byte)), replyMessageArray.Count - 1);
            replyMessageArray.Add(replyCrc);

            // encode
            EncodeMessage((byte[])replyMessageArray.ToArray(typeof(byte)), out rawReply);
            

            return enStubErrCode.Ok;
        }

        public byte Nack
        {
            get { return 0x01; }
        }

        public byte Ack
        {
            get { return 0x00; }
        }

        public Common.RawData AckExtraInfo
        {
            get { return new Common.RawData(""); }
        }


        /// <summary>
        /// Returns a regular expression for the break pattern plus a literal string that matches
        /// it.
        /// </summary>
        public void GetBreakTokens(out string pattern, out string partialMatchFiller)
        {
            // this protocol is NOT human readable but, as we transmit the push counter
            // we will keep sending identical patterns
            pattern = "\\x01(B0)\\x03\\w{1}";
            partialMatchFiller = "\u0001B0\u0003q"; 
        }
    }
}
