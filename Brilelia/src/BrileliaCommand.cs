/*
 * Pairs an object with a requested State. BufferASU_TP.Write sends code 0x20 when State is 0 and
 * 0x40 for any other value.
 */
namespace Brilelia
{
    class BrileliaCommand
    {
        BrileliaObject _BrileliaObject;
        internal BrileliaObject BrileliaObject
        {
            get
            {
                return this._BrileliaObject;
            }
            set
            {
                this._BrileliaObject = value;
            }
        }
        int _State;
        internal int State
        {
            get
            {
                return this._State;
            }
            set
            {
                this._State = value;
            }
        }
    }
}
