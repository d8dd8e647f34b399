/*
 * Groups the five MIB objects of an St7581Modem configuration, keeps them all pointed at the same
 * modem, and saves or loads them together as one XML file. Every constructor goes through
 * CreateMibs, which builds new MIB objects and sets physical-layer, security-flag and timeout
 * defaults. The copy constructor then overwrites each MIB's raw bytes from the source. Save and
 * Load catch any exception, print its message to the console and return false instead of throwing.
 */
using System;
using System.Xml.Linq;

namespace ObvoFen.ST7581ProxyLib
{
    public class ModemConfig
    {
        /// <summary>
        /// Backing field of Modem. CreateMibs and the Modem setter keep it in step with each MIB's
        /// Modem.
        /// </summary>
        protected St7581Modem modem_;
        public ModemConfig()
        {
            this.CreateMibs(null);
        }
        /// <summary>
        /// Copies each MIB through its hex string, which replaces the defaults CreateMibs just set.
        /// Both cfg and its MIBs must be non-null. The new config shares cfg's modem reference.
        /// </summary>
        public ModemConfig(ModemConfig cfg)
        {
            this.CreateMibs(cfg.Modem);

            this.MibMac.RawData.HexString = cfg.MibMac.RawData.HexString;
            MibPhysical.RawData.HexString = cfg.MibPhysical.RawData.HexString;
            this.MibStat.RawData.HexString  = cfg.MibStat.RawData.HexString;
            this.MibSecurityFlags.RawData.HexString = cfg.MibSecurityFlags.RawData.HexString;
            this.MibTimeouts.RawData.HexString = cfg.MibTimeouts.RawData.HexString;
        }
        public ModemConfig(St7581Modem modem)
        {
            this.CreateMibs(modem);
        }
        /// <summary>
        /// The modem may be null, as it is from the default constructor. The MIBs then have no
        /// modem until the Modem setter runs.
        /// </summary>
        private void CreateMibs(St7581Modem modem)
        {
            modem_ = modem;
            MibMac = new MibMac();
            MibMac.RxMode = MibMac.enRxMode.RxNormal;
            MibMac.TxMode = MibMac.enTxMode.TxNormal;
            MibMac.Modem = modem;
            MibPhysical = new MibPhysicalLayer();
            MibPhysical.Modem = modem;
            MibStat = new MibStat();
            MibStat.Modem = modem;
            MibSecurityFlags = new MibSecurityFlags();
            MibSecurityFlags.Modem = modem;
            MibTimeouts = new MibTimeouts();
            MibTimeouts.Modem = modem;

            // These defaults apply to every new config. The copy constructor or a later Load
            // replaces them.
            MibPhysical.RawData.HexString = "15970A3B589B";
            MibSecurityFlags.RawData.HexString = "02";
            MibTimeouts.StatusTimeout = 200;
            MibTimeouts.AckTimeout = 100;
            MibTimeouts.InterCharTimeout = 40;
        }

        public MibMac MibMac { get; set; }
        public MibPhysicalLayer MibPhysical { get; set; }
        public MibStat MibStat { get; set; }
        public MibSecurityFlags MibSecurityFlags { get; set; }
        public MibTimeouts MibTimeouts { get; set; }
        public St7581Modem Modem
        {
            get { return modem_; }
            // The setter passes the modem to all five MIBs. A MIB assigned directly through its
            // property afterwards keeps whatever modem it already had.
            set
            {
                modem_ = value;
                MibMac.Modem = value;
                MibPhysical.Modem = value;
                MibStat.Modem = value;
                MibSecurityFlags.Modem = value;
                MibTimeouts.Modem = value;
            }
        }
        public bool Save(string fileName)
        {
            bool result = false;

            try
            {
                XElement xMainElement = new XElement("ModemConfig");
                xMainElement.Add(MibMac.SerializeToXml());
                xMainElement.Add(MibPhysical.SerializeToXml());
                xMainElement.Add(MibStat.SerializeToXml());
                xMainElement.Add(MibSecurityFlags.SerializeToXml());
                xMainElement.Add(MibTimeouts.SerializeToXml());

                xMainElement.Save(fileName);

                result = true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("ModemConfig.Save exception = " + exc.Message);
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Each MIB reads its own part from the root element. An exception partway through leaves
        /// earlier MIBs already updated and later ones unchanged, and still returns false.
        /// </summary>
        public bool Load(string fileName)
        {
            bool result = false;

            try
            {
                XDocument document = XDocument.Load(fileName);
                MibMac.DeserializeFromXml(document.Root);
                MibPhysical.DeserializeFromXml(document.Root);
                MibStat.DeserializeFromXml(document.Root);
                MibSecurityFlags.DeserializeFromXml(document.Root);
                MibTimeouts.DeserializeFromXml(document.Root);

                result = true;
            }
            catch (Exception exc)
            {
                Console.WriteLine("ModemConfig.Load exception = " + exc.Message);
                result = false;
            }

            return result;
        }
    }
}
