namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Repost resends a failed command; retry asks again for a received block with an error.
    /// </summary>
    public class Dh960CommSettings
    {
        public bool EnableRepostOnFail { get; set; } //re-send command if fails
        public int MaxRepostCount { get; set; } // MAx amount of re-sends
        public bool EnableRetryOnFail { get; set; } //Retry received message - block had an error
        public int MaxRetryCount { get; set; } //MAx number of retries

        public Dh960CommSettings() //Create the object
        {
        }
    }
}
