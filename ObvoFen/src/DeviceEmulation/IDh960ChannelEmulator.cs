/*
 * Declares channel status values and the contract for an emulated Dh960 channel. The channel
 * raises events for valid and invalid requests and for session negotiation, establishment and
 * closing, with a timeout close raised as its own event.
 */
using System;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.DeviceEmulation {
    public enum enDh960ChannelStatus {
        None,
        Disabled,
        Idle,
        NegotiatingSession,
        InSession,
        Error
    }

    public interface IDh960ChannelEmulator {

        event EventHandler<Dh960TransactionArgs> OnRequest;
        event EventHandler<Dh960TransactionArgs> OnInvalidRequest;
        event EventHandler OnSessionEstablished;
        event EventHandler OnNegotiationBegin;
        event EventHandler OnSessionClosed;
        event EventHandler OnSessionClosedByTimeout;

        enDh960ChannelStatus Status { get; }
        bool IsOk { get; }

        void CloseSession();

        byte Nack { get; }
        byte Ack { get;  }
    }
}
