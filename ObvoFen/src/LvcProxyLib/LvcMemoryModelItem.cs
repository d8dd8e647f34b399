namespace ObvoFen.LvcProxyLib
{
    /// <summary>
    /// Base of the LVC rows and cells: their name and description.
    /// </summary>
    public class LvcMemoryModelItem
    {
        #region fields

        protected string name_;
        protected string description_;
        #endregion

        public string Name { get { return name_; } set { name_ = value; } }
    }
}
