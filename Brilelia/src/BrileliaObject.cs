/*
 * Holds the settings and current readings of one object that belongs to a BrileliaCP. There is no
 * logic, only fields behind plain getters and setters. The fields form three groups, marked TS, TU
 * and TI, each with an address, a bit and a buffer reference. The HasTS, HasTU and HasTI flags
 * record which of the three groups the object uses. State and Value carry its current readings,
 * and the TI group adds TI_FLen, TI_Koeff and TI_Type.
 */
namespace Brilelia
{
    class BrileliaObject
    {
        #region Private

        /// <summary>
        /// A new object starts with State and Value at 0 and every Has flag false, so it uses no
        /// group until those flags are set.
        /// </summary>
        private long _State = 0;
        private double _Value = 0;
        private bool _HasTS = false;
        private bool _HasTU = false;
        private bool _HasTI = false;

        /// <summary>
        /// All three buffer references are null until assigned, so code that reads one for a group
        /// the object lacks gets null.
        /// </summary>
        private BrileliaBuffer _BrileliaTSBuffer = null;
        private BrileliaBuffer _BrileliaTUBuffer = null;
        private BrileliaBuffer _BrileliaTIBuffer = null;

        private int _ID;
        private string _Name;
        /// <summary>
        /// The owning control point; it is not set here.
        /// </summary>
        private BrileliaCP _Parent;

        //Сигнализации
        private int _TS_Address;
        private int _TS_Bit;

        //Управления
        private int _TU_Address;
        private int _TU_Bit;
        /// <summary>
        /// Declared with the control group, though nothing in this class ties it to TU_Address or
        /// TU_Bit.
        /// </summary>
        private bool _Inverse;

        //Аналоговые
        private int _TI_Address;
        private int _TI_Bit;
        private int _TI_FLen;
        private double _TI_Koeff;
        /// <summary>
        /// The TI group's type, an enum value kept alongside the address, bit, TI_FLen and
        /// TI_Koeff.
        /// </summary>
        private TI_TYPE _TI_Type;

        #endregion

        

        #region Защищенные свойства класса

        /// <summary>
        /// Buffer references are plain settable properties, so changing one only alters this
        /// object, not the buffer's own contents.
        /// </summary>
        internal BrileliaBuffer ParentTSBuffer
        {
            get { return (_BrileliaTSBuffer); }
            set { _BrileliaTSBuffer = value; }
        }
        
        internal BrileliaBuffer ParentTUBuffer
        {
            get { return (_BrileliaTUBuffer); }
            set { _BrileliaTUBuffer = value; }
        }
        
        internal BrileliaBuffer ParentTIBuffer
        {
            get { return (_BrileliaTIBuffer); }
            set { _BrileliaTIBuffer = value; }
        }

        internal double Value
        {
            get { return (_Value); }
            set { _Value = value; }
        }
                
        internal bool HasTS
        {
            get { return (_HasTS); }
            set { _HasTS = value; }
        }
        
        internal bool HasTU
        {
            get { return (_HasTU); }
            set { _HasTU = value; }
        }
        
        internal bool HasTI
        {
            get { return (_HasTI); }
            set { _HasTI = value; }
        }
        
        internal bool Inverse
        {
            get { return (_Inverse); }
            set { _Inverse = value; }
        }

        internal int TS_Address
        {
            get { return (_TS_Address); }
            set { _TS_Address = value; }
        }

        internal int TS_Bit
        {
            get { return (_TS_Bit); }
            set { _TS_Bit = value; }
        }

        internal int TU_Address
        {
            get { return (_TU_Address); }
            set { _TU_Address = value; }
        }

        internal int TU_Bit
        {
            get { return (_TU_Bit); }
            set { _TU_Bit = value; }
        }

        /// <summary>
        /// State is a long while Value is a double, so switch-type and analog readings are stored
        /// separately.
        /// </summary>
        internal long State
        {
            get { return (_State); }
            set { _State = value; }
        }

        internal int TI_Address
        {
            get { return (_TI_Address); }
            set { _TI_Address = value; }
        }

        internal int TI_Bit
        {
            get { return (_TI_Bit); }
            set { _TI_Bit = value; }
        }

        internal int TI_FLen
        {
            get { return (_TI_FLen); }
            set { _TI_FLen = value; }
        }

        internal double TI_Koeff
        {
            get { return (_TI_Koeff); }
            set { _TI_Koeff = value; }
        }

        internal TI_TYPE TI_Type
        {
            get { return (_TI_Type); }
            set { _TI_Type = value; }
        }

        internal BrileliaCP Parent
        {
            get { return (_Parent); }
            set { _Parent = value; }
        }

        internal int ID
        {
            get { return (_ID); }
            set { _ID = value; }
        }

        internal string Name
        {
            get { return (_Name); }
            set { _Name = value; }
        }
        #endregion
    }
}
