/*
 * Emulates a meter's internal memory in a 0xFFFF-byte array addressed by hexadecimal offset
 * strings. Write and Read both raise an event before the memory changes or the result is returned,
 * so handlers can rewrite the bytes or cancel the access. Write stores the bytes after its
 * handlers run. Read copies a chunk out, passes it to its handlers, returns it as hex and stores
 * it back.
 */
using System;
using ObvoFen.Common;


namespace ObvoFen.ZveiDeviceEmulation
{
    class MeterDevice_GenericMemory : IMeterInternalDevice
    {
        private event MemoryAccessEventHandler OnReadRequest;
        private event MemoryAccessEventHandler OnWriteRequest;

        /// <summary>
        /// 0xFFFF is 65535 bytes, so offsets 0 to 0xFFFE hold data; both access methods bound their
        /// offsets against this length.
        /// </summary>
        private byte[] memory_ = new byte[0xFFFF];

        private MeterDevice_GenericMemory()
        {
        }

        public MeterDevice_GenericMemory(enCeInternalDevice id)
        {
            ((IMeterInternalDevice)this).Id = id;
        }

        event MemoryAccessEventHandler IMeterInternalDevice.OnReadRequest
        {
            add{ OnReadRequest += value;}
            remove { OnReadRequest -= value; }
        }

        event MemoryAccessEventHandler IMeterInternalDevice.OnWriteRequest
        {
            add { OnWriteRequest += value; }
            remove { OnWriteRequest -= value; }
        }


        bool IMeterInternalDevice.Write(string address, string data)
        {
            // The address is read as hex, so "1A" gives offset 26; a non-hex string makes
            // Int32.Parse throw rather than return false.
            int memoryOffset = Int32.Parse(address, System.Globalization.NumberStyles.HexNumber);
            if (memoryOffset < 0 || memoryOffset > this.memory_.Length)
                return false;

            MemoryAccessRequestArgs args = new MemoryAccessRequestArgs();
            args.Address = memoryOffset;
            args.Cancel = false;
            args.Data = new RawData(data);
            args.DevId = ((IMeterInternalDevice)this).Id;

            // let clients intercept buffer
            if (OnWriteRequest != null)
                OnWriteRequest(this, args);

            // A handler may cancel the write or replace args.Data, so the size check that follows
            // tests the handler's bytes, not the caller's.
            if (args.Cancel)
                return false;

            if (args.Data.ByteLen > this.memory_.Length - memoryOffset)
                return false;

            for (int i = 0; (i < args.Data.ByteLen) && (i <= UInt16.MaxValue); i++)
            {
                this.memory_[memoryOffset + i] = args.Data[i];
            }

            return true;
        }

        bool IMeterInternalDevice.Read(string address, int len, out string data)
        {
            int memoryOffset = Int32.Parse(address, System.Globalization.NumberStyles.HexNumber);
            // Example: address "FFF0" with len 16 gives 65520, which is more than 65535 - 16 =
            // 65519, so the read is refused.
            if (memoryOffset < 0 || len < 0 || memoryOffset > this.memory_.Length - len)
            {
                data = null;
                return false;
            }

            byte[] chunk = new byte[len];

            Array.Copy(this.memory_, memoryOffset, chunk, 0, len);

            MemoryAccessRequestArgs args = new MemoryAccessRequestArgs();
            args.Address = memoryOffset;
            args.Cancel = false;
            args.Data = new RawData(chunk);
            args.DevId = ((IMeterInternalDevice)this).Id;
            
            // let clients intercept buffer
            if (OnReadRequest != null)
                OnReadRequest(this, args);

            if (args.Cancel)
            {
                data = null;
                return false;
            }

            data = args.Data.HexString;
            // Handler changes to the data are also written back into memory, so later reads see
            // them; a shorter buffer is written back only as far as it goes.
            Array.Copy(args.Data.ByteArray, 0, this.memory_, memoryOffset, Math.Min(len, args.Data.ByteLen));
            return true;
            
        }

        /// <summary>
        /// Set by the public constructor and copied into each event's DevId so handlers can tell
        /// devices apart.
        /// </summary>
        enCeInternalDevice IMeterInternalDevice.Id
        {
            get;
            set;
        }
    }
}
