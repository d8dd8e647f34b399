/*
 * Holds the Dh971 message id constants. It also keeps a channel emulator and a meter proxy, each
 * given through its own setter.
 */
using ObvoFen.MeterProxyLib;
using ObvoFen.ZveiDeviceEmulation;

namespace ObvoFen.Dh971Protocol
{
    public class Dh971Dispatcher
    {
        /// <summary>
        /// Each read request id is even, and its response id is that id plus one.
        /// </summary>
        public const byte READTAB_SPARSECELLS_REQ = 2;
        public const byte READTAB_SPARSECELLS_RESP = 3;
        public const byte READTAB_SPARSEROWS_REQ = 6;
        public const byte READTAB_SPARSEROWS_RESP = 7;
        public const byte READTAB_WHOLETAB_REQ = 8;
        public const byte READTAB_WHOLETAB_RESP = 9;
        public const byte WRITETAB_REQ = 110;
        public const byte NACK = 255;
        public const byte CE_STATUS_WORD = 253;

        protected ZveiChannelEmulator protocolEmulator_;
        protected GenericMeterProxy deviceProxy_;

        public void SetDeviceEmulator(ZveiChannelEmulator emulator)
        {
            protocolEmulator_ = emulator;
        }

        private void protocolEmulator__OnInvalidRequest(object Sender, Dh971TransactionArgs ev)
        {
            // Answers an invalid request with a NACK reply that carries a single zero data byte.
            ev.Reply.Id = NACK;
            ev.Reply.Data.Add(0);
        }

        public void SetDeviceProxy(GenericMeterProxy proxy)
        {
            deviceProxy_ = proxy;
        }

        /// <summary>
        /// Maps a request id to its reply id. Sparse-rows read 6 gives 7 and write 110 gives 111.
        /// Every other id, including the other read requests, gives 0.
        /// </summary>
        private byte GetReplyCode(byte requestId)
        {
            byte replyCode;
            switch (requestId)
            {
                case READTAB_SPARSEROWS_REQ:
                    replyCode = READTAB_SPARSEROWS_RESP;
                    break;

                case WRITETAB_REQ:
                    replyCode = 111;
                    break;

                default:
                    replyCode = 0;
                    break;
            }
            return replyCode;
        }
    }
}
