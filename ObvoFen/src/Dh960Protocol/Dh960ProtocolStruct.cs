/*
 * Defines the Dh960 opcode table and the helpers that classify a command byte. GetCommandType maps
 * an opcode to a read, write, reset or reprog category. The authenticated forms sit 100 above the
 * plain ones, which GetAuthVersion and GetNotAuthVersion rely on. IsAuthenticated decides only by
 * the numeric range. A separate event-args class carries an incoming work order together with
 * extra raw data and a Handled flag.
 */
using System;
using ObvoFen.MeterProxyLib;
using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Event data for a work order that came in. A handler can set Handled, and AdditionalData
    /// carries raw bytes that belong with the order.
    /// </summary>
    public class Dh960IncomingWorkOrder : EventArgs
    {
        public Dh960WorkOrder WorkOrder { get; set; }
        public RawData AdditionalData { get; set; }
        public bool Handled { get; set; }
    }

    public class Dh960CommandDictionary
    {
        public enum enCmdType
        {
            Read = 0,
            Write,
            Reset,
            Reprog,
            UnKnown
        }

        /// <summary>
        /// Several names share one value, for example CE_STATUS_WORD_116 and SETTAB_REQ_AUTH_116
        /// are both 0x74, and CE_STATUS_WORD and COMMAND_REQ_AUTH_118 are both 118. A switch case
        /// on one of them therefore also matches the other.
        /// </summary>
        public enum enOpCodes
        {
            // WriteTAB : Write table position-oriented  
            WRITETAB_REQ_AUTH_110 = 110,
            WRITETAB_REQ_10 = 0x0A,

            // NACK
            NACK = 0xFF,
            /// <summary>
            /// Same value as SETTAB_REQ_AUTH_116, so the Write case in GetCommandType covers both
            /// names.
            /// </summary>
            CE_STATUS_WORD_116 = 0x74,

            // READ
            READ_REQ_002 = 0x02,
            READ_RESP_002 = 0x03,
            READ_REQ_AUTH_102 = 102,

            // WRITE
            WRITE_REQ_004 = 0x04,
            WRITE_REQ_AUTH_104 = 104,

            // READTAB : Read table position-oriented
            READTAB_REQ_006 = 0x06,
            READTAB_RESP_006 = 0x07,
            READTAB_REQ_AUTH_106 = 106,

            // READTAB : Read table object-oriented 
            READTAB_REQ_008 = 0x08,
            READTAB_REQ_AUTH_108 = 108,

            // SET : Set column value 
            SET_REQ_12 = 0x0C,

            // SETTAB : Set table column value position-oriented 
            SETTAB_REQ_14 = 0x0E,
            SETTAB_REQ_AUTH_114 = 114,
            SETTAB_REQ_AUTH_116 = 0x74,

            // COMMAND
            COMMAND_REQ_018 = 0x12,
            COMMAND_REQ_AUTH_118 = 118,

            // GETTAB  : Read table by filter
            GETTAB_REQ_030 = 0x1E,
            GETTAB_REQ_031 = 31,

            // SETIC : Set table information column
            SETIC_REQ_040 = 0x28,

            // WRITETAB IC: Write table with information column
            WRITETABIC_REQ_042 = 0x2A,

            // ADDR  Aditional commands
            ADDREAD_REQ = 0x34,
            ADDWRITE_REQ = 0x36,

            //Reprog
            REPROG_AUTH_101 = 101,
            REPROG_100 = 100,

            //Control Element
            CE_STATUS_WORD = 118,

            // Replies the emulator sends
            NONE_000 = 0x00,
            WRITETAB_RESP_111 = 111,

        }

        /// <summary>
        /// Authentication modes of the meter session.
        /// </summary>
        public enum enAuthenticationMode
        {
            None,
            Telvolor
        }

        /// <summary>
        /// Casting any byte to enOpCodes succeeds, so an unlisted byte falls to the default case
        /// and gives UnKnown. Response codes such as READ_RESP_002 are also classed as Read.
        /// </summary>
        public static enCmdType GetCommandType(byte commandId)
        {
            enCmdType result = enCmdType.UnKnown;
            try
            {
                enOpCodes op = (enOpCodes)commandId;
                switch (op)
                {
                    case enOpCodes.READ_REQ_002:
                    case enOpCodes.READTAB_REQ_006:
                    case enOpCodes.READ_RESP_002:
                    case enOpCodes.READTAB_RESP_006:

                    case enOpCodes.READTAB_REQ_008:
                    case enOpCodes.GETTAB_REQ_030:
                    case enOpCodes.GETTAB_REQ_031:

                    // Authenticated
                    case enOpCodes.READ_REQ_AUTH_102:
                    case enOpCodes.READTAB_REQ_AUTH_106:
                    case enOpCodes.READTAB_REQ_AUTH_108:
                        result = enCmdType.Read;
                        break;
                    case enOpCodes.COMMAND_REQ_018:
                    case enOpCodes.COMMAND_REQ_AUTH_118:
                        result = enCmdType.Reset;
                        break;
                    case enOpCodes.WRITE_REQ_004:
                    case enOpCodes.WRITETAB_REQ_10:
                    // Authenticated
                    case enOpCodes.WRITE_REQ_AUTH_104:
                    case enOpCodes.WRITETAB_REQ_AUTH_110:

                    case enOpCodes.SET_REQ_12:
                    case enOpCodes.SETTAB_REQ_14:
                    case enOpCodes.SETIC_REQ_040:
                    case enOpCodes.WRITETABIC_REQ_042:
                    // Authenticated
                    case enOpCodes.SETTAB_REQ_AUTH_114:
                    case enOpCodes.CE_STATUS_WORD_116:
                        result = enCmdType.Write;
                        break;
                    case enOpCodes.REPROG_100:
                    // Authenticated
                    case enOpCodes.REPROG_AUTH_101:
                        result = enCmdType.Reprog;
                        break;
                    default:
                        result = enCmdType.UnKnown;
                        break;
                }
            }
            catch
            {
            }
            return (result);
        }

        /// <summary>
        /// Decided only by range: every id above 101 counts as authenticated. For example 110 gives
        /// true, while 10 and 101 (REPROG_AUTH_101) give false.
        /// </summary>
        public static bool IsAuthenticated(byte commandId)
        {
            bool isAuth = false;
            isAuth = (commandId > 101);
            return (isAuth);
        }

        /// <summary>
        /// Parses the string as RawData and tests only its first byte.
        /// </summary>
        public static bool IsAuthenticated(string commandId)
        {
            RawData cmd = new RawData(commandId);
            return (IsAuthenticated(cmd[0]));
        }

        /// <summary>
        /// An authenticated id comes back as it is. Otherwise 100 is added and the sum is returned
        /// only if GetCommandType knows it. For example 4 gives 104 (Write), and 100 gives 200,
        /// which is UnKnown, so null. Ids up to 101 cannot overflow the byte here.
        /// </summary>
        public static byte? GetAuthVersion(byte commandId)
        {
            byte? result = null;
            if (IsAuthenticated(commandId))
                result = commandId;
            else
            {
                byte auth_command = (byte)(commandId + 100);
                if (GetCommandType(auth_command) != enCmdType.UnKnown)
                    result = auth_command;
                else
                    result = null;
            }
            return result;
        }

        /// <summary>
        /// Enum.GetName returns null for a byte with no name. It does not throw there, so the
        /// "Unknown" default is replaced by null.
        /// </summary>
        public static string GetCmdFriendlyName(byte commandId)
        {
            string result = "Unknown";
            try
            {
                result = System.Enum.GetName(typeof(enOpCodes), commandId);
            }
            catch
            {
            }

            return (result);
        }

        /// <summary>
        /// Gives the category name, for example "Read" for 0x06 and "UnKnown" for an unlisted byte.
        /// </summary>
        public static string GetTypeStr(byte commandId)
        {
            return (System.Enum.GetName(typeof(enCmdType), GetCommandType(commandId)));
        }

        /// <summary>
        /// For an id above 101, 100 is taken off without checking that the result is a known
        /// opcode, for example 104 gives 4 and 200 gives 100. Ids up to 101 are returned as they
        /// are.
        /// </summary>
        public static byte? GetNotAuthVersion(byte commandId)
        {
            byte? result = null;
            if (IsAuthenticated(commandId))
            {
                if (commandId > 101)
                    result = (byte)(commandId - 100);
                else
                    result = null;
            }
            else
                result = commandId;

            return result;
        }

        /// <summary>
        /// Two uppercase hex digits, for example READTAB_REQ_006 gives "06" and NACK gives "FF".
        /// </summary>
        public static string OpCodeToHex(enOpCodes opCode)
        {
            return (string.Format("{0:X02}", (byte)opCode));
        }
    }
}
