using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// One Dh960 message: its id and data, and the address of the meter it is for (six zero bytes
    /// unless the protocol sets it).
    /// </summary>
    public class Dh960Message
    {
        public byte Id { get; set; }
        public RawData Data { get; set; } = new RawData();
        public RawData TargetAddress { get; set; } = new RawData(6);
    }
}
