/*
 * Implements IDh960ChannelEmulator and IChannelEmulatorInfo for a power-line modem with fixed
 * behaviour: Start and Stop return true with no other effect, and CloseSession has an empty body.
 * The status starts as InSession and IsOk starts false. The code shown here raises none of the
 * declared events. EmulationLayers builds a new one-entry collection from Name, Description,
 * LastError and IsOk each time it is read.
 */
using System;
using System.Collections.ObjectModel;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;
using ObvoFen.DeviceEmulation;

namespace ObvoFen.ST7581ProxyLib
{
    public class St7581ModemEmulator : IDh960ChannelEmulator, IChannelEmulatorInfo
    {
        protected const int CODE_ACK = 0x00;
        protected const int CODE_NACK = 0x00;

        protected bool                      isOk_           = false;
        /// <summary>
        /// Stays null until a caller assigns UniqueKey.
        /// </summary>
        protected string                    uniqueKey_      = null;
        /// <summary>
        /// Only read, through LastError and the emulation layer entry.
        /// </summary>
        protected string                    lastError_      = null;
        protected bool                      isEnabled_      = false;

        public event EventHandler<Dh960TransactionArgs> OnRequest;

        public event EventHandler<Dh960TransactionArgs> OnInvalidRequest;

        public event EventHandler OnSessionEstablished;

        public event EventHandler OnNegotiationBegin;

        public event EventHandler OnSessionClosed;

        /// <summary>
        /// Status reports this value, and only the private setter can change it.
        /// </summary>
        protected enDh960ChannelStatus status_  = enDh960ChannelStatus.InSession;

        public enDh960ChannelStatus Status
        {
            get { return status_; }
            private set { status_ = value; }
        }

        public bool IsOk
        {
            get { return isOk_; }
            private set { isOk_ = value; }
        }

        public void CloseSession()
        {
        }

        public byte Nack 
        { 
            get { return CODE_NACK; }
        }

        public byte Ack 
        { 
            get { return CODE_ACK; }
        }

        public event EventHandler StatusChanged;

        public string Name
        {
            get { return "ST7581 Modem Emulator";}
        }

        public string Description
        {
            // Description reuses Name, so both report the same text.
            get { return this.Name; }
        }

        public string UniqueKey
        {
            get { return uniqueKey_; }
            set { uniqueKey_ = value; }
        }

        public string LastError
        {
            get { return lastError_;}
        }

        public string ProtocolDescription
        {
            get { return "PowerLine protocol"; }
        }

        public ObservableCollection<EmulationLayerInfo> EmulationLayers
        {
            get
            {
                // Each read returns a new snapshot, so a collection obtained earlier does not
                // reflect later changes to IsOk or LastError.
                return new ObservableCollection<EmulationLayerInfo>() 
                { 
                    new EmulationLayerInfo()
                    {
                        Name              = this.Name,
                        Description       = this.Description,
                        ErrorDescription  = this.LastError,
                        IsOk              = this.IsOk
                        
                    }
                };
            }
        }

        /// <summary>
        /// The flag is only stored; Start and Stop do not check it.
        /// </summary>
        public bool IsEnabled { get { return isEnabled_; } set { isEnabled_ = value; } }
    
        public bool Start()
        {
            // Start reports success whether or not IsEnabled is set.
            return true;
        }
    
        public bool Stop()
        {
            return true;
        }

        /// <summary>
        /// Stored only; no other member of this class reads it.
        /// </summary>
        public string PortName { get; set; }

        public event EventHandler OnSessionClosedByTimeout;
    }
}
