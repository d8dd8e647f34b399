/*
 * Declares stub error codes and an internal protocol contract with no access modifier. It
 * validates raw requests, parses them into a Dh960Message with a target address, composes reply
 * bytes and supplies Ack, Nack and break tokens.
 */
using ObvoFen.Dh960Protocol;
using ObvoFen.Common;

namespace ObvoFen.ZveiDeviceEmulation {
    public enum enStubErrCode {
        Ok,
        ProtocolError,
        CrcError,
        IncompleteMsg,
        InternalError,
        Break
    }

    interface IZveiProtocol {
        enStubErrCode ValidateRequest(byte[] rawRequest, int byteLen);
        enStubErrCode ParseRequest(byte[] rawRequest, int byteLen, out Dh960Message request, out RawData targetAddress);

        enStubErrCode ComposeReply(Dh960Message request, out byte[] rawReply);

        byte Nack { get; }
        byte Ack { get; }

        RawData AckExtraInfo { get;  }

        void GetBreakTokens(out string pattern, out string partialMatchFiller);
    }
}
