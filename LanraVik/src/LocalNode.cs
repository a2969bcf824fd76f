namespace LanraVik
{
    /// <summary>
    /// The node of this process, made by ZalneriaWrapper.CreateNode.
    /// </summary>
    public class LocalNode
    {
        private static LocalNode instance = null;

        private string mType;

        private LocalNode(uint uniqueId, string type)
        {
            UniqueID = uniqueId;
            mType = type;
        }

        internal static void Create(uint uniqueId, string type)
        {
            instance = new LocalNode(uniqueId, type);
        }

        public static LocalNode GetInstance()
        {
            return instance;
        }

        public uint UniqueID { get; }

        /// <summary>
        /// Gets the character that stands for the node's type in log lines.
        /// </summary>
        public char getLoggingTypeChar()
        {
            return mType[0];
        }
    }
}
