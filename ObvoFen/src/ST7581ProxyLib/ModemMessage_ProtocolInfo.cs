using System;
using System.Xml.Linq;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// Protocol-info byte of a frame from the modem (byte 3): bit 7 set marks a frame that the modem
    /// captured in sniffer mode, clear a frame of the Valbeza protocol.
    /// </summary>
    public class ModemMessage_ProtocolInfo
    {
        public enum enProtocolType
        {
            Valbeza = 0,
            Sniffer = 1,
        }

        public ModemMessage_ProtocolInfo()
        {
            this.ProtocolType = enProtocolType.Valbeza;
        }

        public ModemMessage_ProtocolInfo(byte value)
        {
            this.ProtocolType = (enProtocolType)(value >> 7);
        }

        public enProtocolType ProtocolType { get; set; }

        public XElement SerializeToXml()
        {
            return new XElement("ProtocolInfo", new XElement("ProtocolType", this.ProtocolType.ToString()));
        }

        public void DeserializeFromXml(XElement e)
        {
            this.ProtocolType = (enProtocolType)Enum.Parse(typeof(enProtocolType), e.Element("ProtocolType").Value);
        }
    }
}
