/*
 * Serves as the base for items in a memory model. It holds an id, a name, a description, a data
 * type and the last read and write times. Only a change of LastWriteTime raises PropertyChanged,
 * so listeners hear of writes but not of other changes. Name starts as "unknown" and the type
 * starts as Byte.
 */
using System;
using System.ComponentModel;

namespace ObvoFen.MeterProxyLib
{
/// <summary>
/// Summary description for MemoryModelItem.
/// </summary>
public class MemoryModelItem : INotifyPropertyChanged
{

    #region Protected members
        /// <summary>
        /// Both times stay at DateTime.MinValue until they are set.
        /// </summary>
        protected DateTime lastReadTime_;
        protected DateTime lastWriteTime_;
        protected string name_ = "unknown";
        protected string description_ = "";
        protected int id_;

        protected DataType type_ = DataType.Byte;

        #endregion
    #region Costructors
        protected MemoryModelItem()
        {
        }

        protected MemoryModelItem(int id)
        {
            id_ = id;
        }
    #endregion
    #region Properties
    public DateTime LastReadTime { get { return lastReadTime_; } set { lastReadTime_ = value; } }
    /// <summary>
    /// The event is raised on every set, even when the new time equals the old one.
    /// </summary>
    public DateTime LastWriteTime { get { return lastWriteTime_; } set { lastWriteTime_ = value; NotifyPropertyChanged("LastWriteTime"); } }
    public string Name { get { return name_; } set { name_ = value; } }
    public int Id { get { return id_; } set { id_ = value; } }
    public string Description { get { return description_; } set { description_ = value; } }
    public DataType Type { get { return type_; } set { type_ = value; } }
    #endregion
    #region Events
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

    #region Protected mehtods
    /// <summary>
    /// Raises the event only when at least one handler is attached, and does nothing otherwise.
    /// </summary>
    protected void NotifyPropertyChanged(string propertyName)
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    #endregion

    public enum DataType
    {
        Boolean,
        Byte,
        Int16,
        Int32,
        String,
        ByteArray,
        Int16Array,
        Int32Array
    }
}//class
}//namespace
