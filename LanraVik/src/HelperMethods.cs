using System;
using System.Runtime.InteropServices;

namespace LanraVik
{
    public static class HelperMethods
    {
        /// <summary>
        /// Reads the values in a buffer laid out as LocalNodeValue.ConvertValueToSendDataByteArray writes them:
        /// a string as one string (two bytes a character, high byte first), integers and floats big-endian.
        /// </summary>
        public static object[] PointerToArray(int length, IntPtr buffer, ZalneriaDatatype datatype)
        {
            byte[] bytes = new byte[length];
            if (length > 0)
                Marshal.Copy(buffer, bytes, 0, length);

            if (datatype.NrOfBits == 0)
            {
                char[] chars = new char[length / 2];
                for (int i = 0; i < chars.Length; i++)
                    chars[i] = (char)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
                return new object[] { new string(chars) };
            }

            int size = datatype.NrOfBytes;
            object[] values = new object[length / size];
            for (int i = 0; i < values.Length; i++)
            {
                byte[] value = new byte[size];
                Array.Copy(bytes, i * size, value, 0, size);
                Array.Reverse(value);
                if (datatype.IsFloat)
                    values[i] = BitConverter.ToSingle(value, 0);
                else if (size == 1)
                    values[i] = datatype.IsSigned ? (int)(sbyte)value[0] : value[0];
                else if (size == 2)
                    values[i] = datatype.IsSigned ? BitConverter.ToInt16(value, 0) : (int)BitConverter.ToUInt16(value, 0);
                else
                    values[i] = BitConverter.ToInt32(value, 0);
            }
            return values;
        }

        /// <summary>
        /// Gets the uint that a native int written into memory holds.
        /// </summary>
        public static uint ByteArrayToUInt32(byte[] bytes)
        {
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
