/*
 * Decodes a sniffer modem message. Its fields are read as bit fields from the front of Data with
 * GetValue(offset, width), and a MAC CRC is read from an 11-byte trailer at the end of Data.
 * ParseBuffer cuts the payload out for MacData_Indication messages. Serialization writes every
 * field under a Sniffer node, but deserialization reads back only the payload.
 */
using System;
using System.Windows;
using ObvoFen.Common;
using System.Xml.Linq;
 
namespace ObvoFen.ST7581ProxyLib
{
	public class ModemMessage_Sniffer: ModemMessage
	{
		protected RawData payload_ = new RawData(0);
		
		public ModemMessage_Sniffer()
		{
			Address = new RawData(6);
			Type = enMessageType.Sniffer;
		}
		
		
		public RawData MacCrc
		{
			get
			{
  				RawData mac = new RawData();
				try
				{
					// The 4 bytes start 11 bytes before the end; for example, 30 bytes of Data
					// give bytes 19 to 22. If Data is too short, the exception is swallowed and an
					// empty RawData is returned.
					mac = Data.GetRange(Data.ByteLen - 11, 4);
				}
				catch
				{
				}
				return mac;
			}
		}
		
		public byte FrozenPga
		{
			get
			{
			  try
			  {
			  	// Only this getter falls back, returning 0 on failure, which FrozenPgaQuality
			  	// rates High. The other field getters let GetValue exceptions propagate.
			  	return (byte)Data.GetValue(48, 8);
			  }
			  catch 
			  { 
			  	return 0;
			  }
			}
		}
		
		public enQualityLevel FrozenPgaQuality
		{
			get
			{
				 // Below 4 is High, above 6 is Low, and 4 to 6 is Medium.
				 if (FrozenPga < 4) return enQualityLevel.High;
				 if (FrozenPga > 6) return enQualityLevel.Low;
				 
				 return enQualityLevel.Medium;
			}
		}
		
		public byte AgcPga
		{
			get
			{
			  return (byte)Data.GetValue(40, 8);
			}
		}
		
		public byte Snr
		{
			get
			{
			  return (byte)Data.GetValue(32, 8);
			}
		}
		
		public enQualityLevel SnrQuality
		{
			get
			{
				 // 6 or less is Low, 16 or more is High, and 7 to 15 is Medium.
				 if (Snr < 7) return enQualityLevel.Low;
				 if (Snr > 15) return enQualityLevel.High;
				 
				 return enQualityLevel.Medium;
			}
		}
		
		
		public byte RxZcDelay
		{
			get
			{
			  return (byte)Data.GetValue(16, 16);
			}
		}
		
		public byte LastRxMode
		{
			get
			{
			  return (byte)Data.GetValue(8, 8);
			}
		}

		public byte LastRxChannel
		{
			get
			{
			  return (byte)Data.GetValue(0, 8);
			}
		}
		
		public RawData Payload { get { return payload_; } }
		
		
		public override XElement SerializeToXml()
		{
			XElement root = base.SerializeToXml();
			
			XElement snifferNode = new XElement("Sniffer",
				new XElement("MacCrc", MacCrc.HexString),
				new XElement("FrozenPga", FrozenPga.ToString()), 
				new XElement("AgcPga", AgcPga.ToString()), 
				new XElement("Snr", Snr.ToString()), 
				new XElement("RxZcDelay", RxZcDelay.ToString()),
				new XElement("LastRxMode", LastRxMode.ToString()),
				new XElement("LastRxChannel", LastRxChannel.ToString()),
				new XElement("Payload", Payload.HexString));
			root.Add(snifferNode);
			
			return root;
		}
		
		public override void DeserializeFromXml(XElement e)
		{
			base.DeserializeFromXml(e);
			
			try
			{
			  // A missing Sniffer or Payload element raises NullReferenceException to the caller.
			  // The other Sniffer elements are ignored because their getters derive them from
			  // Data.
			  XElement snifferNode = e.Element("Sniffer");
			  payload_ = new RawData(snifferNode.Element("Payload").Value);
			}
			catch 
			{
				throw;
			}
		}
		
		
		public override int ParseBuffer(RawData inputBuffer, ModemMessage_ProtocolInfo protocolInfo)
		{
			int ret = base.ParseBuffer(inputBuffer, protocolInfo);
			
			if (CommandCode == enCommandCode.MacData_Indication)
			{
				// The payload is everything before the 11-byte trailer; 30 bytes of Data give a
				// 19-byte payload. For other command codes, the previous payload is kept, which is
				// empty after construction.
				payload_ = Data.GetRange(0, Data.ByteLen - 11);
			}
			
			return ret;
		}
		
		
    public enum enQualityLevel : byte
    {
      Low = 0,
	    Medium = 1,
	    High = 2		
    }	
	}
}
