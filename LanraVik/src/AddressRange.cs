/*
 * Holds a port number and an inclusive start-to-stop channel span with value semantics: ==, !=,
 * Equals and GetHashCode all work on the three fields, so two separately built ranges with the
 * same values count as equal.
 */
namespace LanraVik
{
    public class AddressRange
    {
        public ushort Port;
        public uint StartChannel;
        public uint StopChannel;

        public AddressRange()
        {
            Port = 0;
            StartChannel = 0;
            StopChannel = 0;
        }

        public AddressRange(ushort _port, uint _startChannel, uint _stopChannel)
        {
            Port = _port;
            StartChannel = _startChannel;
            StopChannel = _stopChannel;
        }
        /// <summary>
        /// Int overload where -1 means unset: a start of -1 becomes 0, and a stop of -1 takes the
        /// already normalised start, so (3, -1, -1) gives channels 0..0 and (3, 5, -1) gives 5..5.
        /// </summary>
        public AddressRange(int _port, int _startChannel, int _stopChannel)
        {
            Port = (ushort) _port;
            if (_startChannel == -1)
                _startChannel = 0;
            StartChannel = (uint) _startChannel;
            if(_stopChannel == -1)
                _stopChannel = _startChannel;
            StopChannel = (uint) _stopChannel;
        }

        public uint NrOfChannels
        {
            // Both ends count, so channels 10..12 give 12 - 10 + 1 = 3.
            get { return (StopChannel - StartChannel + 1); }
        }

        public static bool operator ==(AddressRange a, AddressRange b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Port == b.Port && a.StartChannel == b.StartChannel && a.StopChannel == b.StopChannel;
        }
        public static bool operator !=(AddressRange a, AddressRange b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            // Uses the same fields as ==, so equal ranges hash alike; shifting the stop hash by 16
            // bits keeps 1..2 and 2..1 from producing the same XOR.
            return Port ^ StartChannel.GetHashCode() ^ (StopChannel.GetHashCode() << 16);
        }
        public override bool Equals(object obj)
        {
            try
            {
                // A non-AddressRange argument makes the cast throw, and the catch turns that into
                // false.
                return (this == (AddressRange)obj);
            }
            catch
            {
                return false;
            }
        }
    }
}
