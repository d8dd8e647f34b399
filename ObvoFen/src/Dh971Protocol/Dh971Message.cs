/*
 * Holds a Dh971 message as a one-byte id plus an untyped ArrayList of data, which can be replaced
 * entirely through Data.
 */
using System.Collections;
namespace ObvoFen.Dh971Protocol
{
    public class Dh971Message
    {
        protected ArrayList data_ = new ArrayList();
        protected byte id_;

        public ArrayList Data
        {
            get { return data_; }
            set { data_ = value; }
        }
        public byte Id
        {
            get { return id_; }
            set { id_ = value; }
        }
    }
}
