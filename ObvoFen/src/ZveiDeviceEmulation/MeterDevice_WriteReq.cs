namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// The write request device: a memory whose reads and writes a subscriber to its
    /// OnReadRequest/OnWriteRequest events answers or refuses, as with the generic memory.
    /// </summary>
    class MeterDevice_WriteReq : MeterDevice_GenericMemory
    {
        public MeterDevice_WriteReq(enCeInternalDevice id) : base(id)
        {
        }
    }
}
