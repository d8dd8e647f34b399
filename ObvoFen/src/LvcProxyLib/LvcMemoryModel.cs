using System.Collections;

namespace ObvoFen.LvcProxyLib
{
    /// <summary>
    /// The LVC tables of one device, by id and by name.
    /// </summary>
    public class LvcMemoryModel
    {
        #region fields

        protected SortedList tablesById_ = new SortedList();
        protected SortedList tablesByName_ = new SortedList();
        #endregion

        #region public members

        public SortedList TablesById { get { return tablesById_; } }

        public SortedList TablesByName { get { return tablesByName_; } }

        /// <summary>
        /// Puts a loaded table under its id and its name; a table with the same id or name replaces the old one.
        /// </summary>
        public void AddTable(LvcTable table)
        {
            table.MemoryModel = this;
            tablesById_[table.Id] = table;
            tablesByName_[table.Name] = table;
        }
        #endregion
    }
}
