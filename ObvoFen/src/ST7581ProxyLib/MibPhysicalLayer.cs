using System;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// Physical-layer MIB of 6 bytes (ModemConfig gives it 15970A3B589B).
    /// </summary>
    public class MibPhysicalLayer : MibBase
    {
        public MibPhysicalLayer()
            : base(6, enType.PhysicalLayer, 0x02)
        {
        }
    }
}
