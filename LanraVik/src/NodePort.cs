namespace LanraVik
{
    /// <summary>
    /// A port of a node: its datatype and the address range of its channels.
    /// </summary>
    public class NodePort
    {
        public ZalneriaDatatype DataType { get; set; }

        public AddressRange AddressRange { get; set; }
    }
}
