/*
 * Holds a comma-separated list of entries as a CheckedRawData value, where each entry must parse
 * as a RawData exactly 6 bytes long. Validate accepts null or empty text. Otherwise it removes
 * spaces, skips empty entries, and rejects the whole chain if any entry has the wrong length or
 * fails to parse. FixErrors can only clear an invalid value. IsEqual compares two parsed chains
 * position by position through their hex strings.
 */
#region

using System;
using System.Collections.Generic;        
using System.Runtime.CompilerServices;
using System.Linq;

#endregion

namespace ObvoFen.Common
{
    public class RepeaterChain: CheckedRawData
    {
        public RepeaterChain(): base()
        {
            len_                        = 0;
        }

        public RepeaterChain(String chain): base()
        {
            len_                        = 0;
            Value                       = chain;
        }

        protected override bool Validate(string value)
        {
            bool    result  = true;
            RawData rwData;

            // RepeaterList could be empty
            if (value == null || value == "")
            {
                return true;
            }

            try
            {
                // value_ receives the space-stripped text before any entry is checked.
                value_ = value.Replace(" ", "");
                string[] temp = value_.Split(',');
                // Empty pieces, such as those produced by "a,,b" or a trailing comma, are ignored
                // and do not make the chain invalid.
                IEnumerable<string> reps = temp.Where(x => (x != ""));
     
                foreach (string rep in reps)
                {
                    rwData = new RawData(rep);
                    // The &= keeps the result false once any entry has the wrong byte length.
                    result &= (rwData.ByteLen == 6);
                }
            }
            catch
            {
                // Any exception raised while parsing an entry into RawData marks the chain
                // invalid.
                result = false;
            }

            return result;

        }

        public override void FixErrors()
        {
            // no possible fix for erros, clear string
            if (!IsValid)
            {
                Value    = "";
            }            
        }
        
        public static bool IsEqual(List<RawData> chain1, List<RawData> chain2)
        {
            // A null on either side gives false, even when both chains are null.
            if (chain1 == null)
                return false;

            if (chain2 == null)
                return false;

            if (chain1.Count != chain2.Count)
                return false;

            for (int index = 0; index < chain1.Count; index++)
            {
                // The comparison is ordered, so the same entries in a different order are not
                // equal.
                if (chain1[index].HexString != chain2[index].HexString)
                    return false;
            }

            return true;
        }

    }
}
