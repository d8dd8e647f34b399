/*
 * Holds one row's cells in two SortedLists, one keyed by id and one by name, which SetCell and
 * Initialize keep in step. ByteLen, RawData and LenStruct all walk cellsById_.Values, which a
 * SortedList yields in ascending id order, so the row's byte layout follows the cell ids. The
 * parameterless constructor leaves both lists null, so Initialize or the colCount constructor must
 * run before any other member is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using LVCTABLE_Lib;

using ObvoFen.Common;

namespace ObvoFen.LvcProxyLib
{
    public class LvcRow : LvcMemoryModelItem
    {
        protected SortedList cellsByName_;
		protected SortedList cellsById_;
		protected int index_;
		protected int colCount_;

        public LvcRow()
        {
        }

		public LvcRow(int colCount)
        {
			colCount_ = colCount;
			cellsByName_ = new SortedList(colCount);
			cellsById_ = new SortedList(colCount);
        }

		public LvcCell GetCellById(int id)
		{
			// An unknown id raises an exception instead of returning null.
			if (!cellsById_.ContainsKey(id))
			{
				throw new Exception("Invalid cell id");;
			}
			return (LvcCell) cellsById_[id];
		}

		internal void SetCell (int id, LvcCell cell)
		{
			// Replaces any cell already under this id or name; the name entry of a replaced cell
			// goes with it.
			if (cellsById_.ContainsKey(id)) cellsByName_.Remove(((LvcCell) cellsById_[id]).Name);
			cellsById_[id] = cell; 
			cellsByName_[cell.Name] = cell; 
		}


		public int Index
		{
			set { index_ = value; }
			get { return index_; }
		}
    


		public int ByteLen
		{
			get
			{
				int byteLen = 0;
				foreach(LvcCell cell in cellsById_.Values)
				{
					byteLen += cell.ByteLen;
				}
				return byteLen;
			}
		}

		public RawData RawData
		{
			set
			{
				// The buffer must match the summed cell lengths exactly. It is then sliced in id
				// order: for example, cells of 2 and 4 bytes take bytes 0–1 and 2–5 of a 6-byte
				// buffer.
				if (value.ByteLen != ByteLen)
				{
					string msg = String.Format("Invalid RawData assignement");
					throw new Exception(msg);
				}
				int idx = 0;
				foreach(LvcCell cell in cellsById_.Values)
				{
					cell.RawData = value.GetRange(idx, cell.ByteLen);
					idx += cell.ByteLen;
				}
             
			}
			get
			{
				RawData raw = new RawData();
				foreach (LvcCell cell in cellsById_.Values)
				{
					raw.Add(cell.RawData);
				}
				return raw;
			}
		}


		internal void Initialize(int colCount, RowStructure rowStructure)
		{
			Cell cell = null;
			cellsById_ = new SortedList(colCount);
			cellsByName_ = new SortedList(colCount);

			rowStructure.CellMap.MoveFirst();
			string key = null;
			// The loop stops once GetPair returns false, and MoveNext advances the cursor after
			// each pair is used.
			while (rowStructure.CellMap.GetPair(ref key, ref cell))
			{
				LvcCell lvcCell = new LvcCell((byte) cell.index);
				lvcCell.Initialize(cell);
				cellsById_[lvcCell.Id] = lvcCell;
				cellsByName_[lvcCell.Name] = lvcCell;
				rowStructure.CellMap.MoveNext();
			}
		}



		public SortedList CellsByColId
		{
			get { return cellsById_; }
		}

		public SortedList CellsByName
		{
			get { return cellsByName_; }
		}


		public byte[] LenStruct
		{
			get
			{
				byte[] lenStruct;
				int i = 0;

				// Holds one length byte per cell, in the same id order that RawData uses.
				lenStruct = new byte[cellsById_.Count];
				foreach (LvcCell cell in cellsById_.Values)
				{
					lenStruct[i] = (byte) cell.ByteLen;
					i++;
				}
				return lenStruct;
			}
		}

    }
}
