/*
 * Builds an in-memory table from a model file. LoadModel reads the file through TableModel and
 * copies its id, name, English description and sizes into this object and its base item. It then
 * creates one cache that the cell matrix and row vector both wrap, and initializes every cached
 * row with the model's row structure. Until LoadModel succeeds, Cells and Rows stay null.
 */
using LVCTABLE_Lib;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.LvcProxyLib
{
public class LvcTable : MemoryModelItem
{

    #region Protected members
            protected LvcMemoryModel memoryModel_;

            protected LvcTableCellMatrix cellMatrix_;

            protected LvcRowVector rows_;
            protected int rowCount_;
            protected int colCount_;
            /// <summary>
            /// This empty cache only serves until LoadModel replaces it with one sized from the
            /// model.
            /// </summary>
            protected LvcTableCache cache_ = new LvcTableCache();

            #endregion

    #region Constructors
        public LvcTable()
        {
        }

        public LvcTable(byte id) : base(id)
        {
        }

    #endregion

    #region Properties
    public LvcTableCellMatrix Cells { get { return cellMatrix_; } }
    #endregion

    #region Private methods
        private void Initialize(int rowCount, int colCount)
        {
            // Cells and Rows wrap this same cache, so they always see the same data, and anything
            // held by an earlier cache is dropped.
            cache_ = new LvcTableCache(rowCount, colCount);
            cellMatrix_ = new LvcTableCellMatrix(cache_);
            rows_ = new LvcRowVector(cache_);
        }
        #endregion
    #region Properties
    public LvcMemoryModel MemoryModel { get { return memoryModel_; } set { memoryModel_ = value; } }
    public LvcRowVector Rows { get { return rows_; } }
    #endregion
    #region Public methods


    public bool LoadModel(string modelFileName)
    {
        TableModel tableModel = new TableModel();
        bool retStatus = tableModel.Load(modelFileName);
        // On failure nothing has been copied yet, so a failed load leaves the table as it was.
        if (! retStatus)
        {
            return false;
        }

        // The cast keeps only the low eight bits, so for example an id of 300 is stored as 44.
        id_ = (byte)tableModel.Id;
        name_ = tableModel.Name;
        description_ = tableModel.Description_ENG;
        rowCount_ = tableModel.MaxRowNumber;
        // The column count is the size of the row structure's cell map, so every row has the same
        // number of cells.
        colCount_ = ((ILvcTable_CellMap)((ILvcTable_RowStructure)tableModel.RowStructure).CellMap).GetSize();
        Initialize(tableModel.MaxRowNumber, ((ILvcTable_CellMap)((ILvcTable_RowStructure)tableModel.RowStructure).CellMap).GetSize());

        for (int i=0; i<tableModel.MaxRowNumber; i++)
        {
            LvcRow r = cache_.GetRow(i);
            r.Initialize(tableModel.MaxRowNumber, tableModel.RowStructure);
        }
        return true;
    }
    #endregion
    public int RowCount
    {
        get
        {
            return rowCount_;
        }
    }

    public int ColCount
    {
        get
        {
            return colCount_;
        }
    }
}
}
