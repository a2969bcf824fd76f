namespace LanraVik
{
    /// <summary>
    /// A channel of a node: its address, name and datatype, and the port it belongs to.
    /// </summary>
    public class NodeValue
    {
        public NodeValue(uint address, string name, string unit, int min, int max,
                         NodePort nodePort = null, ZalneriaDatatype datatype = null, ReadWriteInfo readWriteInfo = null)
        {
            Address = address;
            Name = name;
            Port = nodePort;
            Datatype = datatype;
        }

        public uint Address { get; set; }

        public string Name { get; }

        public ZalneriaDatatype Datatype { get; }

        public NodePort Port { get; set; }
    }
}
