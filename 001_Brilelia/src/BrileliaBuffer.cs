namespace Brilelia
{
    public class BrileliaBufferTS : BrileliaBuffer
    {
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
