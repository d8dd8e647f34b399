// Stand-in for the ZVEIOBJECTSLIB COM type library (ZVEI optical probe: meter and concentrator sessions), which cannot be had here.
using System;

namespace ZVEIOBJECTSLIBLib {
    /// <summary>
    /// Error codes. The files of the project were written against several versions of the library,
    /// each file with its own names: every name stands here, each with its own value.
    /// </summary>
    public enum enErrCode {
        Ok, Nack, Busy, Timeout, Pending, ArgumentError, BmmNotConnected,
        TimeOut, AckNoInfo, AckWrongOwner, NackBadCrc, NackExist, NackProtocol, NackReadWrite,
        NackSizeProtocol, NackSizeSimple, NackStatus, NackTableBusy, NackTableExist, NackUnsupported, NackVersion,
        Ack, NoData, NotConnected,
        ErrCodeOk, ErrCodeBusy, ErrCodeConnectionAlreadyOpen,
        ERR_ACK, ERR_COMM,
        ERR_NONE, ERR_TIMEOUT, ERR_ON_METER, ERR_EP_AUTH, ERR_ON_MODEM, DL_EP_TIMEOUT, DL_NOT_SUPPORTED, DL_INCOMPLETE_IMAGE,
        enErrCode_Ok, enErrCode_Ack, enErrCode_AckData, enErrCode_Nack, enErrCode_Timeout, enErrCode_Error,
        enErrCode_InvalidParameter, enErrCode_LostConnection, enErrCode_NotAuthenticated, enErrCode_NotInitialized, enErrCode_SendError,
        EC_ACK_OK, EC_ACK_NACK, EC_ACK_TIMEOUT, EC_ACK_AMR_READ, EC_ACK_AMR_WRITE, EC_NACK_OTHER, EC_OTHER_ERR,
        EC_PORT_NOT_FOUND, EC_PORT_NOT_CONNECTED, EC_LOGICAL_ADDRESS_NOT_FOUND, EC_LOGICAL_ADDRESS_NOT_CONNECTED, EC_USER_METER_NOT_SELECTED
    }
    public enum enConnectionSpeed {
        Connection_300_BPS, Connection_9600_BPS, Connection_19200_BPS
    }
    /// <summary>
    /// The probe's serial devices by port name. Dh960VaisalaHMT300Adapter only declares a field of it.
    /// </summary>
    public class ZveiDeviceManager {
    }
}
