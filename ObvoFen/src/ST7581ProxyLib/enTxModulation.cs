namespace ObvoFen.ST7581ProxyLib {
    public enum enTxModulation {

        /// <summary>
        /// Binary PSK (1.5Kbps)
        /// </summary>
        ModulationBspk,

        /// <summary>
        /// QPSK (3.0Kbps)
        /// </summary>
        ModulationQpsk,

        /// <summary>
        /// 8PSK (4.5Kbps)
        /// </summary>
        Modulation8psk,

        /// <summary>
        /// Binary FSK
        /// </summary>
        ModulationBfsk,

        /// <summary>
        /// BPSK with error correction codec.
        /// </summary>
        ModulationBpskCod,

        /// <summary>
        /// QPSK with error correction codec.
        /// </summary>
        ModulationQpskCod,

        /// <summary>
        /// Reserved. Not used.
        /// </summary>
        ModulationReserved,

        /// <summary>
        /// BPSK with error correction codec, and avoiding peak 
        /// noise on zero crossing so that Zero crossing 
        /// detection is improved.
        /// </summary>
        ModulationBpskCod_WithPeakNoiseAvoid
    }
}
