/*
 * Starts the driver as a single instance per executable file name, reads command-line switches,
 * and runs the main form only if the executable passes its checksum test or the check is turned
 * off. Because the mutex name includes the file name, copies renamed differently can run side by
 * side. The mutex stays held for the whole message loop and is released only after Application.Run
 * returns.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace Brilelia
{
	static class Program
	{
        [STAThread]
        static void Main(string[] args)
        {
            #region Проверить, что приложение уже запущено
            String strMyMutex = "Драйвер адаптера телемеханики БРОСТ" +
             " [" + Path.GetFileName(Application.ExecutablePath) + "]";
            Mutex Mtx;

            try
            {
                // OpenExisting succeeds only if another instance already created the name; the
                // catch treats any exception as "not running".
                Mtx = Mutex.OpenExisting(strMyMutex);
                //Если приложение уже запущено - выходим
                return;
            }
            catch
            {
                Mtx = null;
            }

            // Created already owned by this thread; it is held until Close at the end of Main. A copy
            // started at the same moment finds it created by the other one and exits.
            Boolean bCreatedNew;
            Mtx = new Mutex(true, strMyMutex, out bCreatedNew);
            if (!bCreatedNew) return;
            #endregion

            #region Разобрать входные параметры
            int iPort = 20003;
            Boolean bDebug = false;
            Boolean bCRC = true;
            Boolean bLog = false;
            Boolean bEmulate = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-port")
                {
                    if (i + 1 < args.Length)
                    {
                        // A non-numeric or overflowing value falls back to 20003, and a trailing
                        // "-port" with no value keeps the default. For example, "-port abc" gives
                        // 20003 and "-port 5000" gives 5000.
                        try { iPort = Convert.ToInt32(args[i + 1]); }
                        catch { iPort = 20003; }
                    }
                }
                else if (args[i] == "-no_check_CRC")
                {
                    bCRC = false;
                }
                else if (args[i] == "-debug")
                {
                    bDebug = true;
                }
                else if (args[i] == "-emulate")
                {
                    bEmulate = true;
                }
                else if (args[i] == "-log")
                {
                    bLog = true;
                }
            }
            #endregion

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Boolean bHashOK = Support.ChecksumVerification(Application.ExecutablePath);
            // The "-no_check_CRC" switch lets the form start even when the checksum fails; the
            // check itself still runs first.
            if (bHashOK || !bCRC)
            {
                Application.Run(new MainForm(iPort, bDebug, bEmulate, bLog));
            }
            else
            {
                MessageBox.Show("Исполняемый файл программы поврежден!",
                                "Драйвер адаптера телемеханики БРОСТ",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Mtx.Close();
        }
    }
}
