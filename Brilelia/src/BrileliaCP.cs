/*
 * Groups BrileliaObject and BrileliaControllerHost lists under a parent BrileliaDriver, with an
 * ID, name and integer state. Start and Stop pass the call to each controller host in list order.
 * No other member acts on the objects, parent or state.
 */
using System.Collections.Generic;

namespace Brilelia
{
    public class BrileliaCP
    {
        private int _ID;
        private string _Name;
        private BrileliaDriver _Parent;
        private int _State;
        private List<BrileliaObject> _BrileliaObjects = new List<BrileliaObject>();
        /// <summary>
        /// Both lists start empty, so Start or Stop on a new instance does nothing.
        /// </summary>
        private List<BrileliaControllerHost> _BrileliaControllerHosts = new List<BrileliaControllerHost>();

        internal BrileliaCP()
        {
        }

        internal void Start()
        {
            // Count is re-read each pass, so a host added to the list during this loop is also
            // started.
            for (int i = 0; i < _BrileliaControllerHosts.Count; i++)
            {
                _BrileliaControllerHosts[i].Start();
            }
        }

        internal void Stop()
        {
            for (int i = 0; i < _BrileliaControllerHosts.Count; i++)
            {
                _BrileliaControllerHosts[i].Stop();
            }
        }

        internal List<BrileliaControllerHost> BrileliaControllerHosts
        {
            get { return _BrileliaControllerHosts; }
            // Assigning null here makes the next Start or Stop throw NullReferenceException.
            set { _BrileliaControllerHosts = value; }
        }
        internal List<BrileliaObject> BrileliaObjects
        {
            get { return _BrileliaObjects; }
            set { _BrileliaObjects = value; }
        }
        internal BrileliaDriver Parent
        {
            get { return _Parent; }
            set { _Parent = value; }
        }
        internal int State
        {
            get { return _State; }
            set { _State = value; }
        }
        internal int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        internal string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
    }
}
