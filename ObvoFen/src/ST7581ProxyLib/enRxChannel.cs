namespace ObvoFen.ST7581ProxyLib {
    public enum enRxChannel {

        /// <summary>
        /// Only listen to high frequency band
        /// </summary>
        HighOnly,

        /// <summary>
        /// Dual mode: listen to hi/low frequency bands
        /// </summary>
        Dual
    }
}
