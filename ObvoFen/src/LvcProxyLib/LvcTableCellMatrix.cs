/*
 * Exposes table cells through a row-and-column indexer that passes every read and write to the
 * cache given at construction; the matrix itself holds no cells.
 */
namespace ObvoFen.LvcProxyLib {
    public class LvcTableCellMatrix {

        protected int rowCount_;
        protected int columnCount_;
        protected LvcTableCache cache_;

        public LvcTableCellMatrix(LvcTableCache cache) {
            cache_ = cache;
        }

        public LvcCell this[int rowIndex, int colIndex] {
            get { return cache_.GetCell(rowIndex, colIndex); }
            set { cache_.SetCell(rowIndex, colIndex, value); }
        }
    }
}
