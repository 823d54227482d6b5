/*
 * Tests two pieces of the program's startup side. One is Support.ChecksumVerification against a
 * SHA-256 sidecar file. The other is MyMessageFilter's handling of the window messages that
 * MainForm defines, ending with the message that disposes the form and closes its port.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Brilelia.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ChecksumNeedsAMatchingSidecar()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "программа");
            using (var sha = System.Security.Cryptography.SHA256.Create())
                File.WriteAllText(file + ".sha256", System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLower() + "\n");
            Assert.True(Support.ChecksumVerification(file));
            // Any change to the file, or a missing sidecar, must make the check fail.
            File.AppendAllText(file, "!");
            Assert.False(Support.ChecksumVerification(file));
            File.Delete(file + ".sha256");
            Assert.False(Support.ChecksumVerification(file));
        }

        [Fact]
        public void LauncherMessagesShowAndTerminateTheWindow()
        {
            int port = Rig.FreePort();
            MainForm form = new MainForm(port, false, false, false);
            form.Show();
            // This connect shows that the form is listening on the port once it is shown.
            new TcpClient("127.0.0.1", port).Close();
            form.Visible = false;
            MyMessageFilter filter = new MyMessageFilter();

            Message message = Message.Create(form.Handle, MainForm.MessageStatusShow, System.IntPtr.Zero, System.IntPtr.Zero);
            Assert.True(filter.PreFilterMessage(ref message));
            Assert.True(form.Visible);

            message = Message.Create(form.Handle, MainForm.MessageTaskIcon, System.IntPtr.Zero, MainForm.WM_RBUTTONUP);
            Assert.True(filter.PreFilterMessage(ref message));
            Assert.True(MainForm.TrayMenu.Visible);
            MainForm.TrayMenu.Close();

            // The filter returns false for a message it does not handle, which leaves that message
            // to normal dispatch.
            message = Message.Create(form.Handle, MainForm.WM_APP + 100, System.IntPtr.Zero, System.IntPtr.Zero);
            Assert.False(filter.PreFilterMessage(ref message));

            // Terminate sets Tag to 1, disposes the form and stops listening, so a new connect is
            // refused.
            message = Message.Create(form.Handle, MainForm.MessageTerminate, System.IntPtr.Zero, System.IntPtr.Zero);
            Assert.True(filter.PreFilterMessage(ref message));
            Assert.Equal(1, form.Tag);
            Assert.True(form.IsDisposed);
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
    }
}
