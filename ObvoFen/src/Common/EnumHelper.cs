/*
 * Converts enum values between the protocol, meter-table and memory-model libraries, and turns
 * some of them into display text. Each method is a single switch that starts from a default result
 * and overwrites it when a listed case matches. Values outside the listed cases therefore fall
 * back to that default rather than throwing.
 */
using System;
using ObvoFen.Dh960Protocol;
using ObvoFen.Dh971Protocol;
using ObvoFen.ST7581ProxyLib;
using ObvoFen.VersionDatabase;
using ObvoFen.MeterProxyLib;

using METERTABLE_Lib;
using ZVEIOBJECTSLIBLib;


namespace ObvoFen.Common {
    public static class EnumHelper {
        /// <summary>
        /// Unlisted values, including casts of out-of-range integers, give "???", so the label is
        /// never empty.
        /// </summary>
        public static string AdapterStatus2String(enAdapterStatus s) {
            string result = "";
            switch (s) {
                case enAdapterStatus.Disconnected:
                    result = "Not connected";
                    break;
                case enAdapterStatus.Disconnecting:
                    result = "Disconnecting ...";
                    break;
                case enAdapterStatus.ConnectionError:
                    result = "Connection Error";
                    break;
                case enAdapterStatus.Connected:
                    result = "Connected";
                    break;
                case enAdapterStatus.Connecting:
                    result = "Connecting ...";
                    break;
                case enAdapterStatus.WaitingPostConnectionWorkOrders:
                    result = "Waiting Post Connection Work Orders";
                    break;
                default:
                    result = "???";
                    break;
            }
            return result;
        }


        /// <summary>
        /// Returns the bare rate as digits with no unit; any value not listed gives an empty
        /// string.
        /// </summary>
        public static string ConnectionSpeed2String(enConnectionSpeed s) {
            string result = "";
            switch(s) {
                case enConnectionSpeed.Connection_19200_BPS: result = "19200"; break;
                case enConnectionSpeed.Connection_300_BPS: result = "300"; break;
                case enConnectionSpeed.Connection_9600_BPS: result = "9600"; break;
            }
            return result;
        }


        /// <summary>
        /// Unlisted source values come back as Byte, the same as vdtByte, so a Byte result does not
        /// show which case matched.
        /// </summary>
        public static enDataType ValueDataType2DataType(enValueDataType type) {
            enDataType result = enDataType.Byte;
            switch (type) {
                case enValueDataType.vdtBoolean: result = enDataType.Boolean; break;
                case enValueDataType.vdtByte: result = enDataType.Byte; break;
                case enValueDataType.vdtByteString: result = enDataType.ByteArray; break;
                case enValueDataType.vdtInt16Array: result = enDataType.Int16Array; break;
                case enValueDataType.vdtUInt16: result = enDataType.Int16; break;
                case enValueDataType.vdtUInt32: result = enDataType.Int32; break;
                case enValueDataType.vdtUInt32Array: result = enDataType.Int32Array; break;
                case enValueDataType.vdtString: result = enDataType.String; break;
                case enValueDataType.vdtPassword: result = enDataType.Password; break;
            }
            return result;

        }


        /// <summary>
        /// This is not a strict inverse of ValueDataType2DataType. DateTime_4Bytes and Date_3Bytes
        /// both map to vdtByte, so Date_3Bytes converted here and back yields Byte and the date
        /// form is lost. Unlisted values also give vdtByte.
        /// </summary>
        public static enValueDataType DataType2ValueDataType(enDataType type) {
            enValueDataType result = enValueDataType.vdtByte;
            switch (type) {
                case enDataType.Boolean: result = enValueDataType.vdtBoolean;break;
                case enDataType.Byte:result = enValueDataType.vdtByte; break;
                case enDataType.ByteArray: result = enValueDataType.vdtByteString; break;
                case enDataType.Int16Array: result = enValueDataType.vdtInt16Array; break;
                case enDataType.Int16: result = enValueDataType.vdtUInt16; break;
                case enDataType.Int32: result = enValueDataType.vdtUInt32; break;
                case enDataType.Int32Array: result = enValueDataType.vdtUInt32Array; break;
                case enDataType.Password: result = enValueDataType.vdtPassword; break;
                case enDataType.String: result = enValueDataType.vdtString; break;
                case enDataType.DateTime_4Bytes: result = enValueDataType.vdtByte; break;
                case enDataType.Date_3Bytes: result = enValueDataType.vdtByte; break;
            }
            return result;
        }


        /// <summary>
        /// Password has no case and falls to the default Byte. Date_3Bytes has its own empty case
        /// that keeps the initial Byte. Both therefore give the same result as Byte itself.
        /// </summary>
        public static MemoryModelItem.DataType ModelDataType2MemoryModelDataType(enDataType dataType) {
            MemoryModelItem.DataType result = MemoryModelItem.DataType.Byte;
            switch (dataType) {
                case enDataType.Boolean: result = MemoryModelItem.DataType.Boolean; break;
                case enDataType.Byte:result = MemoryModelItem.DataType.Byte; break;
                case enDataType.ByteArray: result = MemoryModelItem.DataType.ByteArray; break;
                case enDataType.Int16Array: result = MemoryModelItem.DataType.Int16Array; break;
                case enDataType.Int16: result = MemoryModelItem.DataType.Int16; break;
                case enDataType.Int32: result = MemoryModelItem.DataType.Int32; break;
                case enDataType.Int32Array: result = MemoryModelItem.DataType.Int32Array; break;
                case enDataType.String: result = MemoryModelItem.DataType.String; break;
                case enDataType.Date_3Bytes: break;
                default:result = MemoryModelItem.DataType.Byte; break;
            }
            return result;
        }

        /// <summary>
        /// The declared return type is object, but every path stores a string, so callers can cast
        /// the result to string; unlisted modes give an empty string.
        /// </summary>
        public static object AccessMode2String(METERTABLE_Lib.enAccessMode accessMode) {
            string result = "";
            switch (accessMode) {
                case METERTABLE_Lib.enAccessMode.amAccessFull: result = "Full";break;
                case METERTABLE_Lib.enAccessMode.amAccessNone: result = "None"; break;
                case METERTABLE_Lib.enAccessMode.amAccessReadOnly: result = "Read-Only"; break;
                case METERTABLE_Lib.enAccessMode.amAccessWriteOnly: result = "Write-Only"; break;
                default: result = ""; break;
            }
            return result;
        }

    }
}
