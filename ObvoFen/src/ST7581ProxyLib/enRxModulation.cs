namespace ObvoFen.ST7581ProxyLib {
    public enum enRxModulation {

        /// <summary>
        /// Only FSK modulation
        /// </summary>
        Fsk,

        /// <summary>
        /// Any PSK modulation
        /// </summary>
        AnyPsk
    }
}
