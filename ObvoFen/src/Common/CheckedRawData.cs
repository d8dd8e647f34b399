using System.ComponentModel;

namespace ObvoFen.Common
{
    /// <summary>
    /// This holds a string value and re-runs Validate each time it is set. Subclasses set len_ and
    /// the validation rules.
    /// </summary>
    public class CheckedRawData : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Is the stored value valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid_;
            }
            private set
            {
                isValid_ = value;
                NotifyPropertyChanged("IsValid");
                if(isValid_)
                {
                    System.Console.WriteLine("Key " + value_ + " is valid");
                }
                else
                {
                    System.Console.WriteLine("Key " + value_ + " is INVALID");
                }
            }
        }

        /// <summary>
        /// Get/Set hexadecimal address set of the GMA.
        /// </summary>
        public string Value
        {
            get
            {
                return value_;
            } 

            set
            {
                value_ = value;
                // IsValid is raised on every set, even when nothing changed, and each set writes
                // to the console.
                IsValid = Validate(value_);
            } 
        }

        /// <summary>
        /// Human readable error message to be displayed when the address is not is correct format.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return errorMessage_;
            }

            protected set
            {
                errorMessage_ = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fix the length of the content to make it match the length set in the CheckedRawData constructor.
        /// Ex: if length was set to 6, a content of "123214" will become 000000123214.
        /// If the content is already valid, nothing will happen.
        /// </summary>
        public virtual void FixErrors()
        {
            if(IsValid == false)
            {
                // len_ counts hex characters, and a byte takes two, so a len_ of 12 gives a 6-byte
                // buffer.
                RawData rd = new RawData(len_/2);
                // The string, padded with leading zeros, goes through the HexString setter. An
                // unparsable string is ignored, and Value then becomes the buffer as it was.
                rd.HexString = (Value ?? "").PadLeft(len_, '0');
                Value = rd.HexString;
            }
        }

        protected virtual bool Validate(string value)
        {
            //the crude validation is done through the constructor
            //override this function to change the default behavior
            return true;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Data Members
        //stored value and length
        protected string value_;
        protected int len_;

        //verification
        protected bool isValid_;
        protected string errorMessage_;
        #endregion
    }
}
