/*
 * Exposes five flags of a security register as booleans over the low bits of the inherited
 * rawData_. Bits 1 and 2 mean enabled when set. Bits 0, 3 and 4 are inverted: a clear bit means
 * enabled, and each of their setters writes the negated value.
 */
using System;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// Data structure for security register
    /// </summary>
    public class MibSecurityFlags : MibBase
    {
        /// <summary>
        /// Creates an instance for a MIB security Flags
        /// </summary>
        public MibSecurityFlags()
            : base(1, enType.SecurityFlags, 9)
        {
        }

        #region Properties
		/// <summary>
		/// Writing true clears bit 0, and reading returns true while the bit stays 0.
		/// </summary>
		public bool ProvisionalKeyEnabled 
		{ 
			get
			{
				return !rawData_.GetBitValue(0);
			} 
			set
			{
				rawData_.SetBitValue(0, !value);
			}
		}

		public bool ProtectionEnabled 
		{ 
			get
			{
				return rawData_.GetBitValue(1);
			}
			set
			{
				rawData_.SetBitValue(1, value);
			}
		}

		public bool RemoteOpticalPortAccessEnabled 
		{ 
			get
			{
				return rawData_.GetBitValue(2);
			}
			set
			{
				rawData_.SetBitValue(2, value);
			}
		}

		public bool PowerLineAccessEnabled 
		{ 
			get
			{
				return !rawData_.GetBitValue(3);
			}
			set
			{
				rawData_.SetBitValue(3, !value);
			}
		}

		public bool OpticalCommunicationEnabled
		{ 
			get
			{
				return !rawData_.GetBitValue(4);
			}
			set
			{
				rawData_.SetBitValue(4, !value);
			}
		}

        #endregion
    }
}
