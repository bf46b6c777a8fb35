/*
 * Downloads a list of files over HTTP through a settable proxy on one background thread, and also
 * offers two blocking calls: a connection check and a fetch of one file. Start captures the
 * caller's SynchronizationContext. Run then sends one HEAD request per file to sum TotalSize, and
 * afterwards streams each file with GET in 8192-byte blocks to a path mirrored below
 * Product.LocalDirectory. Pause, Resume and Stop reach the worker only through the volatile state
 * field and resumeSignal, which the worker checks between blocks. Every event goes through Raise,
 * so handlers run on the starting thread when that thread had a context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace DocumentationDownloadTool.Background
{
    /// <summary>
    /// Downloads documentation files from the server through the user's proxy. The files are
    /// fetched on a background thread; every event is raised on the thread that called Start.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// fileNr is 1-based: the first entry of Files is reported as 1.
        /// </summary>
        public delegate void CalculatingFileSizeEventHandler(object sender, int fileNr);

        public event EventHandler StateChanged;
        public event CalculatingFileSizeEventHandler CalculatingFileSize;
        public event EventHandler ProgressChanged;
        public event EventHandler FileDownloadAttempting;
        public event EventHandler FileDownloadStarted;
        public event EventHandler Completed;
        public event EventHandler CancelRequested;
        public event EventHandler Canceled;

        /// <summary>
        /// Address that CheckInternetConnection asks through the proxy
        /// </summary>
        private const string ConnectionCheckUrl = "http://www.vendor-site.example";
        /// <summary>
        /// Milliseconds; when the timeout runs out, HttpWebRequest throws a WebException, so the
        /// check reports false.
        /// </summary>
        private const int ConnectionCheckTimeout = 5000;
        /// <summary>
        /// Bytes per loop pass; Pause and Stop take effect only between blocks, so at most one more
        /// block is written after either call.
        /// </summary>
        private const int BlockSize = 8192;
        /// <summary>
        /// Least time in milliseconds between two ProgressChanged events of the same file
        /// </summary>
        private const int ProgressInterval = 100;

        /// <summary>
        /// Start moves Idle to Running; Pause and Resume swap Running and Paused; Stop moves either
        /// of those to Canceling; Run returns to Idle however it ended.
        /// </summary>
        private enum State
        {
            Idle,
            Running,
            Paused,
            Canceling
        }

        /// <summary>
        /// Written by the calling thread and read by the worker between blocks; volatile makes each
        /// change visible to the worker at its next check.
        /// </summary>
        private volatile State state = State.Idle;
        private IWebProxy proxy;
        /// <summary>
        /// Captured in Start; null when the starting thread had no context, and then events run on
        /// the worker thread.
        /// </summary>
        private SynchronizationContext context;
        /// <summary>
        /// Set means run and reset means pause; it starts set, so a worker that was never paused
        /// never waits on it.
        /// </summary>
        private readonly ManualResetEvent resumeSignal = new ManualResetEvent(true);
        /// <summary>
        /// Runs while the worker queries sizes or transfers, and is stopped during pauses, so
        /// DownloadSpeed leaves them out.
        /// </summary>
        private readonly Stopwatch transferWatch = new Stopwatch();

        /// <summary>
        /// A file to download: its full URL and the size listed for it
        /// </summary>
        public class FileInfo
        {
            public FileInfo(string path, int size)
            {
                this.Path = path;
                this.Size = size;
            }

            public string Path { get; private set; }

            public int Size { get; private set; }
        }

        public string LocalDirectory { get; set; }

        public Product Product { get; set; }

        public List<FileInfo> Files { get; } = new List<FileInfo>();

        public FileInfo CurrentFile { get; private set; }

        public int CurrentFileNumber { get; private set; }

        /// <summary>
        /// Starts as the listed size and is replaced by the GET response's Content-Length when the
        /// server sends one.
        /// </summary>
        public long CurrentFileSize { get; private set; }

        /// <summary>
        /// Bytes of the current file so far
        /// </summary>
        public long CurrentFileProgress { get; private set; }

        /// <summary>
        /// Sum over Files of each HEAD Content-Length, or of the listed size where the server sends
        /// none.
        /// </summary>
        public long TotalSize { get; private set; }

        /// <summary>
        /// Set after the size phase, once TotalSize no longer grows.
        /// </summary>
        public bool SupportsProgress { get; private set; }

        /// <summary>
        /// Bytes of all files of this run so far
        /// </summary>
        public long TotalProgress { get; private set; }

        /// <summary>
        /// Bytes per second, measured over the run without its pauses
        /// </summary>
        public double DownloadSpeed { get; private set; }

        /// <summary>
        /// Whole seconds left; 0 while the speed is unknown
        /// </summary>
        public long EstimatedTime { get; private set; }

        public bool CanPause
        {
            get { return state == State.Running; }
        }

        public bool CanResume
        {
            get { return state == State.Paused; }
        }

        public bool CanStop
        {
            // Canceling is excluded, so a second Stop while the run winds down does nothing.
            get { return state == State.Running || state == State.Paused; }
        }

        public void SetProxy(IWebProxy webProxy)
        {
            // CreateRequest reads the field on each call, so this affects every later request,
            // including those of a run already under way.
            this.proxy = webProxy;
        }

        /// <summary>
        /// Whether the server answers through the proxy
        /// </summary>
        public bool CheckInternetConnection()
        {
            // Any success response gives true; HttpWebRequest turns error status codes, refused
            // connections and timeouts into WebException, which gives false. Exceptions of other
            // types reach the caller.
            try
            {
                HttpWebRequest request = CreateRequest(ConnectionCheckUrl, "GET");
                request.Timeout = ConnectionCheckTimeout;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches url and saves it as localFile before it returns
        /// </summary>
        public bool DownloadLanguageFile(string url, string localFile)
        {
            // Only WebException is caught; errors while writing the local file reach the caller.
            try
            {
                using (WebResponse response = CreateRequest(url, "GET").GetResponse())
                using (Stream source = response.GetResponseStream())
                {
                    // Created only after the response has arrived, so a failed request leaves no
                    // folder or file behind.
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                    // File.Create replaces an existing file of that name.
                    using (FileStream target = File.Create(localFile))
                    {
                        source.CopyTo(target);
                    }
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts downloading Files and returns at once
        /// </summary>
        public void Start()
        {
            // A Start during a run, whether running, paused or winding down, returns without
            // effect.
            if (state != State.Idle)
                return;

            this.context = SynchronizationContext.Current;
            // Counters and the watch are cleared for the new run; Files is read as it stands and
            // is not cleared.
            this.CurrentFile = null;
            this.CurrentFileNumber = 0;
            this.CurrentFileSize = 0;
            this.TotalSize = 0;
            this.TotalProgress = 0;
            this.SupportsProgress = false;
            this.DownloadSpeed = 0;
            this.EstimatedTime = 0;
            this.transferWatch.Reset();
            this.resumeSignal.Set();
            // State becomes Running before the worker exists, so CanPause and CanStop are already
            // true when Start returns.
            this.SetState(State.Running);

            Thread worker = new Thread(this.Run);
            // A background thread does not keep the process alive, so a run still going at exit is
            // dropped.
            worker.IsBackground = true;
            worker.Start();
        }

        public void Pause()
        {
            if (state != State.Running)
                return;
            // The worker tests the signal after each block, so it holds at the next block
            // boundary.
            this.resumeSignal.Reset();
            this.SetState(State.Paused);
        }

        public void Resume()
        {
            if (state != State.Paused)
                return;
            // State changes before the worker is released, so StateChanged handlers run while the
            // transfer is still held.
            this.SetState(State.Running);
            this.resumeSignal.Set();
        }

        /// <summary>
        /// Asks the run to end; it stops at its next block and raises Canceled
        /// </summary>
        public void Stop()
        {
            if (!this.CanStop)
                return;
            // Canceling is set before the signal, so a worker held by a pause wakes, meets
            // Canceling at the loop test and leaves without reading another block.
            this.SetState(State.Canceling);
            // Raised before Canceled, which follows once the worker has left its loops.
            this.Raise(this.CancelRequested);
            this.resumeSignal.Set();
        }

        public double CurrentFilePercentage()
        {
            // Example: 4096 of 8192 bytes gives 50; a size of 0 gives 0 instead of a division by
            // zero.
            return this.CurrentFileSize > 0 ? this.CurrentFileProgress * 100.0 / this.CurrentFileSize : 0;
        }

        public double TotalPercentage()
        {
            return this.TotalSize > 0 ? this.TotalProgress * 100.0 / this.TotalSize : 0;
        }

        /// <summary>
        /// Size in decimal units (1 kB = 1000 B), with two decimals above bytes
        /// </summary>
        public static string FormatSizeDecimal(long size)
        {
            // Below 1000 there are no decimals: 999 gives "999 B".
            if (size < 1000)
                return String.Format("{0} B", size);

            string[] units = { "kB", "MB", "GB" };
            double value = size / 1000.0;
            int unit = 0;
            // Divides until the value is below 1000 or the unit is GB, the largest:
            // 3,000,000,000,000 bytes is 3,000,000,000 kB, then 3,000,000 MB, then 3000 GB, and
            // the loop stops there.
            while (value >= 1000 && unit < units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            // The current culture sets the decimal separator.
            return String.Format(CultureInfo.CurrentCulture, "{0:0.00} {1}", value, units[unit]);
        }

        private void Run()
        {
            bool completed = false;
            try
            {
                // Started before the size requests, so their time also counts toward
                // DownloadSpeed.
                this.transferWatch.Start();
                // Size phase: each HEAD request finishes before the next file is queried, and a
                // Stop ends the phase early.
                for (int i = 0; i < this.Files.Count && state != State.Canceling; i++)
                {
                    int fileNr = i + 1;
                    this.Raise(() => this.CalculatingFileSize?.Invoke(this, fileNr));
                    // A failed HEAD, such as a 404, throws here and ends the run in Canceled
                    // before any file is written.
                    this.TotalSize += this.GetRemoteSize(this.Files[i]);
                }
                this.SupportsProgress = true;

                // Download phase in Files order; a Stop leaves the current file partly written and
                // the files after it not begun.
                for (int i = 0; i < this.Files.Count && state != State.Canceling; i++)
                    this.DownloadFile(i);

                // Reached only without an exception; a Stop seen during the run still gives false.
                completed = state != State.Canceling;
            }
            catch (Exception)
            {
                // An error in a transfer ends the run as a cancel does.
            }
            this.transferWatch.Stop();
            // Idle is set before the final event, so its handlers already see CanStop false and
            // may call Start again.
            this.SetState(State.Idle);
            this.Raise(completed ? this.Completed : this.Canceled);
        }

        private long GetRemoteSize(FileInfo file)
        {
            using (WebResponse response = CreateRequest(file.Path, "HEAD").GetResponse())
            {
                // ContentLength is -1 when the server sends none, and the listed size is used
                // then.
                return response.ContentLength >= 0 ? response.ContentLength : file.Size;
            }
        }

        private void DownloadFile(int index)
        {
            this.CurrentFile = this.Files[index];
            this.CurrentFileNumber = index + 1;
            this.CurrentFileSize = this.CurrentFile.Size;
            this.CurrentFileProgress = 0;
            // Raised before the request, so handlers see the new file with progress 0.
            this.Raise(this.FileDownloadAttempting);

            string localFile = this.GetLocalPath(this.CurrentFile);
            Directory.CreateDirectory(Path.GetDirectoryName(localFile));

            // target is created before FileDownloadStarted, so a file stopped at once still exists
            // with 0 bytes.
            using (WebResponse response = CreateRequest(this.CurrentFile.Path, "GET").GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(localFile))
            {
                if (response.ContentLength >= 0)
                    this.CurrentFileSize = response.ContentLength;
                this.Raise(this.FileDownloadStarted);

                byte[] buffer = new byte[BlockSize];
                Stopwatch sinceReport = Stopwatch.StartNew();
                int read;
                // state is tested before each Read, so after Stop no further bytes are read.
                while (state != State.Canceling && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    this.CurrentFileProgress += read;
                    this.TotalProgress += read;
                    // Limits ProgressChanged to one event per 100 ms within one file, because the
                    // watch restarts with each file.
                    if (sinceReport.ElapsedMilliseconds >= ProgressInterval)
                    {
                        this.ReportProgress();
                        sinceReport.Restart();
                    }

                    // Holds the transfer here while paused; the pause does not count for the speed.
                    if (!this.resumeSignal.WaitOne(0))
                    {
                        this.transferWatch.Stop();
                        this.resumeSignal.WaitOne();
                        this.transferWatch.Start();
                    }
                }
                // Reports once more at the end of every file, also a stopped one, so handlers get
                // the final numbers.
                this.ReportProgress();
            }
        }

        private void ReportProgress()
        {
            double seconds = this.transferWatch.Elapsed.TotalSeconds;
            // Example: 2,000,000 bytes after 4 s of transfer gives 500,000 B/s; with TotalSize
            // 5,000,000, EstimatedTime is (5,000,000 − 2,000,000) / 500,000 = 6 s.
            this.DownloadSpeed = seconds > 0 ? this.TotalProgress / seconds : 0;
            this.EstimatedTime = this.DownloadSpeed > 0 ? (long)((this.TotalSize - this.TotalProgress) / this.DownloadSpeed) : 0;
            this.Raise(this.ProgressChanged);
        }

        /// <summary>
        /// The file's URL below Product.SourceDirectory, placed below Product.LocalDirectory
        /// </summary>
        private string GetLocalPath(FileInfo file)
        {
            // Requires file.Path to begin with SourceDirectory. Example:
            // ".../710SP0/en/manuals/a.pdf" yields "en/manuals/a.pdf", placed at
            // Product.LocalDirectory\en\manuals\a.pdf.
            string relativePath = file.Path.Substring(this.Product.SourceDirectory.Length).TrimStart('/');
            return Path.Combine(this.Product.LocalDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private HttpWebRequest CreateRequest(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = this.proxy;
            return request;
        }

        private void SetState(State newState)
        {
            this.state = newState;
            // Goes through Raise, so it runs on the start thread when there is a context, also
            // when the worker calls SetState.
            this.Raise(this.StateChanged);
        }

        private void Raise(EventHandler handler)
        {
            // The handler is read when Raise is called; a handler added after that is not invoked
            // for this event.
            this.Raise(() => handler?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Runs the action on the thread that called Start, or directly where that had no
        /// synchronization context
        /// </summary>
        private void Raise(Action action)
        {
            // Send is synchronous: the worker waits until the handler has returned on the start
            // thread, so slow handlers slow the transfer.
            SynchronizationContext startContext = this.context;
            if (startContext != null)
                startContext.Send(unused => action(), null);
            else
                action();
        }
    }
}
