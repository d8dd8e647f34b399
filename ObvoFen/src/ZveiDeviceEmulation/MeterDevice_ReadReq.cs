namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// The read request device: a memory whose reads and writes a subscriber to its
    /// OnReadRequest/OnWriteRequest events answers or refuses, as with the generic memory.
    /// </summary>
    class MeterDevice_ReadReq : MeterDevice_GenericMemory
    {
        public MeterDevice_ReadReq(enCeInternalDevice id) : base(id)
        {
        }
    }
}
