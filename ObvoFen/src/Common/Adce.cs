/*
 * Holds a 12-character hex address string and checks it on each Value assignment. The base setter
 * stores the string and then calls Validate. Validate needs exactly 12 characters that RawData
 * parses into 6 bytes. Static helpers classify a RawData by its first byte and its later bytes.
 */
namespace ObvoFen.Common
{
    public class Adce : CheckedRawData
    {
        #region Constructors

        /// <summary>
        /// Create a Adbr without a valid adce value.
        /// </summary>
        public Adce()
        {
            this.len_ = 12;
        }

        /// <summary>
        /// Create an Adbr with valid ADCE
        /// </summary>
        /// <param name="adce"> Adce expressed as 6byte string 
        /// ex: "001021001a2b" </param>
        public Adce(string adce)
        {
            this.len_ = 12;
            this.Value = adce;
        }
        #endregion

        #region Validation
        protected override bool Validate(string value)
        {
            if(value.Length != len_)
            {
                ErrorMessage = string.Format("Address must be {0:d} characters long", len_);
                return false;
            }
            
            // RawData ignores a string it cannot parse as hex and stays at zero bytes. For
            // example, "00102G001a2b" gives ByteLen 0, so it fails here.
            RawData rd = new RawData(value_);
            bool isOk = (rd.ByteLen * 2) == len_;

            if(isOk)
            {
                ErrorMessage = "";
            }
            else
            {
                ErrorMessage = "Address contains invalid characters";
            }

            return isOk;
        }
        #endregion

        #region Test
        public static bool IsBroadcast(string address)
        {
            // The match is exact and case-sensitive. RawData.HexString produces uppercase digits,
            // so the RawData overload matches this form.
            return address == "03FFFFFFFFFF";
        }

        public static bool IsBroadcast(RawData address)
        {
            return IsBroadcast(address.HexString);
        }

        public static bool IsMulticast(string address)
        {
            return IsMulticast(new RawData(address));
        }

        /// <summary>
        /// Returns true when byte 0 is 3 and any byte from index 1 onward is 0xFF, so the broadcast
        /// address passes too. Index 0 is the first hex pair of the string.
        /// </summary>
        public static bool IsMulticast(RawData address)
        {
            if(IsAdbr(address) == false) return false;
            for(int i = 1; i < address.ByteLen; i++)
            {
                if(address[i] == 0xFF) return true;
            }
            
            return false;
        }

        public static bool IsAdbr(RawData address)
        {
            return address[0] == 3;
        }
        #endregion
    }
}
