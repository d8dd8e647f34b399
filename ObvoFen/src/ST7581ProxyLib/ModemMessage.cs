using ObvoFen.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// A decoded modem frame; ParseBuffer fills it from raw bytes, and SerializeToXml and
    /// DeserializeFromXml round-trip it as XML.
    /// </summary>
    public class ModemMessage
    {
        public enum enMessageType //response code
        {
            Generic,
            Sniffer,
        }

        public enum enCommandCode : byte //command code
        {            
            BiosReset_Request = 0x3C,
            BiosReset_Indication = 0x3E,
            MibWrite_Write = 0x08,
            MibWrite_Read = 0x0C,
            MibWrite_Ack = 0x09,
            MibWrite_Nack = 0x0A,
            MibWrite_Indication = 0x0B,
            MacData_Request = 0x24,
            MacData_Ack = 0x25,
            MacData_Nack = 0x27,
            MacData_Indication = 0x26,
        }

        public enum enEncryptionMode : byte //encryption code
        {
            None = 0x00,
            AesCtrReadKey = 0x01, //El campo C indica el uso de ‘AES-128_CTR’ con la clave de lectura
            AesEcbReadKey = 0x02, //El campo C indica el uso de ‘AES-128_ECB’ con la clave de lectura
            AesCtrWriteKey = 0x05, //El campo C indica el uso de ‘AES-128_CTR’ con la clave de escritura
            AesEcbWriteKey = 0x06, //El campo C indica el uso de ‘AES-128_ECB’ con la clave de escritura
        }
        #region packet fields
        protected byte ctl_;
        public byte Ctl //field 
        {
            get { return ctl_; }
            // Setting Ctl recomputes RepeaterCount, IsReplyMessage, IsCrp, IsMulticastNoReply,
            // TimeSlotSize and ExpectedReplyMaxLenght, so assign it before any of those are read.
            set
            {
                ctl_ = value;
                // Only low nibbles 0x01, 0x03 and 0x05 set the reply and CRP flags; other odd low
                // nibbles leave the previous values in place.
                int requestCode = ctl_ & 0x0F;
                switch (requestCode)
                {
                    case (0x01): //Device discovery Request
                        RepeaterCount = 0;
                        IsReplyMessage = false;
                        IsCrp = false;
                        break;
                    case (0x03): //Device discovery Response
                        RepeaterCount = 0;
                        IsReplyMessage = true;
                        IsCrp = true;
                        break;
                    case (0x05):
                        RepeaterCount = 0;
                        IsReplyMessage = true;
                        IsCrp = false; //Ok Response
                        break;
                }

                // An even Ctl encodes the repeater count in bits 1 to 3, plus one; for example Ctl
                // 0x26 gives ((6 >> 1) + 1) = 4 repeaters.
                if ((ctl_ % 2) == 0)
                    RepeaterCount = (((ctl_ & 0x0F) >> 1) + 1);

                // Both are reset here so a previous Ctl value cannot leak into this one; only high
                // nibbles 12 to 15 set a time slot.
                IsMulticastNoReply = false;
                TimeSlotSize = 0;
                // The high nibble selects the reply size; for example Ctl 0x3A gives nibble 3, so
                // 41 bytes.
                switch ((ctl_ & 0xF0) >> 4)
                {
                    case (0):
                        ExpectedReplyMaxLenght = 0;  //No response to multicast
                        IsMulticastNoReply = true;
                        break;
                    case (1):
                        ExpectedReplyMaxLenght = 0;   //No response to multicast
                        IsMulticastNoReply = true;
                        break;
                    case (2):
                        ExpectedReplyMaxLenght = 21; //21 bytes response code
                        break;
                    case (3):
                        ExpectedReplyMaxLenght = 41;  //41 bytes response code
                        break;
                    case (4):
                        ExpectedReplyMaxLenght = 61;  //61 bytes response code
                        break;
                    case (5):
                        ExpectedReplyMaxLenght = 81;  //81 bytes response code
                        break;
                    case (6):
                        ExpectedReplyMaxLenght = 101;  //101 bytes response code
                        break;
                    case (7):
                        ExpectedReplyMaxLenght = 121;  //121 bytes response code
                        break;
                    case (8):
                        ExpectedReplyMaxLenght = 141;  //141 bytes response code
                        break;
                    case (9):
                        ExpectedReplyMaxLenght = 30;  //30 bytes response code
                        break;
                    case (10):
                        ExpectedReplyMaxLenght = 110;  //110 bytes response code
                        break;
                    case (11):
                        ExpectedReplyMaxLenght = 150;  //150 bytes response code
                        break;
                    case (12):
                        ExpectedReplyMaxLenght = 90;
                        TimeSlotSize = 8;  //90 bytes response code
                        break;
                    case (13):
                        ExpectedReplyMaxLenght = 90;
                        TimeSlotSize = 16;  //90 bytes response code
                        break;
                    case (14):
                        ExpectedReplyMaxLenght = 90;
                        TimeSlotSize = 32;  //90 bytes response code
                        break;
                    case (15):
                        ExpectedReplyMaxLenght = 90;
                        TimeSlotSize = 64;  //90 bytes response code
                        break;
                }
            }
        } //field 

        public int Discipline { get; private set; }
        public int ExpectedReplyMaxLenght { get; private set; }
        public bool IsMulticastNoReply { get; private set; }
        public byte TimeSlotSize { get; private set; }

        public int RepeaterCount { get; private set; }
        public bool IsReplyMessage { get; private set; }
        public bool IsCrp { get; set; }

        public byte Nb { get; set; } //field Number of bytes if the payload

        public List<RawData> RepeaterChain { get; set; } //list of repeaters use on this message

        /// <summary>
        /// Setting Lsap derives the message kind from the high nibble and the encryption mode from
        /// the low nibble, so 0x05 is an application message with AesCtrWriteKey.
        /// </summary>
        public byte Lsap //field
        {
            get { return lsap_; }
            set
            {
                lsap_ = value;
                int aplType = (lsap_ & 0xF0) >> 4;
                int encType = lsap_ & 0x0F;
                IsApplicationMessage = (aplType == 0);
                IsNetworkManagementMessage = (aplType == 2);
                // A low nibble with no named member is still cast and kept as a raw enum value.
                EncryptionMode = (enEncryptionMode)encType;
            }
        } //field
        protected byte lsap_;

        public bool IsApplicationMessage { get; set; }
        public bool IsNetworkManagementMessage { get; set; }
        public enEncryptionMode EncryptionMode { get; set; }
        #endregion
        /// <summary>
        /// Fill the RepeaterChain list with all addresses in the rawData
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="addressSize"></param>
        internal void SetRepeaterChain(RawData rawData, byte addressSize)
        {
            // Splits rawData into consecutive addressSize-byte entries; with 12 bytes and size 6
            // the chain holds 2 addresses. A size of zero divides by zero.
            RepeaterChain = new List<RawData>(rawData.ByteLen / addressSize);
            for (int i = 0; i < rawData.ByteLen; i += addressSize)
            {
                RepeaterChain.Add(rawData.GetRange(i, addressSize));
            }
        }

        public ModemMessage()
        {
            TimeStamp = System.DateTime.Now;
            Type = enMessageType.Generic;
            // Empty until ParseBuffer or DeserializeFromXml fills them: a new message, one that is
            // not a MacData indication or one whose parsing stopped early still serializes.
            ProtocolInfo = new ModemMessage_ProtocolInfo();
            Info = new RawData(0);
            Data = new RawData(0);
            Address = new RawData(0);
            RepeaterChain = new List<RawData>();
        }

        /// <summary>
        /// Type of message
        /// </summary>
        public enMessageType Type { get; protected set; }
        /// <summary>
        /// Trama recibida del dispositivo
        /// </summary>
        public byte FullPacketLenght { get; set; }
        /// <summary>
        /// Response code
        /// </summary>
        public enCommandCode CommandCode { get; set; }
        /// <summary>
        /// Indica si la trama es válida
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Id de la transacción
        /// </summary>
        public int TransactionId { get; set; }
        /// <summary>
        /// Info extraída de la trama
        /// </summary>
        public RawData Info { get; set; }
        public RawData Data { get; set; }
        /// <summary>
        /// Dirección del dispositivo
        /// </summary>
        public RawData Address { get; set; }
        /// <summary>
        /// Indica si es un ack
        /// </summary>
        public bool IsAck
        {
            get
            {
                if (Data == null || Data.ByteLen == 0)
                    return false;

                return (Data[0] == 0xF7);
            }
        }
        /// <summary>
        /// Indica si la trama es descartada
        /// </summary>
        public bool IsDiscarded { get; set; }
        /// <summary>
        /// Último repetidor en trramas crp
        /// </summary>
        public RawData CrpLastNode { get; set; }
        /// <summary>
        /// Información del protocolo usado para decodificar la trama
        /// </summary>
        public ModemMessage_ProtocolInfo ProtocolInfo { get; set; }
        /// <summary>
        /// Fecha de recepción de la trama
        /// </summary>
        public System.DateTime TimeStamp { get; set; }
        /// <summary>
        /// Indica el largo total de la trama
        /// </summary>
        public int MessageLenght { get; set; }
        /// <summary>
        /// Guarda el mensaje en un archivo
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Save(string fileName)
        {
            bool result = true;
            try
            {
                SerializeToXml().Save(fileName);
            }
            catch
            {
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Carga el mensaje desde un archivo
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Load(string fileName)
        {
            bool result = true;

            try
            {
                DeserializeFromXml(XElement.Load(fileName));
            }
            catch
            {
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Serializa el mensaje en un XML
        /// </summary>
        /// <returns></returns>
        public virtual XElement SerializeToXml()
        {
            XElement result = new XElement("ModemMessage");


            result.Add(new XElement("Type", this.Type.ToString()));
            result.Add(new XElement("FullPacketLenght", this.FullPacketLenght.ToString()));
            result.Add(new XElement("CommandCode", this.CommandCode.ToString()));
            result.Add(new XElement("IsValid", this.IsValid.ToString()));
            result.Add(new XElement("TransactionId", this.TransactionId.ToString()));
            result.Add(new XElement("Info", this.Info.HexString));
            result.Add(new XElement("Data", this.Data.HexString));
            result.Add(new XElement("Address", this.Address.HexString));
            result.Add(new XElement("IsAck", this.IsAck.ToString()));
            result.Add(new XElement("IsDiscarded", this.IsDiscarded.ToString()));

            if (CrpLastNode != null)
                result.Add(new XElement("CrpLastNode", this.CrpLastNode.HexString));

            result.Add(this.ProtocolInfo.SerializeToXml());
            
            result.Add(new XElement("TimeStamp", this.TimeStamp.ToTimeStampFormat()));
            result.Add(new XElement("MessageLenght", this.MessageLenght.ToString()));
            result.Add(new XElement("Ctl", this.Ctl.ToString()));
            result.Add(new XElement("Discipline", this.Discipline.ToString()));
            result.Add(new XElement("ExpectedReplyMaxLenght", this.ExpectedReplyMaxLenght.ToString()));
            result.Add(new XElement("IsMulticastNoReply", this.IsMulticastNoReply.ToString()));
            result.Add(new XElement("TimeSlotSize", this.TimeSlotSize.ToString()));
            result.Add(new XElement("RepeaterCount", this.RepeaterCount.ToString()));
            result.Add(new XElement("IsReplyMessage", this.IsReplyMessage.ToString()));
            result.Add(new XElement("IsCrp", this.IsCrp.ToString()));
            result.Add(new XElement("Nb", this.Nb.ToString()));
            result.Add(new XElement("Lsap", this.Lsap.ToString()));
            result.Add(new XElement("IsApplicationMessage", this.IsApplicationMessage.ToString()));
            result.Add(new XElement("IsNetworkManagementMessage", this.IsNetworkManagementMessage.ToString()));
            result.Add(new XElement("EncryptionMode", this.EncryptionMode.ToString()));
            XElement elementBase = new XElement("RepeaterChain");
            foreach (RawData rawRepeater in RepeaterChain)
            {
                elementBase.Add(new XElement("Repeater", rawRepeater.HexString));
            }
            result.Add(elementBase);
            return result;
        }
        /// <summary>
        /// Deserializa el mensaje desde un XML
        /// </summary>
        /// <param name="element"></param>
        public virtual void DeserializeFromXml(XElement element)
        {
            try
            {
                this.CommandCode = (enCommandCode)Enum.Parse(typeof(enCommandCode), element.Element("CommandCode").Value);

                if (element.Element("FullPacketLenght") != null)
                {
                    this.FullPacketLenght = byte.Parse(element.Element("FullPacketLenght").Value);
                }


                IsValid = bool.Parse(element.Element("IsValid").Value);
                TransactionId = int.Parse(element.Element("TransactionId").Value);
                Info = new RawData(element.Element("Info").Value);
                Data = new RawData(element.Element("Data").Value);
                Address = new RawData(element.Element("Address").Value);
                IsDiscarded = bool.Parse(element.Element("IsDiscarded").Value);

                if (element.Element("CrpLastNode") != null)
                    CrpLastNode = new RawData(element.Element("CrpLastNode").Value);

                ProtocolInfo = new ModemMessage_ProtocolInfo();
                ProtocolInfo.DeserializeFromXml(element.Element("ProtocolInfo"));

                DateTime? parsedTimeStamp = element.Element("TimeStamp").Value.ParseTimeStampFormat();
                if (parsedTimeStamp.HasValue)
                {
                    TimeStamp = (DateTime)parsedTimeStamp;
                }
                else
                {
                    TimeStamp = default(DateTime);
                }

                MessageLenght = int.Parse(element.Element("MessageLenght").Value);

                // Ctl and Lsap are assigned before the derived flags so the stored values
                // overwrite what their setters computed.
                Ctl = byte.Parse(element.Element("Ctl").Value);
                Discipline = int.Parse(element.Element("Discipline").Value);
                ExpectedReplyMaxLenght = int.Parse(element.Element("ExpectedReplyMaxLenght").Value);
                IsMulticastNoReply = bool.Parse(element.Element("IsMulticastNoReply").Value);
                TimeSlotSize = byte.Parse(element.Element("TimeSlotSize").Value);
                RepeaterCount = int.Parse(element.Element("RepeaterCount").Value);
                IsReplyMessage = bool.Parse(element.Element("IsReplyMessage").Value);
                IsCrp = bool.Parse(element.Element("IsCrp").Value);

                Nb = byte.Parse(element.Element("Nb").Value);

                Lsap = byte.Parse(element.Element("Lsap").Value);
                IsApplicationMessage = bool.Parse(element.Element("IsApplicationMessage").Value);
                IsNetworkManagementMessage = bool.Parse(element.Element("IsNetworkManagementMessage").Value);
                EncryptionMode = (enEncryptionMode)Enum.Parse(typeof(enEncryptionMode), element.Element("EncryptionMode").Value);

                XElement elementBase = element.Element("RepeaterChain");
                RepeaterChain = new List<RawData>();
                foreach (XElement item in elementBase.Elements("Repeater"))
                {
                    RepeaterChain.Add(new RawData(item.Value));
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Falls back to Generic when the Type element is absent.
        /// </summary>
        public static enMessageType DeserializeType(XElement element)
        {
            enMessageType messageType = enMessageType.Generic;

            if (element.Element("Type") != null)
            {
                messageType = (enMessageType)Enum.Parse(typeof(enMessageType), element.Element("Type").Value);
            }

            return messageType;
        }

        /// <summary>
        /// Returns the length of the frame at the start of the buffer, so a frame behind it stays for
        /// the caller; a buffer too short to decode returns its whole length.
        /// </summary>
        public virtual int ParseBuffer(RawData inputBuffer, ModemMessage_ProtocolInfo protocolInfo)
        {
            int iBytesProcessed = 0;
            ProtocolInfo = protocolInfo;

            if (inputBuffer.ByteLen < 6)
            {
                return inputBuffer.ByteLen;
            }

            // Byte 1 holds the packet length minus one; the frame needs three more bytes beyond
            // that before decoding starts.
            int totalLenght = inputBuffer[1] + 1;

            if (inputBuffer.ByteLen < totalLenght + 3)
            {
                return inputBuffer.ByteLen;
            }

            FullPacketLenght = inputBuffer[1]; //the expected full packet lenght
            CommandCode = (enCommandCode)inputBuffer[2];          
            // Bytes 6 to 11 are the device address, stored reversed.
            Address = RawData.Reverse(new RawData(inputBuffer.ByteArray, 6, 6));
            // Info starts at byte 3 (hex offset 6) and spans totalLenght bytes.
            Info = new RawData(inputBuffer.HexString.Substring(6, totalLenght * 2));

            if (CommandCode == enCommandCode.MacData_Indication)
            {
                if (inputBuffer.ByteLen < 16)
                {
                    return inputBuffer.ByteLen;
                }

                // High byte first: bytes 01 02 give 258.
                TransactionId = inputBuffer[3] * 0x100 + inputBuffer[4];
                MessageLenght = inputBuffer[5];

                // Setting Ctl here fills RepeaterCount, which sizes the repeater chain read next.
                Ctl = inputBuffer[12];

                if (Adce.IsAdbr(Address))
                {
                    // Repeater addresses are 2 bytes when the device address is an ADBR and 6
                    // bytes otherwise; Nb and Lsap follow the chain at offsets +1 and +3.
                    if (inputBuffer.ByteLen < 16 + (RepeaterCount * 2))
                    {
                        return inputBuffer.ByteLen;
                    }
                    SetRepeaterChain(inputBuffer.GetRange(13, RepeaterCount * 2), 2);
                    Nb = inputBuffer[12 + (RepeaterCount * 2) + 1];
                    Lsap = inputBuffer[12 + (RepeaterCount * 2) + 3];
                    iBytesProcessed = 16 + (RepeaterCount * 2);//se le suma 16 porque en esta posicion comienza la trama de datos
                }
                else
                {
                    if (inputBuffer.ByteLen < 16 + (RepeaterCount * 6))
                    {
                        return inputBuffer.ByteLen;
                    }
                    SetRepeaterChain(inputBuffer.GetRange(13, RepeaterCount * 6), 6);
                    Nb = inputBuffer[12 + (RepeaterCount * 6) + 1];
                    Lsap = inputBuffer[12 + (RepeaterCount * 6) + 3];
                    iBytesProcessed = 16 + (RepeaterCount * 6);//se le suma 16 porque en esta posicion comienza la trama de datos
                }

                int dataLen = totalLenght + 5;
                if (dataLen < (iBytesProcessed + 2 + 2))
                {
                    return dataLen;
                }

                // The last two bytes are the CRC and are left out of Data.
                Data = new RawData(inputBuffer.ByteArray, iBytesProcessed, dataLen - iBytesProcessed - 2 /*CRC*/ );
            }

            IsValid = ProtocolValbeza.CrcIsValid(inputBuffer);

            if (ProtocolInfo.ProtocolType != ModemMessage_ProtocolInfo.enProtocolType.Sniffer)
            {
                // In non-sniffer mode an indication frame whose byte 3 has bit 0 clear is marked
                // discarded.
                if ((inputBuffer[2] == (byte)enCommandCode.MacData_Indication) && ((inputBuffer[3] & 0x01) != 0x01)) //Indication Octet and Reserved Bit 0 OR Reserved Bit 1
                {
                    IsDiscarded = true;
                }

                else if ((inputBuffer[2] == (byte)enCommandCode.MacData_Indication)  && (inputBuffer[3] != 0x00) && (inputBuffer.ByteLen >= 19) && (inputBuffer[12] == 0x03)) //Indication Octet and Reserved = 0, Ctl = 0x03
                {
                    IsCrp = true;
                    // For CRP frames the last node is the 6 bytes after Ctl, reversed like
                    // Address.
                    CrpLastNode = RawData.Reverse(new RawData(inputBuffer.ByteArray, 13, 6));
                }
            }

            return totalLenght + 5;
        }
    }
}
