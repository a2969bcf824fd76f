/*
 * Carries a channel's old and new value and whether the change came in from the native side rather
 * than through the Value setter.
 */
using System;

namespace WelviRex
{
    public class ValueSetEventArgs : EventArgs
    {
        public object OldValue
        {
            get;
            set;
        }
        public object Value
        {
            get;
            set;
        }

        public bool ValueChanged
        {
            get
            {
                return this.OldValue != this.Value;
            }
        }

        public bool ChangedExternally
        {
            get;
            set;
        }
    }
}
