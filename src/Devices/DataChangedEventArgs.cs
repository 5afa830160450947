/*
 * Event arguments that carry the object that raised the event together with changed data of any
 * type T; the constructor sets both, and they are read-only after that.
 */
#region UsingDirectives
using System;
#endregion
namespace HomeLibrary.Devices
{
    public class DataChangedEventArgs<T> : EventArgs
    {
        public DataChangedEventArgs(Object sender, T data)
        {
            Sender = sender;
            Data = data;
        }
        public Object Sender
        {
            get;
            private set;
        }
        public T Data
        {
            get;
            private set;
        }
    }
}
