/*
 * Models node values held locally and turns them into byte buffers for ZalneriaWrapper. The
 * abstract base encodes an object according to the datatype's kind and float flag, then writes it
 * at the value's address on its port. The subclasses keep the value as an int, as float bits
 * reinterpreted as an int, or as a string, and each int setter records the write through
 * LoggingConnector. The string subclass also has a wildcard write path that encodes only kind 0.
 */
using System;
using System.Text;

namespace LanraVik
{
    public abstract class LocalNodeValue : NodeValue
    {
        protected int mValue;

        public abstract int Value
        {
            get;
            set;
        }

        public LocalNodeValue(string name, string unit, int min, int max,
                              NodePort nodePort = null, ZalneriaDatatype datatype = null, ReadWriteInfo readWriteInfo = null)
            : base(UInt32.MaxValue, name, unit, min, max, nodePort, datatype, readWriteInfo)
        {
            // A datatype with any nonzero bit count is rejected with NotImplementedException; a
            // null datatype is accepted.
            if (datatype != null)
                if (datatype.NrOfBits != 0)
                    throw new NotImplementedException("Only string supported until now (OverwriteDatatype)");
        }

        /// <summary>
        /// Picks the layout from Datatype shifted right by one. Kind 0 gives two bytes per
        /// character, high byte first, so "Ab" becomes 00 41 00 62. Kinds 8 and 16 fill the front
        /// of a four-byte buffer big-endian, so 0x1234 becomes 12 34 00 00. Kind 32 reverses
        /// BitConverter's host-order bytes, and any other kind returns four zero bytes. If IsFloat
        /// is set, the result is replaced with the reversed bytes of the value as a single.
        /// </summary>
        public static byte[] ConvertValueToSendDataByteArray(ZalneriaDatatype datatype, Object value)
        {
            byte[] newValue = new byte[4];

            switch (datatype.Datatype >> 1)
            {
                case 0:
                    string s = value.ToString();
                    newValue = new byte[s.Length * 2];
                    int j = 0;
                    for (int i = 0; i < newValue.Length; i = i + 2)
                    {
                        newValue[i] = (Byte)((s[j] >> 8) & 0xff);
                        newValue[i + 1] = (Byte)(s[j] & 0xff);
                        j++;
                    }
                    break;
                case 8:
                    newValue[0] = (Byte)(Convert.ToInt32(value) & 0xff);
                    break;
                case 16:
                    newValue[0] = (Byte)((Convert.ToInt32(value) >> 8) & 0xff);
                    newValue[1] = (Byte)(Convert.ToInt32(value) & 0xff);
                    break;
                case 32:
                    newValue = BitConverter.GetBytes(Convert.ToInt32(value));
                    Array.Reverse(newValue);
                    break;
            }

            if (datatype.IsFloat)
            {
                newValue = BitConverter.GetBytes(Convert.ToSingle(value));
                Array.Reverse(newValue);
            }
            return newValue;
        }

        public Object ValueSend
        {
            set
            {
                // The value's own datatype takes precedence; the port's datatype is used only when
                // none was given.
                ZalneriaDatatype datatype = this.Datatype;
                if (datatype == null)
                    datatype = Port.DataType;

                byte[] buf = ConvertValueToSendDataByteArray(datatype, value);
                // Any nonzero Datatype is written with a count of 1, while Datatype 0 passes the
                // byte length of the encoded buffer as the count.
                if (datatype.Datatype != 0)
                    ZalneriaWrapper.WriteValuesChanged((ushort)this.Port.AddressRange.Port, this.Address, 1, buf);
                else
                    ZalneriaWrapper.WriteValuesChanged((ushort)this.Port.AddressRange.Port, this.Address, (uint)buf.Length, buf);
            }
        }
        public void LogWrite()
        {
            // GetInstance returns null until the connector has been created, so writes made before
            // then are not logged.
            LoggingConnector log = LoggingConnector.GetInstance();
            if (log != null)
                log.LogUser("Written " + mValue + " to " + this.Name, "ZALNERIA");
        }
    }

    public class LocalNodeValueValue : LocalNodeValue
    {
        public LocalNodeValueValue(string name, string unit,
                                   int min, int max)
            : base(name, unit, min, max)
        {
        }

        public override int Value
        {
            get { return mValue; }
            set
            {
                mValue = value;
                LogWrite();
            }
        }
    }

    public class LocalNodeValueFloat : LocalNodeValue
    {
        private float mValueFloat;

        public LocalNodeValueFloat(string name, string unit,
                                   int min, int max)
            : base(name, unit, min, max)
        {
        }

        public virtual float ValueFloat
        {
            get { return mValueFloat; }
            set { mValueFloat = value; }
        }

        public override int Value
        {
            get
            {
                // The int view is the float's raw bit pattern, not a rounded number: 1.0f reads
                // back as 1065353216 (0x3F800000). The setter reverses this, so a round trip keeps
                // the bits.
                byte[] valuetConvert = System.BitConverter.GetBytes(ValueFloat);
                return System.BitConverter.ToInt32(valuetConvert, 0);
            }
            set
            {
                byte[] valuetConvert = System.BitConverter.GetBytes(value);
                ValueFloat = System.BitConverter.ToSingle(valuetConvert, 0);
                LogWrite();
            }
        }
    }

    public class LocalNodeValueString : LocalNodeValue
    {
        protected string mValueStr;
        /// <summary>
        /// A non-null datatype is always passed to the base, so ValueSend never falls back to the
        /// port's datatype for this value.
        /// </summary>
        public LocalNodeValueString(string name, string unit,
                         int min, int max)
            : base(name, unit, min, max, null, new ZalneriaDatatype(0, false, false, false), null)
        {
        }

        public override int Value
        {
            get { return mValue; }
            set
            {
                mValue = value;
                LogWrite();
            }
        }

        /// <summary>
        /// The string is kept apart from mValue; setting it neither logs nor sends anything.
        /// </summary>
        public virtual string ValueString
        {
            get { return mValueStr; }
            set { mValueStr = value; }
        }
	
	    public Object ValueWildcardString{
		    set{
                byte[] newValue = new byte[4];
			    // Unlike ValueSend, this reads the port's datatype and encodes only kind 0. For
			    // any other kind, the four zero bytes prepared above are sent with a length of 4.
			    switch(this.Port.DataType.Datatype >> 1)
			    {
				    case 0:
					    //value is an Object of type string
					    string s = value.ToString();
					    newValue = new byte[s.Length*2];
					    int j=0;
					    for(int i=0;i< newValue.Length;i=i+2)
					    {
						    newValue[i] = (Byte) ((s[j] >> 8) & 0xff);
						    newValue[i+1] = (Byte) (s[j] & 0xff);
						    j++;
					    }
					    break;	    
			    }

		    ZalneriaWrapper.WriteValuesChangedWildcardString((ushort)this.Port.AddressRange.Port, this.Address, (uint)newValue.Length, newValue);
    		
		    }	    
	    }
    }
}
