/*
 * Memory blocks that a controller reads or writes, each with the objects mapped into it. The TS,
 * TU and TI subclasses add no data except TimeSize. BufferASU_TP finds a buffer by its subclass.
 * It places an object inside a buffer by taking the object's address minus Address.
 */
using System.Collections.Generic;

namespace Brilelia
{
    /// <summary>
    /// One block of controller memory: start address, size in bytes and the objects read from or
    /// written to it.
    /// </summary>
    public class BrileliaBuffer
    {
        int _Address;
        internal int Address
        {
            get
            {
                return this._Address;
            }
            set
            {
                this._Address = value;
            }
        }
        int _Size;
        internal int Size
        {
            get
            {
                return this._Size;
            }
            set
            {
                this._Size = value;
            }
        }
        /// <summary>
        /// The list starts empty rather than null, so a new buffer can be iterated at once.
        /// </summary>
        List<BrileliaObject> _BrileliaObjectList = new List<BrileliaObject>();
        internal List<BrileliaObject> BrileliaObjectList
        {
            get
            {
                return this._BrileliaObjectList;
            }
            set
            {
                this._BrileliaObjectList = value;
            }
        }
    }

    public class BrileliaBufferTS : BrileliaBuffer
    {
        /// <summary>
        /// BufferASU_TP.AnalizePollResult decodes a device timestamp only when this value is 8.
        /// </summary>
        int _TimeSize;
        internal int TimeSize
        {
            get
            {
                return this._TimeSize;
            }
            set
            {
                this._TimeSize = value;
            }
        }
    }

    public class BrileliaBufferTU : BrileliaBuffer
    {

    }

    public class BrileliaBufferTI : BrileliaBuffer
    {

    }
}
