/*
 * Shows the driver's log in a list, keeps an icon in the notification area, and ties the driver's
 * lifetime to the window's. The constructor builds the list and the tray menu and creates the
 * driver. OnLoad adds the icon and starts the driver, and OnFormClosing, once the close is
 * confirmed, stops the driver and removes the icon. Log lines can arrive on any thread, so they
 * are posted to the UI thread before they touch the list.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brilelia
{
    /// <summary>
    /// The driver's window: its log, the tray icon and the launcher's messages.
    /// </summary>
    public class MainForm : Form
    {
        #region Сообщения программы запуска

        /// <summary>
        /// The messages are numbered up from WM_APP, the start of the message range Windows leaves
        /// to applications.
        /// </summary>
        internal const int WM_APP = 0x8000;
        internal const int MessageTerminate = WM_APP + 1;
        internal const int MessageStatusQuery = WM_APP + 2;
        internal const int MessageStatusReport = WM_APP + 3;
        internal const int MessageStatusShow = WM_APP + 4;
        internal const int MessageTaskIcon = WM_APP + 5;
        // Тип приложения в ответе на запрос статуса
        internal const int atDriver = 1;
        internal static readonly IntPtr WM_RBUTTONUP = (IntPtr)0x0205;
        internal static HandleRef ARMLauncherHandle;
        internal static ContextMenuStrip TrayMenu = new ContextMenuStrip();

        [DllImport("user32.dll")]
        internal static extern bool PostMessage(HandleRef hWnd, int Msg, int wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct NOTIFYICONDATA
        {
            /// <summary>
            /// Set from Marshal.SizeOf so the shell knows which layout of the structure it is
            /// given.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// A fixed 64-character buffer, so a longer tip is cut short.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szTip;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        #endregion

        private BrileliaDriver _BrileliaDriver;
        private MyListView.MyListView _LogListView = new MyListView.MyListView();

        public MainForm(int Port, bool Debug, bool Emulate, bool Log)
        {
            Text = "Драйвер адаптера телемеханики БРОСТ [порт " + Port.ToString() + "]";
            Size = new Size(800, 500);
            _LogListView.View = View.Details;
            _LogListView.FullRowSelect = true;
            _LogListView.Dock = DockStyle.Fill;
            _LogListView.Columns.Add("Время", 160);
            _LogListView.Columns.Add("Сообщение", 600);
            Controls.Add(_LogListView);

            // The menu is static and shared, so it is cleared before Show and Exit are added; a
            // second form would otherwise double them.
            TrayMenu.Items.Clear();
            // Show also restores the window from minimised and brings it to the front.
            TrayMenu.Items.Add("Показать", null, delegate { Visible = true; WindowState = FormWindowState.Normal; BringToFront(); });
            TrayMenu.Items.Add("Выход", null, delegate { Close(); });
            Application.AddMessageFilter(new MyMessageFilter());

            // The driver is created here but not started until the window loads.
            _BrileliaDriver = new BrileliaDriver(Port, Debug, Emulate, Log);
            _BrileliaDriver.Log += new BrileliaDriver.OnLog(DriverLog);
        }

        void DriverLog(DateTime Time, string Message)
        {
            try
            {
                // BeginInvoke queues the add on the UI thread and returns at once, so a poll
                // thread never waits for the window. If the window's handle does not exist yet or
                // is already gone, it throws and the line is dropped.
                BeginInvoke((MethodInvoker)delegate
                {
                    // EnsureVisible scrolls the list so the newest line stays in view.
                    _LogListView.Items.Add(new ListViewItem(new string[] { Time.ToString(BrileliaDriver.TimeFormat), Message })).EnsureVisible();
                });
            }
            catch { }
        }

        void TrayIcon(int Message)
        {
            try
            {
                NOTIFYICONDATA data = new NOTIFYICONDATA();
                data.cbSize = Marshal.SizeOf(data);
                data.hWnd = Handle;
                data.uFlags = 7; // NIF_MESSAGE | NIF_ICON | NIF_TIP
                data.uCallbackMessage = MessageTaskIcon;
                // Uses the standard application icon from SystemIcons, so no icon resource is
                // needed.
                data.hIcon = SystemIcons.Application.Handle;
                data.szTip = "Драйвер адаптера телемеханики БРОСТ";
                // Any exception here is dropped, so the form still works without a tray icon.
                Shell_NotifyIcon(Message, ref data);
            }
            catch { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            TrayIcon(0); // NIM_ADD
            // The driver starts only once the window exists, so its first log lines can be posted
            // to it.
            _BrileliaDriver.Start();
        }

        /// <summary>
        /// A close by the user is confirmed; the launcher's terminate (Tag = 1) is not.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 1.Equals(Tag) is false for a null or non-int Tag, so only an int 1 skips the
            // question.
            if (!1.Equals(Tag) && MessageBox.Show("Завершить работу драйвера?", "Драйвер адаптера телемеханики БРОСТ",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
            // The base call raises FormClosing, so handlers see the user's choice and can still
            // cancel.
            base.OnFormClosing(e);
            // The driver stops and the icon goes only if nothing cancelled the close.
            if (!e.Cancel)
            {
                _BrileliaDriver.Stop();
                TrayIcon(2); // NIM_DELETE
            }
        }
    }
}
