/*
 * Shows a borderless progress window centred on the working area, then downloads an update archive
 * from Global.DOWNLOADURL on a background worker into tmp.zip in the current directory. Each chunk
 * read updates the bar and percentage label, marshalled onto the UI thread when needed. After the
 * download the archive is extracted over the current directory, replacing existing files, and then
 * deleted; the program at Global.STARTUP is started if it exists, and the application exits. Any
 * failure, including a failed extraction, ends in a message box instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Ionic.Zip;
using System.Diagnostics;

namespace upgrade
{
    public class Form1 : Form
    {
        private IContainer components;

        private ProgressBar progressBar1;

        private Label label1;

        private Label label2;

        private Label label_progress;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a top-docked progress bar above three white status labels, with label_progress
        /// starting at "0%".
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label_progress = new Label();
            base.SuspendLayout();
            this.progressBar1.Dock = DockStyle.Top;
            this.progressBar1.Location = new Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(352, 24);
            this.progressBar1.TabIndex = 0;
            this.label1.AutoSize = true;
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(3, 34);
            this.label1.Name = "label1";
            this.label1.Size = new Size(119, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "程序更新中,请勿退出";
            this.label2.AutoSize = true;
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(234, 34);
            this.label2.Name = "label2";
            this.label2.Size = new Size(89, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "当前更新进度：";
            this.label_progress.AutoSize = true;
            this.label_progress.ForeColor = Color.White;
            this.label_progress.Location = new Point(317, 34);
            this.label_progress.Name = "label_progress";
            this.label_progress.Size = new Size(17, 12);
            this.label_progress.TabIndex = 1;
            this.label_progress.Text = "0%";
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.MenuHighlight;
            base.ClientSize = new Size(352, 54);
            base.Controls.Add(this.label_progress);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.progressBar1);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Name = "Form1";
            this.Text = "Form1";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public Form1()
        {
            this.InitializeComponent();
            // Hooked after InitializeComponent, so positioning and the download start only once
            // the controls exist.
            base.Load += Form1_Load;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            Rectangle area = SystemInformation.WorkingArea;
            // Centres the form, e.g. a 1920-wide working area minus the 352-wide form gives x =
            // 784.
            int x = (area.Width - base.Size.Width) / 2;
            int y = (SystemInformation.WorkingArea.Height - base.Size.Height) / 2;
            // Manual start position keeps the computed Location from being overridden.
            base.StartPosition = FormStartPosition.Manual;
            base.Location = new Point(x, y);
            using (BackgroundWorker backgroundWorker = new BackgroundWorker())
            {
                backgroundWorker.DoWork += bgworker_DoWork;
                // Download runs on a thread-pool thread, which is why it checks InvokeRequired
                // before touching controls.
                backgroundWorker.RunWorkerAsync();
            }
        }

        private void bgworker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Download();
        }

        private void Download()
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            try
            {
                GC.Collect();
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 1000;
                // Kept in its own try so a runtime that rejects these protocol flags keeps its
                // default instead of aborting the download.
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch
                {
                }
                httpWebRequest = (HttpWebRequest)WebRequest.Create(Global.DOWNLOADURL);
                // A null proxy sends the request directly; both timeouts are in milliseconds.
                httpWebRequest.Proxy = null;
                httpWebRequest.Method = "GET";
                httpWebRequest.KeepAlive = false;
                httpWebRequest.AllowAutoRedirect = true;
                httpWebRequest.Timeout = 5000;
                httpWebRequest.ReadWriteTimeout = 5000;
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
                httpWebRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.134 Safari/537.36";
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // A missing header makes Convert.ToInt32 of null return 0, which the progress step
                // treats as unknown length.
                int contentLength = Convert.ToInt32(httpWebResponse.Headers["Content-Length"]);
                int totalRead = 0;
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    byte[] buffer;
                    int bytesRead;
                    using (FileStream fileStream = new FileStream(Path.Combine(Environment.CurrentDirectory, "tmp.zip"), FileMode.Create, FileAccess.Write))
                    {
                        // 5 MiB buffer; each Read may return fewer bytes, so only bytesRead bytes
                        // are written.
                        buffer = new byte[5242880];
                        for (bytesRead = responseStream.Read(buffer, 0, buffer.Length); bytesRead > 0; bytesRead = responseStream.Read(buffer, 0, buffer.Length))
                        {
                            fileStream.Write(buffer, 0, bytesRead);
                            totalRead += bytesRead;
                            // Widening to long keeps totalRead * 100 from overflowing int, e.g.
                            // 2,621,440 of 10,485,760 bytes gives 25; Math.Min caps it at 100 if
                            // more bytes arrive than announced.
                            int progress = contentLength > 0 ? (int)Math.Min(100L, (long)totalRead * 100 / contentLength) : 0;
                            if (base.InvokeRequired)
                            {
                                // Invoke blocks the worker until the UI thread has applied the
                                // update.
                                base.Invoke((Action)delegate
                                {
                                    this.progressBar1.Value = progress;
                                    this.label_progress.Text = progress + "%";

                                });
                            }
                            else
                            {
                                this.progressBar1.Value = progress;
                                this.label_progress.Text = progress + "%";

                            }
                        }
                    }
                    // Runs after the file stream is closed, so the archive is fully written before
                    // it is read.
                    if (!Form1.UnZipFile(Environment.CurrentDirectory, "tmp.zip"))
                    {
                        throw new IOException("tmp.zip could not be unpacked");
                    }
                    File.Delete("tmp.zip");
                    if (File.Exists(Global.STARTUP))
                    {
                        Process.Start(Global.STARTUP);
                    }
                    Application.Exit();
                }
            }
            catch (Exception)
            {
                // Reached by any exception from the request, the stream, the file writes or the
                // failed extraction above.
                if (base.InvokeRequired)
                {
                    base.Invoke((Action)delegate
                    {
                        MessageBox.Show("升级失败，请官网下载新版本");
                    });
                }
                else
                {
                    MessageBox.Show("升级失败，请官网下载新版本");
                }
            }
        }

        /// <summary>
        /// Extracts every entry, overwriting existing files, and turns any exception into false.
        /// </summary>
        public static bool UnZipFile(string targetDirectory, string zipFileName)
        {
            try
            {
                using (ZipFile zipFile = new ZipFile(zipFileName))
                {
                    zipFile.ExtractAll(targetDirectory, ExtractExistingFileAction.OverwriteSilently);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
