/*
 * Holds the status of one emulation layer for display: a name, a description, an error text and an
 * OK flag. Each property setter stores the value and then raises PropertyChanged with that
 * property's name, so anything listening to INotifyPropertyChanged picks up the new value. A
 * setter raises the event even when the value is unchanged, and the backing fields stay null or
 * false until set.
 */
using System.ComponentModel;
using System.Windows;

namespace ObvoFen.DeviceEmulation
{
    public class EmulationLayerInfo : INotifyPropertyChanged
    {
        private string name_;
        private string description_;
        private string errorDescription_;
        private bool isWorking_;

        public string Name 
        { 
            get { return (name_); } 
            set 
            { 
                name_ = value;
                NotifyPropertyChanged("Name");
            } 
        }

        public string Description 
        {
            get { return (description_); }
            set 
            {
                description_ = value;
                NotifyPropertyChanged("Description");
            }  
        }

        public string ErrorDescription 
        {
            get { return (errorDescription_); }
            set 
            {
                errorDescription_ = value;
                NotifyPropertyChanged("ErrorDescription");
            } 
        }
        
        /// <summary>
        /// Backed by isWorking_. The string passed to NotifyPropertyChanged must stay "IsOk", the
        /// public name, or listeners will not match the change to this property.
        /// </summary>
        public bool IsOk 
        {
            get { return (isWorking_); }
            set 
            {
                isWorking_ = value;
                NotifyPropertyChanged("IsOk");
            }  
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscriber PropertyChanged is null and nothing happens. Each setter calls this
        /// after writing its field, so handlers already read the new value.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
