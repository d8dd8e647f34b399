/*
 * Unique word length of 8 or 16 bits, valued 0 and 1.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enUniqueWordLength {
        Len8Bits,
        
        Len16Bits
    }
}
