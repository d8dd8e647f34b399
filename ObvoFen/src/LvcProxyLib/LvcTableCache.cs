using System;
using System.Collections;

namespace ObvoFen.LvcProxyLib
{
	/// <summary>
	/// A class to manage the image of a Lvc Table.
	/// </summary>
	public class LvcTableCache
	{
		#region Construction

		public LvcTableCache()
		{
		}

		/// <summary>
		/// Sizes the table straight away; the parameterless constructor leaves it unsized until
		/// Initialize is called.
		/// </summary>
		public LvcTableCache( int rowCount, int colCount )
		{
			Initialize( rowCount, colCount );
		}
		/// <summary>
		/// Hook for initialzing the table.
		/// </summary>
		/// <param name="rowCount">number of rows in the table</param>
		/// <param name="colCount">number of columns in the rows</param>
		public void Initialize( int rowCount, int colCount )
		{
			rowCount_ = rowCount;
			colCount_ = colCount;

			// The ArrayList capacity alone gives no slots, so the loop below adds one null per row
			// to make indexing by row valid.
			rows_ = new ArrayList( rowCount );

			for( int i = 0; i < rowCount; i++ )
			{
				// Slots start as null so a row is only built on first access through GetRow.
				rows_.Add( null );
			}
		}


		#endregion construction

		#region Accessors

		/// <summary>
		/// Gets the row and optional it creates a default implementation.
		/// </summary>
		/// <param name="rowIndex">the row</param>
		/// <returns>the lvc row</returns>
		public LvcRow GetRow( int rowIndex )
		{
			ValidateRowIndex( rowIndex );

			LvcRow r = (LvcRow)rows_[rowIndex];

			// A null slot is filled lazily with an empty row of colCount_ cells, so this never
			// returns null for a valid index.
			if( r == null )
			{
				r = new LvcRow( colCount_ );
				rows_[rowIndex] = r;
			}
			return r;
		}

		/// <summary>
		/// Get a cell using the column index.
		/// </summary>
		/// <param name="rowIndex">the row index</param>
		/// <param name="colIndex">the column index</param>
		/// <returns>the cell found (maybe null)</returns>
		public LvcCell GetCell( int rowIndex, int colIndex )
		{
			ValidateRowIndex( rowIndex );
			// Column bounds are checked here but not in GetCellById, where the value is an id code
			// rather than a position.
			ValidateColIndex( colIndex );
			LvcRow r = GetRow( rowIndex );
			return r.GetCellById( colIndex );
		}


		/// <summary>
		/// Gets a cell using its ID code.
		/// </summary>
		/// <param name="rowIndex">the row index</param>
		/// <param name="id">the cell id</param>
		/// <returns>the cell found (maybe null)</returns>
		public LvcCell GetCellById( int rowIndex, int id )
		{
			LvcRow r = GetRow( rowIndex );
			return r.GetCellById( id );
		}
		#endregion accessors

		#region private

		private void ValidateColIndex( int colIndex )
		{
			if( colIndex < 0 || colIndex >= colCount_ )
			{
				throw new Exception( String.Format( "Invalid column index {0:d} (colCount={1:d})", colIndex, colCount_ ) );
			}
		}

		
		private void ValidateRowIndex( int rowIndex )
		{
			if( rowIndex < 0 || rowIndex >= rowCount_ )
			{
				throw new Exception( String.Format( "Invalid row index {0:d} (rowCount={1:d})", rowIndex, rowCount_ ) );
			}

		}
		#endregion private

		#region Data members

		/// <summary>
		/// The rows container.
		/// </summary>
		protected ArrayList rows_;

		/// <summary>
		/// Number of rows.
		/// </summary>
		protected int rowCount_;
		/// <summary>
		/// Number of columns.
		/// </summary>
		protected int colCount_;

		#endregion data members

		/// <summary>
		/// GetRow checks the row index and creates the row if it is missing before the cell is
		/// stored.
		/// </summary>
		public void SetCell( int rowIndex, int colIndex, LvcCell cell )
		{
			LvcRow row = GetRow( rowIndex );
			row.SetCell( colIndex, cell );
		}

		public void SetRow( int rowIndex, LvcRow row )
		{
			// No bounds check and no lazy creation, so an out-of-range index throws from
			// ArrayList, and a null row resets the slot to lazy creation.
			rows_[rowIndex] = row;
		}
	}
}
