using System;

namespace ObvoFen.Common
{
    /// <summary>
    /// A hex key whose required length depends on its type: 24 characters for Evvanix, 32
    /// otherwise.
    /// </summary>
    public class AuthenticationKey: CheckedRawData
    {
        public enum enType
        {
            Evvanix, Valbeza
        }

        protected enType type_;

        public AuthenticationKey(AuthenticationKey key)
        {
            Type = key.Type;
            Value = key.Value;
        }

        public AuthenticationKey(enType type)
        {
            Type = type;
        }

        public AuthenticationKey(enType type, string value)
        {
            Type = type;
            Value = value;
        }

        public enType Type
        {
            get { return type_; }
            set { 
                type_ = value;
                // Changing the type changes the required length, but an already stored value is
                // not checked again.
                len_ = (value == enType.Evvanix) ? 24 : 32;
            }
        }

        protected override bool Validate(string value)
        {
            if (value.Length != len_)
            {
                ErrorMessage = string.Format("Key must be {0:d} characters long", len_);
                return false;
            }

            RawData rd = new RawData(value_);

            // The key passes only if every character parsed as hex, so the byte count times two
            // equals the required length.
            bool result = (rd.ByteLen * 2 == len_);
            if (result)
                ErrorMessage = "";
            else
                ErrorMessage = "Key contains invalid characters";

            return result;

        }

        /// <summary>
        /// Pads with zeros and cuts to the length of the key type, e.g. a Valbeza key "AB" becomes
        /// "AB" plus 30 zeros.
        /// </summary>
        public void FixLenghtErrors()
        {
            Value = Value + new string('0', len_);
            Value = Value.Substring(0, len_);
        }
    }
}
