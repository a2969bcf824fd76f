/*
 * Wraps a single access byte and maps it to and from ReadWriteType: 0 is read-only, 1 is
 * write-only, and every other value counts as read/write.
 */
using System;

namespace LanraVik
{
    public enum ReadWriteType : uint { ReadOnly, WriteOnly, ReadWrite }

    /// <summary>
    /// This class encapsulates flags used for indicating read and/or write access permissions.
    /// </summary>
    public class ReadWriteInfo
    {
        /// <summary>
        /// The byte constructor stores any value as given, while the enum setter and enum
        /// constructor only ever write 0, 1 or 2.
        /// </summary>
        public Byte RW;

        public ReadWriteType ReadWriteType
        {
            get
            {

                /* represents the 'return' in switch */
                if (RW == 0)
                    return ReadWriteType.ReadOnly;
                else if (RW == 1)
                    return ReadWriteType.WriteOnly;
                else
                    return ReadWriteType.ReadWrite;

            }

            set
            {
                if (value == ReadWriteType.ReadOnly)
                    RW = 0;
                else if (value == ReadWriteType.WriteOnly)
                    RW = 1;
                else
                    RW = 2;

            }
        }

        public ReadWriteInfo()
        {
            RW = 0;
        }

        public ReadWriteInfo(Byte rw)
        {
            RW = rw;
        }

        public ReadWriteInfo(ReadWriteType rw)
        {
            if (rw == ReadWriteType.ReadOnly)
                RW = 0;
            else if (rw == ReadWriteType.WriteOnly)
                RW = 1;
            else
                RW = 2;
        }

        /// <summary>
        /// Unlike the enum getter, values above 2 are shown as their number, so RW 5 reads as
        /// ReadWrite but prints "5".
        /// </summary>
        public override string ToString()
        {
            if (RW == 0)
                return "Read Only";
            else if (RW == 1)
                return "Write Only";
            else if (RW == 2)
                return "Read / Write";
            else
                return RW.ToString();
        }
    }
}
