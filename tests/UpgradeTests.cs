/*
 * Runs the upgrade program's Main against a local HTTP server that answers one request, and checks
 * both outcomes. A valid zip is unpacked into the current folder and the temporary download
 * removed, while an absent server or corrupt body leads to an error message box. The tests change
 * the process-wide current directory and inspect Application.OpenForms, so the assembly disables
 * test parallelization.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void UpdateUnpacksTheZipIntoTheCurrentFolderAndRemovesIt()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var port = FreePort();
            HttpListener listener;
            using (var zip = new ZipFile())
            using (var body = new MemoryStream())
            {
                zip.AddEntry("app.txt", "new version");
                zip.Save(body);
                listener = Serve(port, body.ToArray());
            }
            // Main works in the current directory, so each run points it at a fresh temporary
            // folder.
            Environment.CurrentDirectory = folder;

            upgrade.Program.Main(new[] { "http://127.0.0.1:" + port + "/update.zip", "missing.exe" });

            listener.Stop();
            Assert.Equal("new version", File.ReadAllText(Path.Combine(folder, "app.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "tmp.zip")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedUpdateShowsTheMessageBox(bool corruptZip)
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var port = FreePort();
            // With corruptZip false nothing listens on the port, so the download fails; with true
            // the server sends three bytes that do not form a zip.
            var listener = corruptZip ? Serve(port, new byte[] { 1, 2, 3 }) : null;
            // Main runs on its own thread because the message box blocks it until the box is
            // closed.
            var start = new Thread(() => upgrade.Program.Main(new[] { "http://127.0.0.1:" + port + "/update.zip", "missing.exe" }));
            start.Start();
            Form box = null;
            // Polls up to 100 times at 100 ms intervals, about ten seconds in all, for the message
            // box form.
            for (var i = 0; i < 100 && box == null; i++)
            {
                Thread.Sleep(100);
                box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            }

            Assert.NotNull(box);
            // Reads the box's private text field by reflection and compares it with the expected
            // failure message.
            Assert.Equal("升级失败，请官网下载新版本", box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            // The box and then the application are closed on their own UI thread through Invoke so
            // Main can return, and Join allows five seconds for that.
            box.Invoke((Action)box.Close);
            var form = Application.OpenForms.OfType<upgrade.Form1>().Single();
            form.Invoke((Action)Application.Exit);
            Assert.True(start.Join(5000));
            listener?.Stop();
        }

        /// <summary>
        /// Answers exactly one request with the given body, then returns the listener so the caller
        /// can stop it.
        /// </summary>
        private static HttpListener Serve(int port, byte[] body)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            return listener;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the operating system choose an unused port, which is released
            // again for the test server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
