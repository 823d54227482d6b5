/*
 * Extends BrileliaController with six integer settings, an address, size and bit for Stat and for
 * Kvit, each kept in a private field behind a plain property.
 */
using System.Windows.Forms;

namespace Brilelia
{
	class GARVIRELController:BrileliaController
	{
		private int _StatAddress;
		private int _StatSize;
		private int _StatBit;
		private int _KvitAddress;
		private int _KvitSize;
		private int _KvitBit;


		/// <summary>
		/// Each setter here and below stores any value as given, with no range or sign check, and
		/// nothing in this class reads these values.
		/// </summary>
		internal int StatBit
		{
			get
			{
				return _StatBit;
			}
			set
			{
				_StatBit=value;
			}
		}

		

		internal int KvitBit
		{
			get
			{
				return _KvitBit;
			}
			set
			{
				_KvitBit=value;
			}
		}

				
		internal int StatAddress
		{
			get
			{
				return _StatAddress;
			}
			set
			{
				_StatAddress=value;
			}
		}

		

		internal int StatSize
		{
			get
			{
				return _StatSize;
			}
			set
			{
				_StatSize=value;
			}
		}

		

		internal int KvitAddress
		{
			get
			{
				return _KvitAddress;
			}
			set
			{
				_KvitAddress=value;
			}
		}

				
		internal int KvitSize
		{
			get
			{
				return _KvitSize;
			}
			set
			{
				_KvitSize=value;
			}
		}

		

		
	}



	
}
