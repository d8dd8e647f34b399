/*
 * Keeps one meter table's rows in two sorted indexes, one by numeric ID and one by name, and turns
 * them into Dh960 work orders for the meter proxy reached through the attached memory model.
 * DoOperation builds a work order with CreateWorkOrder, then processes it synchronously or posts
 * it. When a completed read reports back, workOrder_StatusChanged writes the returned raw data
 * into the matching rows. Row contents can also be saved to, or restored from, a scenario as one
 * write statement per row. MemoryModel must be set before any work order is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using System.Xml.Linq;
using ObvoFen.VersionDatabase;
using ObvoFen.Scenario;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;
using METERTABLE_Lib;

namespace ObvoFen.MeterProxyLib
{
    public class MeterTable: MemoryModelItem
    {
        /// <summary>
        /// Optional; when null, every work-order item is treated as supported by the current
        /// software version.
        /// </summary>
        protected IMeterVersionDb versionDatabase_ = null;
        /// <summary>
        /// Both lists always hold the same rows: AddRow adds each row to both and removes a
        /// replaced row from both.
        /// </summary>
        protected SortedList<int, MeterRow> rowsById_ = new SortedList<int, MeterRow>();
        protected SortedList<string, MeterRow> rowsByName_ = new SortedList<string, MeterRow>();
        protected MeterMemoryModel memoryModel_ = null;
        /// <summary>
        /// Guards the work-order construction in CreateWorkOrder; nothing else in this class takes
        /// it.
        /// </summary>
        protected object lockThis_ = new object();

        public event WorkOrderStatusChangedHandler WorkOrderStatusChanged;
        public event EventHandler OnScenarioLoaded;

        public MeterTable(): base()
        {
        }

        public MeterTable(int id)
        {
            id_ = id;
        }

        public MeterRow AddRow(byte id, string name)
        {
            MeterRow aRow = new MeterRow(id);
            aRow.Name = name;
            AddRow(aRow);
            return aRow;
        }

        public MeterRow AddRow(byte id)
        {
            // With no name given, the row is named from its ID, so ID 7 becomes "Row7".
            return AddRow(id, "Row" + id.ToString());
        }

        /// <summary>
        /// A new row replaces any row with the same ID and any row with the same name. Each old row
        /// is dropped from both indexes first, so the later Add calls cannot throw on a duplicate
        /// key.
        /// </summary>
        public MeterRow AddRow(MeterRow row)
        {
            if (rowsById_.ContainsKey(row.Id))
            {
                Trace.WriteLine(string.Format("Table \"{0:s}\": duplicated row ID {1:d}", name_, row.Id));
                rowsByName_.Remove(rowsById_[row.Id].Name);
                rowsById_.Remove(row.Id);
            }
            if (rowsByName_.ContainsKey(row.Name))
            {
                Trace.WriteLine(string.Format("Table \"{0:s}\": duplicated row Name {1:d}", name_, row.Id));
                rowsById_.Remove(rowsByName_[row.Name].Id);
                rowsByName_.Remove(row.Name);
            }

            rowsById_.Add(row.Id, row);
            rowsByName_.Add(row.Name, row);
            // Hands the table's current memory model to the row; the MemoryModel setter also
            // pushes a later model to rows already added.
            row.MemoryModel = memoryModel_;
            row.ParentTable = this;
            return row;
        }

        /// <summary>
        /// Converts a model row into a MeterRow. A SubField row gets one subfield per map entry;
        /// any other type gets a single "Value" subfield covering all its bits, so a 4-byte row
        /// yields BitLen 32.
        /// </summary>
        public MeterRow AddRow(Row row)
        {
            MeterRow target_row = new MeterRow(row.index);
            target_row.Name = row.Name;
            target_row.ByteLen = row.ByteLen;
            target_row.Description = row.Description_ENG;
            target_row.IsOptional = row.Optional;
            target_row.Type = EnumHelper.ModelDataType2MemoryModelDataType(row.DataType);

            if (row.DataType == enDataType.SubField)
            {
                row.SubFieldMap.MoveFirst();
                string aKey;
                SubField aSubField;

                // The map is walked as a cursor: MoveFirst resets it, GetPair reads the current
                // pair and fails at the end, and MoveNext advances it.
                while (row.SubFieldMap.GetPair(out aKey, out aSubField))
                {
                    target_row.AddSubfield(new MeterSubfield(aSubField));
                    row.SubFieldMap.MoveNext();
                }
            }
            else
            {
                MeterSubfield subfield = new MeterSubfield();
                subfield.Name = "Value";
                subfield.BitOffset = 0;
                subfield.BitLen = target_row.ByteLen * 8;
                subfield.ValueDataType = EnumHelper.DataType2ValueDataType(row.DataType);
                target_row.AddSubfield(subfield);
            }

            return AddRow(target_row);
        }

        /// <summary>
        /// Returns null for an unknown ID, while the name overload throws KeyNotFoundException from
        /// the SortedList indexer.
        /// </summary>
        public MeterRow FindRow(int rowId)
        {
            MeterRow aRow = null;
            if (rowsById_.ContainsKey(rowId))
            {
                aRow = rowsById_[rowId];
            }
            return aRow;
        }
        public MeterRow FindRow(string name)
        {
            return rowsByName_[name];
        }

        public MeterMemoryModel MemoryModel
        {
            set
            {
                memoryModel_ = value;
                foreach (MeterRow aRow in rowsById_.Values)
                {
                    aRow.MemoryModel = memoryModel_;
                }
            }
            get
            {
                return memoryModel_;
            }
        }

        public SortedList<int, MeterRow> RowsById
        {
            get { return rowsById_; }
        }
        public SortedList<string, MeterRow> RowsByName
        {
            get { return rowsByName_; }
        }

        public IMeterVersionDb VersionDatabase
        {
            get { return versionDatabase_; }
            set { versionDatabase_ = value; }
        }

        public delegate void WorkOrderStatusChangedHandler(object sender, Dh960WorkOrder wo);

        /// <summary>
        /// True only when the synchronous run leaves the work order in the Completed state.
        /// </summary>
        public bool DoOperationSync(GenericMeterProxy.enOperation op)
        {
            return DoOperationSync(op, false);
        }

        public bool DoOperationSync(GenericMeterProxy.enOperation op, bool markedOnly)
        {
            return DoOperation(op, markedOnly, true).Status == Dh960WorkOrder.enStatus.Completed;
        }

        public Dh960WorkOrder DoOperation(GenericMeterProxy.enOperation op)
        {
            return DoOperation(op, false, false);
        }

        public Dh960WorkOrder DoOperation(GenericMeterProxy.enOperation op, bool markedOnly)
        {
            return DoOperation(op, markedOnly, false);
        }

        public Dh960WorkOrder DoOperation(GenericMeterProxy.enOperation op, bool markedOnly, bool sync)
        {
            MemoryModelOperation operation = new MemoryModelOperation();
            operation.IsSynchronous = sync;
            operation.MarkedOnly = markedOnly;
            operation.OperationCode = op;
            return DoOperation(operation);
        }

        /// <summary>
        /// An empty work order is returned without being sent. Otherwise it is either processed in
        /// place, with the report discarded, or posted and returned at once, so callers of the
        /// asynchronous path follow it through its status and callbacks.
        /// </summary>
        public Dh960WorkOrder DoOperation(MemoryModelOperation op)
        {
            Dh960WorkOrder workOrder = CreateWorkOrder(op);

            // skip empty workorders
            if (workOrder.ItemList.Count == 0)
            {
                return workOrder;
            }

            if (op.IsSynchronous)
            {
                Dh960Report report;
                memoryModel_.MeterProxy.ProcessWorkOrder(workOrder, out report);
            }
            else
            {
                memoryModel_.MeterProxy.PostWorkOrder(workOrder);
            }

            return workOrder;
        }

        public Dh960WorkOrder CreateWorkOrder(GenericMeterProxy.enOperation op)
        {
            return CreateWorkOrder(op, false, false);
        }
        
        public Dh960WorkOrder CreateWorkOrder(GenericMeterProxy.enOperation op, bool markedOnly)
        {
            return CreateWorkOrder(op, markedOnly, false);
        }
        
        public Dh960WorkOrder CreateWorkOrder(GenericMeterProxy.enOperation op, bool markedOnly, bool sync)
        {
            MemoryModelOperation operation = new MemoryModelOperation();
            operation.IsSynchronous = sync;
            operation.MarkedOnly = markedOnly;
            operation.OperationCode = op;
            return CreateWorkOrder(operation);
        }

        /// <summary>
        /// Copies the proxy's address, repeater chain and security level for the operation into a
        /// low-priority work order. It adds one item per row in ascending ID order, taking a row
        /// when it carries the mark for this operation or when MarkedOnly is false. Each item asks
        /// item_QueryVersionDbSupport whether it is supported.
        /// </summary>
        public Dh960WorkOrder CreateWorkOrder(MemoryModelOperation op)
        {
            Dh960WorkOrder workOrder = new Dh960WorkOrder();
            // make the properties of the workorder
            lock (lockThis_)
            {
                workOrder.Type = GenericMeterProxy.Operation2WorkOrderType(op.OperationCode);
                workOrder.OverallSecurityLevel = memoryModel_.MeterProxy.GetOperationSecurityLevel(op.OperationCode);
                workOrder.TargetAddress.HexString = memoryModel_.MeterProxy.AbsoluteAddress.HexString;
                workOrder.RepeaterChain = memoryModel_.MeterProxy.RepeaterChain;
                workOrder.Priority = Dh960WorkOrder.enPriority.Low;
                // The fail and success callbacks of the operation are registered for the Failed
                // and Completed statuses.
                workOrder.AddCallBack(Dh960WorkOrder.enStatus.Failed, op.FailCallback);
                workOrder.AddCallBack(Dh960WorkOrder.enStatus.Completed, op.SuccessCallback);

                foreach (MeterRow aRow in rowsById_.Values)
                {
                    if (aRow.GetOperationMark(op.OperationCode) || op.MarkedOnly == false)
                    {
                        Dh960WorkOrderItem aItem = workOrder.AddItem();
                        aItem.RowId = aRow.Id;
                        aItem.TableId = id_;
                        aItem.ByteLen = aRow.ByteLen;
                        aItem.IsOptional = aRow.IsOptional;
                        // The row's data travels as hex text, so the item gets the row's current
                        // bytes at build time.
                        aItem.RawData.HexString = aRow.RawData.HexString;
                        aItem.AccessMode = aRow.AccessMode;
                        aItem.QueryVersionDbSupport += new EventHandler(item_QueryVersionDbSupport);
                    }
                }
            }

            // skip the empty workorder
            if (workOrder.ItemList.Count == 0)
            {
                return workOrder;
            }

            // Only non-empty work orders are hooked to this table, so empty ones never raise
            // WorkOrderStatusChanged.
            workOrder.StatusChanged += new EventHandler(workOrder_StatusChanged);
            return workOrder;
        }

        void item_QueryVersionDbSupport(object sender, EventArgs e)
        {
            Dh960WorkOrderItem item = sender as Dh960WorkOrderItem;

            if (versionDatabase_ == null)
            {
                item.IsSupportedByCurrentSoftwareVersion = true;
                return;
            }

            item.IsSupportedByCurrentSoftwareVersion = versionDatabase_.RowIsSupported(item.TableId, item.RowId);
        }

        /// <summary>
        /// Forwards every status change to subscribers first. Then, only for a completed read, each
        /// report item with an Ok result has its bytes written back into the row found in the
        /// memory model by table and row ID.
        /// </summary>
        void workOrder_StatusChanged(object sender, EventArgs e)
        {
            Dh960WorkOrder workOrder = sender as Dh960WorkOrder;
            if (WorkOrderStatusChanged != null)
            {
                WorkOrderStatusChanged(this, workOrder);
            }

            // update the table data on read
            if (workOrder.Status == Dh960WorkOrder.enStatus.Completed && workOrder.Type == Dh960WorkOrder.enType.Read)
            {
                foreach (Dh960ReportItem aItem in workOrder.Report.ItemList)
                {
                    if (aItem.Result == Dh960Report.enReportResult.Ok)
                    {
                        this.memoryModel_.FindRow(aItem.TableId, aItem.RowId).RawData.HexString = aItem.RawData.HexString;
                    }
                }
            }                
        }

        /// <summary>
        /// Clears the mark for one operation only; the overload below clears every operation mark
        /// on every row.
        /// </summary>
        public void ClearMarks(GenericMeterProxy.enOperation op)
        {
            foreach (MeterRow aRow in rowsById_.Values)
            {
                aRow.SetOperationMark(op, false);
            }
        }

        public void ClearMarks()
        {
            foreach (MeterRow aRow in rowsById_.Values)
            {
                aRow.ClearOperationMarks();
            }
        }

        /// <summary>
        /// The result is always true once Save returns.
        /// </summary>
        public bool SaveToScenario(string fileName)
        {
            ObvoFen.Scenario.Scenario scenario = new ObvoFen.Scenario.Scenario();
            SaveToScenario(scenario);
            scenario.Save(fileName);
            return true;
        }

        /// <summary>
        /// Appends one WriteCommand statement per row in ascending ID order, using the row name as
        /// the comment so the file stays readable.
        /// </summary>
        public void SaveToScenario(ObvoFen.Scenario.Scenario scenario)
        {
            foreach (MeterRow aRow in rowsById_.Values)
            {
                ScenarioStatement aStatement = new ScenarioStatement(ScenarioStatement.enStatementType.WriteCommand);
                aStatement.Comment = aRow.Name;
                aStatement.RawData = aRow.RawData;
                aStatement.RowId = aRow.Id;
                aStatement.TableId = Id;
                scenario.Rows.Add(aStatement);
            }
        }

        public bool LoadFromScenario(string fileName)
        {
            ObvoFen.Scenario.Scenario scenario = new ObvoFen.Scenario.Scenario();
            if (!scenario.Load(fileName))
            {
                return false;
            }
            return LoadFromScenario(scenario);
        }

        /// <summary>
        /// Applies only write statements whose table ID is this table's and whose row ID exists
        /// here. A size mismatch stops the load with false; rows applied before it keep their new
        /// data, and OnScenarioLoaded is not raised.
        /// </summary>
        public bool LoadFromScenario(ObvoFen.Scenario.Scenario scenario)
        {
            foreach (ScenarioStatement aStatement in scenario.Rows)
            {
                // skip if it is not the write command
                if (aStatement.Type != ScenarioStatement.enStatementType.WriteCommand)
                {
                    continue;
                }

                // skip if it has different table ID
                if (aStatement.TableId != this.Id)
                {
                    continue;
                }

                // skip if row ID does not match
                if (rowsById_.ContainsKey(aStatement.RowId) == false)
                {
                    continue;
                }

                // verify the size
                MeterRow row = rowsById_[aStatement.RowId];

                if (row.RawData.ByteLen != aStatement.RawData.ByteLen)
                {
                    // the sizes is different, this is abnormal
                    return false;
                }

                // apply the data from the scenario
                row.RawData.HexString = aStatement.RawData.HexString;
            }
            
            // raise event
            if (OnScenarioLoaded != null)
            {
                OnScenarioLoaded(this, new EventArgs());
            }

            return true;
        }
        /// <summary>
        /// Generates the proper table name for the specified table ID
        /// </summary>
        /// <param name="tableId">ID of the table</param>
        /// <returns>The name of the table</returns>
        public static string GetTableName(int tableId)
        {
            // Pads the ID to at least three digits, so 5 gives "Tab005" and 1234 gives "Tab1234".
            return string.Format("Tab{0:d03}", tableId);
        }
    }
}
