namespace ObvoFen.ST7581ProxyLib {
    public enum enPreambleLength {

        /// <summary>
        /// 16 bits
        /// </summary>
        Len16Bits,

        /// <summary>
        /// 24 bits
        /// </summary>
        Len24Bits,

        /// <summary>
        /// 32 bits
        /// </summary>
        Len32Bits,

        /// <summary>
        /// 40 bits
        /// </summary>
        Len40Bits
    }
}
