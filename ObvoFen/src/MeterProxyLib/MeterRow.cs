/*
 * A single row of a meter memory model. It holds a fixed-length RawData buffer, an access mode, an
 * optional flag, per-operation marks and its subfields. Any change reported by the current buffer
 * stamps LastWriteTime and raises PropertyChanged("RawData"). DoOperation builds a one-item
 * Dh960WorkOrder from the row's state and posts it through the memory model's MeterProxy. When a
 * read work order changes status, each Ok report item is copied into whichever row the memory
 * model finds for its table and row id. MemoryModel and ParentTable must be set before DoOperation
 * is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

using ObvoFen.Common;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.MeterProxyLib
{
	public class MeterRow: MemoryModelItem, INotifyPropertyChanged
	{
		#region Delegates and events 
    public delegate void WorkOrderStatusChangedHandler(object sender, Dh960WorkOrder wo);
    public event WorkOrderStatusChangedHandler WorkOrderStatusChanged;
	  /// <summary>
	  /// Declared with new, so it hides the inherited member of the same name. A handler attached
	  /// through a MemoryModelItem reference goes to that other event and is not raised by
	  /// NotifyPropertyChange here.
	  /// </summary>
	  public new event PropertyChangedEventHandler PropertyChanged;
    #endregion Delegates and events 
		
		#region Protected members
		
		protected MeterMemoryModel memoryModel_ = null;

    protected RawData rawData_ = new RawData();
    protected int byteLen_ = 0;
    protected bool isOptional_ = false;
    protected enAccessMode accessMode_ = enAccessMode.Full;

    protected bool bypassAccessMode_ = false;

    protected MeterTable parentTable_ = null;

    /// <summary>
    /// Initialize adds Read, Set and Write, all true. GetOperationMark throws KeyNotFoundException
    /// for any operation not in the list, while SetOperationMark adds a missing key.
    /// </summary>
    protected SortedList<GenericMeterProxy.enOperation, bool> marks_ = new SortedList<GenericMeterProxy.enOperation, bool>();
    
    protected List<MeterSubfield> subfields_ = new List<MeterSubfield>();
    
    #endregion Protected members
		
		#region Constructors & destructors
		
    MeterRow()
    {
      Initialize();
    }

    public MeterRow(int id)
    {
      id_ = id;
      Initialize();
    }

    protected void Initialize()
    {
      // Subscribes to the initial buffer; the setter moves the subscription to a replacing RawData.
      rawData_.PropertyChanged += rawData__PropertyChanged;
      
      // Set initial marks 
      
      marks_.Add(GenericMeterProxy.enOperation.Read, true);
      // SortedList.Add throws on a duplicate key, so Initialize can run only once per instance.
      marks_.Add(GenericMeterProxy.enOperation.Set, true);
      marks_.Add(GenericMeterProxy.enOperation.Write, true);
    }

    void rawData__PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    	LastWriteTime = DateTime.Now;
      NotifyPropertyChange("RawData");
    }
    #endregion Constructor & destructors
		
    #region Properties
    public int ByteLen
    {
      get { return byteLen_; }
      // Resizes the current buffer as well. Any RawData assigned later must then have this new
      // length or the RawData setter throws.
      set 
      { 
      	byteLen_ = value;
      	
      	// Modify the underlying data length too
      	rawData_.ByteLen = byteLen_;
      }
    }

    public virtual RawData RawData 
    { 
    	get { return rawData_; }
    	set
    	{
    		// The check is against byteLen_, so ByteLen must be set before a buffer is assigned.
    		// For example, with ByteLen 4, assigning a 2-byte RawData throws.
    		if (value.ByteLen != byteLen_)
    		{
    			string msg = string.Format("Invalid RawData assignement for row \"{0:S}\" (id = {1:d}) received ByteLen is {2:d}", name_, id_, value.ByteLen);
    			throw new Exception(msg);
    		}
    	  
    		// When the hex strings are equal, the existing buffer is kept and the passed object is
    		// not adopted. Replacing the buffer raises no notification itself; only later changes
    		// to the new buffer do.
    		if (rawData_.HexString != value.HexString)
    		{
    			rawData_.PropertyChanged -= rawData__PropertyChanged;
    			rawData_ = value;
    			rawData_.PropertyChanged += rawData__PropertyChanged;
    		}
    	}
    }
    
    public bool IsOptional
    {
    	get { return isOptional_; }
    	set { isOptional_ = value; }
    }

		public MeterMemoryModel MemoryModel
		{
			get { return memoryModel_; }
			set { memoryModel_ = value; }
		}
		
    public enAccessMode AccessMode
    {
    	get 
    	{ 
    		// Bypass only masks the stored mode: clearing ByPassAccessMode brings back the value
    		// last set.
    		if (bypassAccessMode_) return enAccessMode.Full;
    		return accessMode_; 
    	}
    	set { accessMode_ = value; }
    } 
    
    public bool ByPassAccessMode
    {
    	get { return bypassAccessMode_; }
    	set { bypassAccessMode_ = value; }
    }
    
    public MeterTable ParentTable
    {
    	get { return parentTable_; }
    	set { parentTable_ = value; }
    }
    	
    public List<MeterSubfield> Subfields { get { return subfields_; } }
    
    #endregion Properties
    
    #region Public methods

    protected virtual void NotifyPropertyChange(string propName)
    {
    	if (PropertyChanged != null) 
    	{
    		// Raised on the WPF dispatcher so bound UI updates on its own thread; with no WPF
    		// application it is raised on this thread.
    		RaiseOnDispatcher(propName);
    	}
    }

    // Names WPF types, so it stays out of NotifyPropertyChange: with no subscriber no WPF is loaded.
    // The handler is read again when the call runs, as the last subscriber may have left by then.
    private void RaiseOnDispatcher(string propName)
    {
    		if (Application.Current == null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    		else Application.Current.Dispatcher.BeginInvoke(new Action(()
    		   			=> { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName)); }));
    }
    
    public virtual bool Update(byte[] data)
    {
    	// A buffer of the wrong length is left untouched and false is returned. For example, with
    	// ByteLen 8, a 6-byte array is rejected.
    	if (data.Length != byteLen_) return false;
    	
    	rawData_.ByteArray = data;
    	
    	return true;
    }
    
    public void SetOperationMark(GenericMeterProxy.enOperation op, bool value)
    {
    	marks_[op] = value;
    }
    
    public bool GetOperationMark(GenericMeterProxy.enOperation op)
    {
    	return marks_[op];
    }
    
    public Dh960WorkOrder DoOperation(GenericMeterProxy.enOperation op)
    {
    	// The security level comes from the memory model's proxy for this operation, so
    	// MemoryModel and its MeterProxy must not be null.
    	return DoOperation(op, memoryModel_.MeterProxy.GetOperationSecurityLevel(op));
    }
    
		public Dh960WorkOrder DoOperation(GenericMeterProxy.enOperation op, GenericMeterProxy.enSecurityLevel securityLevel)
		{
				Dh960WorkOrder wo = new Dh960WorkOrder();
				
				wo.Type = GenericMeterProxy.Operation2WorkOrderType(op);
				wo.Priority = Dh960WorkOrder.enPriority.Low;
				wo.OverallSecurityLevel = securityLevel;

				wo.TargetAddress.HexString = memoryModel_.MeterProxy.AbsoluteAddress.HexString;
				wo.RepeaterChain = memoryModel_.MeterProxy.RepeaterChain;

				Dh960WorkOrderItem item = wo.AddItem();
				item.RowId = this.Id;
				item.TableId = parentTable_.Id;
				item.ByteLen = this.ByteLen;
				item.IsOptional = this.IsOptional;
				// Copies the effective mode, so a row in bypass sends Full.
				item.AccessMode = this.AccessMode;
				// Copied as a hex string, so the item's data is not the row's buffer object.
				item.RawData.HexString = this.RawData.HexString;
					
        // Subscribed before PostWorkOrder, so a status change raised during the post is still
        // seen.
        wo.StatusChanged += workOrder_StatusChanged;
				memoryModel_.MeterProxy.PostWorkOrder(wo);
				
				return wo;
		}
		
		void workOrder_StatusChanged(object sender, EventArgs e)
		{
			// Handles every item of the report, not just this row, so one row's read can update
			// other rows of the same memory model. Work orders of other types, and items whose row
			// is not found or whose result is not Ok, are ignored.
			Dh960WorkOrder wo = sender as Dh960WorkOrder;
			
			if (wo.Type == Dh960WorkOrder.enType.Read && wo.Report != null)
			{
				foreach (Dh960ReportItem item in wo.Report.ItemList)
				{
					MeterRow row = memoryModel_.FindRow(item.TableId, item.RowId);
					if (row != null && item.Result == Dh960Report.enReportResult.Ok)
          {
					  // Writing HexString into the found row's existing buffer goes through that
					  // row's subscription, which stamps LastWriteTime and raises RawData.
					  row.RawData.HexString = item.RawData.HexString;
            Trace.WriteLine(string.Format("MeterTable::ReadMarkedSync {0:s}", row.ToString()));
          }
				}
			}
		}
		
    public void ClearOperationMarks()
    {
    	// Uses an index loop over Keys rather than foreach. Setting a value through the indexer
    	// invalidates an active enumerator of the SortedList.
    	for (int i = 0; i < marks_.Count; i++) marks_[marks_.Keys[i]] = false;
    }
    
    #endregion Public methods
    
    #region For internal use
    
    internal void AddSubfield(MeterSubfield meterSubfield)
    {
    	// No duplicate check; the same subfield can be added twice.
    	subfields_.Add(meterSubfield);
    }
    
    #endregion For internal use
    
	}
}
