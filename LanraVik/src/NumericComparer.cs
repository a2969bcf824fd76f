using System;
using System.Collections;

namespace LanraVik
{
    /// <summary>
    /// This class is an implementation of the 'IComparer' interface.
    /// </summary>
    public class NumericComparer : IComparer
    {
        public NumericComparer()
        {
        }

        // Only use on string type input.
        public int Compare(Object x, Object y)
        {
            if((x is string || x == null) && (y is string || y == null))
            {
                return StringLogicalComparer.Compare((string)x, (string)y);
            }
            else
                return -1;
        }
    }

}
