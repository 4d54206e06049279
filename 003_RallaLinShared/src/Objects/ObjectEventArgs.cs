/*
 * Event arguments carrying one object, set in the constructor and read-only afterwards.
 */
using System;

namespace RallaLin.Shared.Objects
{
    public class ObjectEventArgs : EventArgs
    {
        public object ObjToSend { get; private set; }

        public ObjectEventArgs(object obj)
        {
            ObjToSend = obj;
        }
    }

}
