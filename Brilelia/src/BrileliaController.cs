/*
 * Keeps per-controller polling state for one device controller under a BrileliaControllerHost
 * parent. NextBuffer walks a list of buffers in turn, and counters and flags track errors and
 * initialization. A set of internal test values can be read and written by other code in the
 * assembly. Virtual hooks for polling, writing, result analysis and time synchronization have base
 * versions that do nothing, return null, or report time as synchronized. Static helpers read, set
 * or clear single bits in a byte.
 */
using System.Collections.Generic;


namespace Brilelia
{
    public class BrileliaController
    {
        #region Внутренние свойства

        internal BrileliaObject ConnectObject;
        /// <summary>
        /// Position of the next buffer NextBuffer will hand out; it starts at 0 from the
        /// constructor.
        /// </summary>
        internal int _CurrentBrileliaBufferIndex;

        List<BrileliaBuffer> _BrileliaBuffers = new List<BrileliaBuffer>();
        bool _Init = false;
        int _ErrorsCount = 0;

        /// <summary>
        /// Starts at 1, while every other test value starts at 0.
        /// </summary>
        int _TestConnectionState = 1;
        internal int TestConnectionState
        {
            get { return _TestConnectionState; }
            set { _TestConnectionState = value; }
        }

        int _TestDataByte0 = 0;
        internal int TestDataByte0
        {
            get { return _TestDataByte0; }
            set { _TestDataByte0 = value; }
        }

        int _TestDataByte1 = 0;
        internal int TestDataByte1
        {
            get { return _TestDataByte1; }
            set { _TestDataByte1 = value; }
        }

        int _TestDataByte2 = 0;
        internal int TestDataByte2
        {
            get { return _TestDataByte2; }
            set { _TestDataByte2 = value; }
        }

        int _TestDataByte3 = 0;
        internal int TestDataByte3
        {
            get { return _TestDataByte3; }
            set { _TestDataByte3 = value; }
        }

        int _TestDataAllBytes = 0;
        internal int TestDataAllBytes
        {
            get { return _TestDataAllBytes; }
            set { _TestDataAllBytes = value; }
        }


        int _TestStatus = 0;
        internal int TestStatus
        {
            get { return _TestStatus; }
            set { _TestStatus = value; }
        }

        #endregion

        #region Защищенные свойства класса

        internal int ErrorsCount
        {
            get { return (_ErrorsCount); }
            set { _ErrorsCount = value; }
        }

        internal bool Init
        {
            get { return (_Init); }
            set { _Init = value; }
        }

        /// <summary>
        /// Replacing the list keeps _CurrentBrileliaBufferIndex. If the new list is shorter, the
        /// next NextBuffer call sees the index past the end and resets it to 0.
        /// </summary>
        internal List<BrileliaBuffer> BrileliaBuffers
        {
            get { return (_BrileliaBuffers); }
            set { _BrileliaBuffers = value; }
        }

        BrileliaControllerHost _Parent;
        internal BrileliaControllerHost Parent
        {
            get { return (_Parent); }
            set { _Parent = value; }
        }

        int _ID;
        internal int ID
        {
            get { return (_ID); }
            set { _ID = value; }
        }

        int _DatabaseID;
        internal int DatabaseID
        {
            get { return (_DatabaseID); }
            set { _DatabaseID = value; }
        }

        string _Name;
        internal string Name
        {
            get { return (_Name); }
            set { _Name = value; }
        }

        #endregion

        #region Публичные свойства

        bool _IsSyncTime = false;
        public bool IsSyncTime
        {
            get { return (_IsSyncTime); }
            set { _IsSyncTime = value; }
        }
        #endregion

        #region Внутренние методы класса

        /// <summary>
        /// The base version returns true, so a controller that does not override it never looks out
        /// of sync.
        /// </summary>
        internal virtual bool IsTimeSinchronized()
        {
            return true;
        }

        internal virtual void ClearTimeSynchronizationFlag()
        {

        }

        internal virtual void SinchronizeTime()
        {

        }

        /// <summary>
        /// Base polling hooks return null rather than a ModbusResult, so callers of the base class
        /// get no result to read.
        /// </summary>
        internal virtual ModbusResult Poll()
        {
            return null;
        }

        internal virtual ModbusResult PollTI()
        {
            return null;
        }

        /// <summary>
        /// The base version ignores the command and returns null.
        /// </summary>
        internal virtual ModbusResult Write(BrileliaCommand BrileliaCommand)
        {
            return null;
        }

        /// <summary>
        /// Prefixes the controller's Name with a fixed label. A null Name yields just the label,
        /// because string concatenation treats null as empty.
        /// </summary>
        internal string ConnectObjectName()
        {
            return ("Сбой " + this.Name);
        }

        /// <summary>
        /// Returns the buffer at the current index, then advances the index. When the index is past
        /// the last buffer, it is reset to 0 and buffer 0 is returned without advancing. With no
        /// buffers it returns null.
        /// </summary>
        internal BrileliaBuffer NextBuffer
        {
            get
            {
                // Trace with three buffers: successive calls return 0, 1 and 2 while the index
                // climbs to 3. The next call sees 3 > 2, resets the index and returns buffer 0
                // without advancing, so the call after that returns buffer 0 again, then 1 and 2.
                if (BrileliaBuffers.Count == 0 || _CurrentBrileliaBufferIndex > BrileliaBuffers.Count - 1)
                {
                    _CurrentBrileliaBufferIndex = 0;
                    return (BrileliaBuffers.Count == 0 ? null : BrileliaBuffers[_CurrentBrileliaBufferIndex]);
                }
                else
                {
                    BrileliaBuffer currentBuffer = BrileliaBuffers[_CurrentBrileliaBufferIndex];
                    _CurrentBrileliaBufferIndex++;
                    return (currentBuffer);
                }
            }
        }
        
        /// <summary>
        /// The bit number selects a bit from 0 (least significant) to 7. For example, TestBit(0x05,
        /// 2) builds mask 0x04, and 0x05 &amp; 0x04 equals the mask, so it returns 1.
        /// </summary>
        internal static int TestBit(byte data, int number)
        {
            byte mask = 0x01;

            mask <<= number;

            if ((data & mask) == mask)
                return (1);
            else
                return (0);
        }

        /// <summary>
        /// ORs in the shifted mask, so a bit that is already set stays set. For example,
        /// SetBit(0x05, 1) gives 0x07.
        /// </summary>
        internal static byte SetBit(byte data, int number)
        {
            byte mask = 0x01;

            mask <<= number;

            return ((byte)(data | mask));
        }

        /// <summary>
        /// ~mask is computed as an int and the result is cast back to byte. For example,
        /// ClearBit(0x05, 0) gives 0x04.
        /// </summary>
        internal static byte ClearBit(byte data, int number)
        {
            byte mask = 0x01;

            mask <<= number;

            return ((byte)(data & ~mask));
        }

        #endregion

        /// <summary>
        /// The base version ignores the result.
        /// </summary>
        internal virtual void AnalizePollResult(ModbusResult PollResult)
        {
        }

        /// <summary>
        /// Internal, so only code in the same assembly can create a controller.
        /// </summary>
        internal BrileliaController()
        {
            _CurrentBrileliaBufferIndex = 0;
        }
    }
}
