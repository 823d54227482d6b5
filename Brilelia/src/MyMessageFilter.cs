/*
 * Intercepts custom window messages before they are dispatched, so another process can close the
 * driver, query its status or show its window, and tray icon clicks open the menu. Handled
 * messages return true so no window processes them further; all others pass through.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Brilelia
{
	public class MyMessageFilter : IMessageFilter
	{
		public bool PreFilterMessage(ref Message aMessage)
		{
			if (aMessage.Msg == MainForm.MessageTerminate)
			//Сообщение - закрытие драйвера
			{
				// Setting Tag to 1 marks the exit as requested by message; the form at index 0 is
				// treated as the main form.
				Application.OpenForms[0].Tag = 1;
                Application.Exit();
				return true;
			}
			else if (aMessage.Msg == MainForm.MessageStatusQuery)
			//Сообщение - запрос статуса
			{
                // LParam carries the requester's window handle, which is stored and used at once
                // as the reply target.
                MainForm.ARMLauncherHandle = new HandleRef(null, aMessage.LParam);
                if (Application.OpenForms.Count > 0)
                    MainForm.PostMessage(MainForm.ARMLauncherHandle, MainForm.MessageStatusReport, MainForm.atDriver, Application.OpenForms[0].Handle);
				return true;
			}
			else if (aMessage.Msg == MainForm.MessageStatusShow)
			//Сообщение - Показать драйвер
			{
				Application.OpenForms[0].Visible = true;
				Application.OpenForms[0].WindowState = FormWindowState.Normal;
                Application.OpenForms[0].BringToFront();
				return true;
			}
			else if (aMessage.Msg == MainForm.MessageTaskIcon)
			//Сообщение - событие иконки в трее
			{
				if (aMessage.LParam == MainForm.WM_RBUTTONUP)
				{
					//Вывод контекстного меню
					MainForm.TrayMenu.Close();
					MainForm.TrayMenu.Show(Cursor.Position);
				}
				return true;
			}
			return false;
		}
	}
}
