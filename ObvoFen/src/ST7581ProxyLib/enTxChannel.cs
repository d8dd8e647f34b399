/*
 * Transmit band choice: High has value 0 and Low has value 1.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enTxChannel {
        High,
        Low
    }
}
