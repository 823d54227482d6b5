/*
 * Declares the enumerations shared across the driver and the kernel32 entry points for reading the
 * executable's own resources. TI_TYPE, TTSMsgType and SocketMessage carry explicit values, so
 * their integers can be sent and received unchanged. InitState, DriverEventType, RWState and
 * ServerEvent count up from zero, so inserting a member shifts every later value. Native exposes
 * the Win32 resource calls, normally used in the order GetModuleHandle, FindResource,
 * LoadResource, then LockResource for a pointer and SizeofResource for its length.
 */
using System;
using System.Runtime.InteropServices;

namespace Brilelia
{
    #region OperativeConsole

    /*
      ВАЖНО! Перечислимые типы должны точно соответствовать     
      типам сообщений протокола SocketTransfer2007.
    */

    //Тип физического сигнала
    enum TI_TYPE
    {
        ti_byte = 0,
        ti_word = 1,
        ti_dword = 2
    }

    //Тип сообщения
	enum TTSMsgType
	{
		tsTU = 0,
		tsRU = 1,
		tsRS = 2,
	    tsTI = 3,
	    tsPlacard = 4,
		tsRC = 5,
		tsCurrentStateAbnormallyChange = 6,
		tsDetailedState = 7,
		tsConnectionState = 8,
		tsConfirmation = 9,
		tsNormalize = 10,
        tsConsoleTU = 11
	}
	/// <summary>
	/// The members are sparse, so an integer read from a socket may match no member; the cast still
	/// succeeds and yields an unnamed value.
	/// </summary>
	public enum SocketMessage
	{
		cipMsgReserved = -1900900857,
		mtTU = 0,
		mtTS = 3,
		mtTSex = 3000,
		mtPlacard = 4,
		mtKPState = 5,
		mtInit = 6,
		mtDetailedState = 14,
		mtTransferHardwareStatus = 800
	}
	#endregion

	#region DLL

	//Режим работы DLL
	enum InitState
	{
		isOK,
		isError
	};

	//События драйвера
	enum DriverEventType
	{
		Init,
		BrileliaConnect,
		BrileliaDisconnect,
		BrileliaConnected,
		BrileliaDisconnected,
		ServerConected,
		ServerDisconected,
		Info,
		ReadOK,
		ReadTimeout,
		Write,
		Error
	};

	//Состояния обмена команд
	enum RWState
	{
		ReadOK,
		WriteOK,
		Timeout,
		NotDefined
	};

	//Статические элементы
	internal static class Native
	{
		#region DllImport

		[DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto)]
		public static extern IntPtr GetModuleHandle(string modName);
		[DllImport("kernel32.dll", EntryPoint = "FindResource", CharSet = CharSet.Auto)]
		public static extern IntPtr FindResource(IntPtr hModule, string name, string type);
		/// <summary>
		/// The overloads differ only in marshalling: a string passes a resource name or type by
		/// text, and an IntPtr passes a numeric resource ID or predefined type. With CharSet.Auto,
		/// strings are sent as UTF-16 to FindResourceW on NT-based Windows.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "FindResource", CharSet = CharSet.Auto)]
		public static extern IntPtr FindResource(IntPtr hModule, string name, IntPtr type);
		[DllImport("kernel32.dll", EntryPoint = "FindResource", CharSet = CharSet.Auto)]
		public static extern IntPtr FindResource(IntPtr hModule, IntPtr name, IntPtr type);
		[DllImport("kernel32.dll", EntryPoint = "SizeofResource", ExactSpelling = true)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);
		[DllImport("kernel32.dll", EntryPoint = "LoadResource", ExactSpelling = true)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hRes);
		[DllImport("kernel32.dll", EntryPoint = "LockResource", ExactSpelling = true)]
		public static extern IntPtr LockResource(IntPtr hRes);

		#endregion
	};

	#region ServerLibrary

	//Коды возврата DLLs
	public enum ServerEvent
	{
		Opened,
		Closed,
		PortBusy,
		ClientRead,
        ClientAuthorization,
		ClientConnected,
		ClientDisconnected,
	};
	#endregion

	#endregion
}
