/*
 * Models a protocol value type as bit width, signedness, a float flag and pressure and fade flags,
 * and packs them into one byte and back. An object comes from a kind enum, from an explicit width
 * and sign, or from an already packed byte. The Datatype property produces the packed byte that
 * ZalneriaWrapper hands to the native port and channel calls.
 */
using System;

namespace LanraVik
{
    public class ZalneriaDatatype
    {
        private int mNrOfBits; // max 64
        private bool mIsSigned;
        private bool mIsFloat;
        private bool mHasPressure;
        private bool mIsFade;

        /// <summary>
        /// Creates an ZalneriaDatatype object
        /// </summary>
        /// <param name="type"></param>
        /// <param name="hasPressure"></param>
        /// <param name="isFade"></param>
        public ZalneriaDatatype(ZalneriaDatatypeKind type, bool hasPressure = false, bool isFade = false)
        {
            mHasPressure = hasPressure;
            mIsFade = isFade;
            // Defaults are a 32-bit signed integer, so Int32Signed and any unlisted kind keep
            // them, and each case changes only what differs.
            mNrOfBits = 32;
            mIsSigned = true;
            mIsFloat = false;

            switch (type)
            {
                case ZalneriaDatatypeKind.Float:
                    mIsFloat = true;
                    break;
                case ZalneriaDatatypeKind.Int16Signed:
                    mNrOfBits = 16;
                    break;
                case ZalneriaDatatypeKind.Int16Unsigned:
                    mNrOfBits = 16;
                    mIsSigned = false;
                    break;
                case ZalneriaDatatypeKind.Int32Signed:
                    mNrOfBits = 32;
                    break;
                case ZalneriaDatatypeKind.Int32Unsigned:
                    mNrOfBits = 32;
                    mIsSigned = false;
                    break;
                case ZalneriaDatatypeKind.Int8Signed:
                    mNrOfBits = 8;
                    break;
                case ZalneriaDatatypeKind.Int8Unsigned:
                    mNrOfBits = 8;
                    mIsSigned = false;
                    break;
                case ZalneriaDatatypeKind.String:
                    // String has no fixed width, so NrOfBytes is 0 as well.
                    mNrOfBits = 0;
                    mIsSigned = false;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Creates an ZalneriaDatatype object
        /// </summary>
        /// <param name="datatypeNrOfBits"></param>
        /// <param name="datatypeIsSigned"></param>
        /// <param name="hasPressure"></param>
        /// <param name="isFade"></param>
        public ZalneriaDatatype(int datatypeNrOfBits, bool datatypeIsSigned, bool hasPressure = false, bool isFade = false)
        {
            // mIsFloat is never set here and stays false, so this constructor only describes
            // integer types.
            mNrOfBits = datatypeNrOfBits;
            mIsSigned = datatypeIsSigned;
            mHasPressure = hasPressure;
            mIsFade = isFade;
        }
        /// <summary>
        /// Creates an ZalneriaDatatype object
        /// </summary>
        /// <param name="datatype"></param>
        public ZalneriaDatatype(byte datatype)
        {
            // Byte layout, mirrored by Datatype: bit 0 signed, bit 2 fade, bit 3 pressure, bits
            // 4-6 width/8, bit 7 float; shifting right once and masking 0x38 yields the width
            // directly, e.g. 0x21 gives 0x10 = 16 bits, signed.
            mNrOfBits = (datatype >> 1) & (0x38);
            mIsSigned = (datatype & (0x01)) != 0 ? true : false;
            mIsFloat = (datatype >> 7 & (0x01)) != 0 ? true : false;

            mIsFade = (datatype >> 2 & (0x01)) == 1 ? true : false;
            mHasPressure = (datatype >> 3 & (0x01)) == 1 ? true : false;
            // A float byte reports 32 bits whatever its width field holds.
            if (mIsFloat)
                mNrOfBits = 32;
        }

        /// <summary>
        /// Gets the number of bits of a datatype
        /// </summary>
        public int NrOfBits
        {
            get { return mNrOfBits; } 
            set { mNrOfBits = value; }
        }
        /// <summary>
        /// Gets the number of bytes of a datatype
        /// </summary>
        public int NrOfBytes
        {
            // Integer division: 8, 16 and 32 bits give 1, 2 and 4 bytes.
            get { return mNrOfBits / 8; }
        }
        /// <summary>
        /// Gets if the datatype is signed
        /// </summary>
        public bool IsSigned
        {
            get { return mIsSigned; }
        }
        /// <summary>
        /// Gets if the datatype is floating point
        /// </summary>
        public bool IsFloat
        {
            get { return mIsFloat; }
        }
        /// <summary>
        /// Gets the internal represenation of the datatype
        /// </summary>
        public byte Datatype
        {
            get
            {
                // Inverse of the byte constructor: Int16Signed packs to (16 << 1) | 1 = 0x21, and
                // Float to 64 | 1 | 128 = 0xC1; Convert.ToByte throws OverflowException for a
                // width outside 0..255.
                byte dt = (byte)((Convert.ToByte(mNrOfBits) << 1) | Convert.ToByte(mIsSigned) | (Convert.ToByte(mIsFloat) << 7) | Convert.ToByte(mIsFade) << 2 | (Convert.ToByte(mHasPressure) << 3));
                return dt;
            }
        }
        public override string ToString()
        {
            string x = "";
            // The float flag is not printed, so a Float shows as "32 Bit Signed".
            x = this.mNrOfBits.ToString() + " Bit ";
            if (mIsSigned)
                x += "Signed";
            else
                x += "Unsigned";

            return x;
        }
    }

    public static class ZalneriaDatatypeKindHelper
    {
        /// <summary>
        /// Extension method, so a kind converts with kind.ToDatatype().
        /// </summary>
        public static ZalneriaDatatype ToDatatype(this ZalneriaDatatypeKind kind, bool hasPressure = false, bool isFade = false)
        {
            return new ZalneriaDatatype(kind, hasPressure, isFade);
        }
    }
}
