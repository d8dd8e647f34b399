namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Request ids of the Dh960 orders sent over the power line. Each authenticated id is its plain
    /// id plus 100, as in Dh960CommandDictionary: position-oriented table read (table id, then rows),
    /// read of (table, row) pairs, table write and client command.
    /// </summary>
    public enum Dh960RequestId : byte
    {
        SingleTableRead = (byte)Dh960CommandDictionary.enOpCodes.READTAB_REQ_006,
        AuthSingleTableRead = (byte)Dh960CommandDictionary.enOpCodes.READTAB_REQ_AUTH_106,
        MultiTableRead = (byte)Dh960CommandDictionary.enOpCodes.READ_REQ_002,
        AuthMultiTableRead = (byte)Dh960CommandDictionary.enOpCodes.READ_REQ_AUTH_102,
        Write = (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_10,
        AuthWrite = (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110,
        ClientReset = (byte)Dh960CommandDictionary.enOpCodes.COMMAND_REQ_018,
        AuthClientReset = (byte)Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118,
    }
}
