/*
 * Four FSK baud rates from 1200 to 9600, valued 0 to 3.
 */
namespace ObvoFen.ST7581ProxyLib {
    public enum enFskBaudRate {
        BaudRate1200,
        BaudRate2400,
        BaudRate4800,
        BaudRate9600
    }
}
