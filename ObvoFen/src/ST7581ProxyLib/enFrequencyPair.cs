/*
 * Four frequency pairs named by their kHz values, valued 0 to 3 in order.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enFrequencyPair {
        Khz_66_82,
        Khz_72_86,
        Khz_50_66,
        Khz_56_72
    }
}
