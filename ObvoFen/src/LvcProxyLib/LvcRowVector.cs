namespace ObvoFen.LvcProxyLib
{
    /// <summary>
    /// Indexer view of the rows of a table cache; reads go straight to the cache.
    /// </summary>
    public class LvcRowVector
    {
        protected LvcTableCache cache_;

        public LvcRowVector(LvcTableCache cache)
        {
            cache_ = cache;
        }

        public LvcRow this[int rowIndex]
        {
            get { return cache_.GetRow(rowIndex); }
        }
    }
}
