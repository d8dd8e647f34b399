using System.Linq;
using ObvoFen.Common;
using lvcLib = LVCTABLE_Lib; // riferimento componente DLL esterna

namespace ObvoFen.LvcProxyLib
{
    /// <summary>
    /// Class provides LVC data tables generic abstraction, it wraps <c><see cref="LvcMemoryItem">LvcMemoryItems</see></c> to expose a high level object model
    /// </summary>
    public class LvcBaseGbTables
    {
        #region fields

        /// <summary>
        /// Data tables memory model
        /// </summary>
        protected LvcMemoryModel memoryModel_;
        #endregion

        #region public members

        /// <summary>
        /// <B>Default constructor</B>
        /// </summary>
        private LvcBaseGbTables():base()
        {
        }

        /// <summary>
        /// <B>Constructor from memory model</B>
        /// </summary>
        public LvcBaseGbTables(ref LvcMemoryModel mm)
        {
            // Keeps the caller's model object itself, so later changes to its table collections
            // show through Count and both indexers. Reassigning the caller's variable afterwards
            // is not seen.
            memoryModel_ = mm;
        }

        /// <summary>
        /// Returns a specific table count as integer
        /// </summary>
        public int Count { get { return memoryModel_.TablesById.Count; } }


        /// <summary>
        /// Returns a specific table by index
        /// </summary>
        public LvcTable this [int tableId]
        {
            get
            {
                // Casts the stored entry to LvcTable; an entry of any other type throws
                // InvalidCastException here.
                return (LvcTable)memoryModel_.TablesById[tableId];
            }
        }

        /// <summary>
        /// Returns a specific table by name
        /// </summary>
        public LvcTable this[string tableName]
        {
            get
            {
                // The lookup is by name in TablesByName, a separate collection from TablesById. A
                // name present in only one of them is not reachable through the other indexer.
                return (LvcTable)memoryModel_.TablesByName[tableName];
            }
        }
    #endregion
    }
}
