using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using ObvoFen.Common;
using ObvoFen.LvcProxyLib;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.LvcProxyLib
{
	/// <summary>
	/// A LvcCell implementation
	/// </summary>
	public class LvcCell : LvcMemoryModelItem
	{
		/// <summary>
		/// Default Constructor
		/// </summary>
		private LvcCell( )
		{
		}


		/// <summary>
		/// Constructor with the cell's ID.
		/// </summary>
		/// <param name="id"></param>
		public LvcCell( byte id )
		{
			id_ = id;
		}

		/// <summary>
		/// Column index.
		/// </summary>
		public int ColumnIndex
		{
			get{ return columnIndex_; }
			set{ columnIndex_ = value; }
		}


		/// <summary>
		/// Byte length accessors.
		/// </summary>
		public int ByteLen
		{
			get{ return byteLen_; }
			set 
			{ 
				byteLen_ = value;
				// Changing the length replaces the buffer, so any RawData that subfields were
				// bound to earlier no longer receives updates.
				rawData_ = new RawData();
				rawData_.ByteLen = byteLen_;
			}
		}


        /// <summary>
        /// The cell raw data.
        /// </summary>
        public virtual RawData RawData
        {
            set
            {
                // The buffer must match the declared byte length so the subfield bit offsets stay
                // inside it.
                if( value.ByteLen != byteLen_ )
                {
                    string s = string.Format("Invalid RawData assignement for cell \"{0:S}\" (column = {1:d}) received ByteLen is {2:d}", name_, columnIndex_, value.ByteLen);

                    throw new Exception(s);
                }
                rawData_.ByteArray = value.ByteArray;
            }
            get
            {
                return rawData_;
            }
        }


        /// <summary>
        /// Update the content of the cell overriding its RawData
        /// </summary>
        /// <param name="data">data.</param>
        /// <returns></returns>
        public virtual bool Update( byte[] data )
        {
            // A length mismatch or a validation failure returns false and leaves the current bytes
            // unchanged.
            if (data.Length != byteLen_)
            {
                return false;
            }

            // validate the new data
            if (!ValidateRawData(data))
            {
                return false;
            }

            // updates and notify
            rawData_.ByteArray = data;
            // Subclasses are notified only after the bytes have been stored.
            NotifyDataUpdate( );

            return true;
        }

        /// <summary>
        /// Hook for notifying data clients
        /// </summary>
		protected virtual void NotifyDataUpdate( )
		{

		}

        /// <summary>
        /// Validate the received data
        /// </summary>
        /// <param name="data">data.</param>
        /// <returns></returns>
		protected virtual bool ValidateRawData( byte [] data )
		{
			return true;
		}
		
		/// <summary>
		/// Get/Set the Marked for Read flag.
		/// </summary>
		public bool MarkedForRead
		{
			get{ return markedForRead_; }
			set{ markedForRead_ = value; }
		}
		
		
		/// <summary>
		/// Get/Set the Marked for Write flag.
		/// </summary>
		public bool MarkedForWrite
		{
			get{ return markedForWrite_; }
			set{ markedForWrite_ = value; }
		}

		
		/// <summary>
		/// Gets and Sets the parent memory model.
		/// </summary>
		public LvcMemoryModel MemoryModel
		{
			get{ return memoryModel_; }
            set{ memoryModel_ = value; }
        }


		/// <summary>
		/// Gets or sets the access mode flag.
		/// </summary>
		public enAccessMode AccessMode
		{
			// The bypass flag makes the cell report Full access whatever mode was set.
			get{ return bypassAccessMode_ ? enAccessMode.Full : accessMode_; }
			set{ accessMode_ = value; }
		}


		/// <summary>
		/// Gets/Sets the ability to ignore with the access mode flags
		/// </summary>
		public bool ByPassAccessMode
		{
			get{ return bypassAccessMode_; }
			set{ bypassAccessMode_ = value; }
		}

		/// <summary>
		/// Get/Set the cell id code
		/// </summary>
		public int Id
		{
			get{ return id_; }
			set{ id_ = value; }
		}

		/// <summary>
		/// Initialize the cell using the native Lvc table cell
		/// </summary>
		/// <param name="cell">native Lvc table cell</param>
		internal void Initialize( LVCTABLE_Lib.Cell cell )
		{
			id_ = cell.index;
			name_ = cell.Name;
			description_ = cell.Description_ENG;
			byteLen_ = cell.ByteLen;
			dataType_ = cell.DataType;
			
			// A fresh buffer is built before the subfields are created so they all bind to the
			// same RawData instance.
			rawData_ = new RawData();
			rawData_.ByteLen = byteLen_;

			isOptional_ = cell.Optional;



			LVCTABLE_Lib.enDataType dataType = cell.DataType;
			// Selector cells are split into named bit subfields; every other type becomes one
			// subfield spanning the whole cell.
			if( dataType == LVCTABLE_Lib.enDataType.Selector )
			{
				subfieldsByBitOffset_ = new SortedList( );
				subfieldsByName_ = new SortedList( );
                
				
				LVCTABLE_Lib.ILvcTable_SubFieldMap iter = (LVCTABLE_Lib.ILvcTable_SubFieldMap)cell.SubFieldMap;
				iter.MoveFirst();

				string key = null;
				LVCTABLE_Lib.SubField modelSubField = null;
				
				
				while( iter.GetPair( ref key, ref modelSubField ) )
				{
					LvcSubfield subfield = new LvcSubfield();
					subfield.BitLen			= modelSubField.BitLen;
					subfield.BitOffset		= modelSubField.BitOffset;
					subfield.Description	= modelSubField.Description_ENG;
					subfield.Name			= key;
					subfield.DataType		= modelSubField.ValueDataType;
					
					// Subfields hold the cell's buffer, so replacing rawData_ later detaches them.
					subfield.SetRawData( ref rawData_ );

					// SortedList.Add throws on a duplicate key, so two subfields with the same bit
					// offset or name make initialization fail.
					subfieldsByBitOffset_.Add( subfield.BitOffset, subfield );
					subfieldsByName_.Add( subfield.Name, subfield );

					// The iterator is advanced by hand; leaving this out makes GetPair return the
					// same pair forever.
					iter.MoveNext();
				}//while
			}
			else
			{
				mainSubfield_ = new LvcSubfield( );
				// The subfield covers every bit, for example 4 bytes give BitLen 32 at offset 0.
				mainSubfield_.BitLen 	= byteLen_ * 8;
				mainSubfield_.BitOffset = 0;
				mainSubfield_.DataType	= DataType2ValueDataType( cell.DataType );
				mainSubfield_.Name 		= cell.Name;
				mainSubfield_.Description = cell.Description_ENG;

				mainSubfield_.SetRawData( ref rawData_ );

            }

		}

		/// <summary>
		/// When a cell doesn't have sub fields we will
		/// keep a pointer to the main subfield here.
		/// </summary>
		public LvcSubfield MainSubfield
		{
			get{ return mainSubfield_; }
		}

		/// <summary>
		/// Data Type conversion utility
		/// </summary>
		/// <param name="dataType">data type.</param>
		/// <returns></returns>
		private LVCTABLE_Lib.enValueDataType DataType2ValueDataType( LVCTABLE_Lib.enDataType dataType )
		{
			LVCTABLE_Lib.enValueDataType ret;

			switch( dataType )
			{
			case LVCTABLE_Lib.enDataType.BCD:
				ret = LVCTABLE_Lib.enValueDataType.BCD;
				break;
			
			case LVCTABLE_Lib.enDataType.Binary:
				ret = LVCTABLE_Lib.enValueDataType.Binary;
				break;
			
			case LVCTABLE_Lib.enDataType.Bitmapped:
				ret = LVCTABLE_Lib.enValueDataType.Bitmapped;
				break;
			
			case LVCTABLE_Lib.enDataType.DateAndTime:
				ret = LVCTABLE_Lib.enValueDataType.DateAndTime;
				break;
			
			case LVCTABLE_Lib.enDataType.String:
				ret = LVCTABLE_Lib.enValueDataType.String;
				break;
			
			case LVCTABLE_Lib.enDataType.Tariff:
				ret = LVCTABLE_Lib.enValueDataType.Tariff;
				break;
			
			case LVCTABLE_Lib.enDataType.Version:
				ret = LVCTABLE_Lib.enValueDataType.Version;
				break;

			case LVCTABLE_Lib.enDataType.Integer:
				ret = LVCTABLE_Lib.enValueDataType.Integer;
				break;
			
			// Selector has no single value type because it is handled through subfields, so it is
			// rejected along with unknown values.
			case LVCTABLE_Lib.enDataType.Selector:
			default:
				throw new Exception( "Invalid value" );
			}//switch
			
			return ret;
		}

        /// <summary>
        /// Get the data type.
        /// </summary>
		public LVCTABLE_Lib.enDataType DataType
		{
			get
			{
				return dataType_;
			}

			set
			{
				dataType_ = value;
			}


		}

        /// <summary>
        /// Sub fields
        /// </summary>
		public SortedList SubfieldsByName
		{
			get{ return subfieldsByName_; }
		}

        /// <summary>
        /// Sub fields
        /// </summary>
		public SortedList SubfieldByBitOffset
		{
			get{ return subfieldsByBitOffset_; }
		}

		/// <summary>
		/// Verify if it has subfields.
		/// </summary>
		public bool HasSubfields
		{
			// Only Selector cells have subfield lists; for other cells SubfieldsByName and
			// SubfieldByBitOffset stay null.
			get{ return dataType_ == LVCTABLE_Lib.enDataType.Selector; }
		}

		/// <summary>
		/// Is Optional reading/writing
		/// </summary>
		public bool IsOptional
		{
			get{ return isOptional_; }

			set{ isOptional_ = value; }
		}

		#region from the client 
		protected MeterProxyLib.enAccessMode accessMode_ 	= MeterProxyLib.enAccessMode.Full;
		protected bool 						 bypassAccessMode_ = false;
		protected LVCTABLE_Lib.enDataType	 dataType_		= LVCTABLE_Lib.enDataType.Binary;


		private SortedList 				subfieldsByName_;
		private SortedList 				subfieldsByBitOffset_;
		#endregion

		protected int columnIndex_;
		protected int id_;

		protected bool isOptional_;
		/// <summary>
		/// Subfield to keep data type if the cell is not a selector.
		/// </summary>
		private LvcSubfield mainSubfield_;


		#region from LvcMemoryModelItem
		
		protected LvcMemoryModel memoryModel_;
		protected int byteLen_;


		/// <summary>
		/// Set here so a cell that was never initialized still has a buffer, but with length zero.
		/// </summary>
		protected RawData rawData_ = new RawData( );

		protected bool markedForWrite_;
		protected bool markedForRead_;
		#endregion
	}
}
