/*
 * Creates modem messages of the generic or sniffer kind, either empty from a type value or filled
 * from an XML file. For a file, the type is read from the XML first, the matching class is
 * created, and that instance deserializes the same element. Unknown types give null.
 */
using System.Xml.Linq;
using System.Xml.XPath;

using ObvoFen.MeterProxyLib;

namespace ObvoFen.ST7581ProxyLib
{
    public class ModemMessageFactory
    {
        /// <summary>
        /// Any type other than Generic or Sniffer gives null, so callers must check the result.
        /// </summary>
        public static ModemMessage CreateMessage(ModemMessage.enMessageType type)
        {
            switch (type)
            {
                case ModemMessage.enMessageType.Generic:
                    return (new ModemMessage());
                case ModemMessage.enMessageType.Sniffer:
                    return (new ModemMessage_Sniffer());
                default:
                    return(null) ;
            }
        }

        /// <summary>
        /// Any exception, such as a missing file, malformed XML or a failed deserialization, is
        /// caught, and the method then returns null.
        /// </summary>
        public static ModemMessage LoadMessage(string fileName)
        {
            ModemMessage message = null;
            try
            {
                XElement xmlNode = XElement.Load(fileName);
                switch (ModemMessage.DeserializeType(xmlNode))
                {
                    case ModemMessage.enMessageType.Generic:
                    {
                        message = new ModemMessage();
                        break;
                    }
                    case ModemMessage.enMessageType.Sniffer:
                    {
                        message = new ModemMessage_Sniffer();
                        break;
                    }
                    default:
                    {
                        // An unrecognized type returns null without deserializing.
                        return( message);
                    }
                }
                // Read the message
                message.DeserializeFromXml(xmlNode);

            }
            catch
            {
                message = null;
            }

            return (message);
        }
    }
}
