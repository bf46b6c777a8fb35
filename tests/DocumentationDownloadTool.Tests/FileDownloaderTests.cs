/*
 * Runs FileDownloader against the DocsServer listener, which serves a temporary folder by request
 * path. The downloader's proxy points at that listener, so URLs with the SourceDirectory host are
 * answered from the folder. xUnit builds a new instance for each test, so each test has its own
 * folder, port, server and downloader, and Dispose stops the server and deletes the folder. Tests
 * wait on ended, which either final event sets, and check endings for the order of
 * CancelRequested, Completed and Canceled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DocumentationDownloadTool.Background;
using Xunit;

namespace DocumentationDownloadTool.Tests
{
    /// <summary>
    /// FileDownloader against the stand-in documentation server, reached through a proxy pointed
    /// at it, as the window's manual proxy setting does
    /// </summary>
    public class FileDownloaderTests : IDisposable
    {
        /// <summary>
        /// The host is never resolved: requests go to the proxy, and DocsServer uses only the path
        /// /Dokumentation/710SP0, which Serve mirrors below served.
        /// </summary>
        private const string SourceDirectory = "http://www.docs-vendor.example/Dokumentation/710SP0";
        /// <summary>
        /// Upper bound for every wait, so a hung run fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly int port = FreePort();
        private readonly HttpListener server;
        private readonly FileDownloader downloader = new FileDownloader();
        /// <summary>
        /// Set by Completed or Canceled, whichever ends the run.
        /// </summary>
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private readonly List<string> endings = new List<string>();

        public FileDownloaderTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "served"));
            server = DocsServer.Program.Serve(Path.Combine(root, "served"), port);
            downloader.SetProxy(new WebProxy("127.0.0.1", port));
            // GetLocalPath strips SourceDirectory and places the rest below HELP, so the URL
            // .../en/manuals/a.pdf lands in HELP/en/manuals/a.pdf.
            downloader.Product = new Product { LocalDirectory = Path.Combine(root, "HELP"), SourceDirectory = SourceDirectory };
            // Matches the en folder that AddFile's URLs produce; LocalFile builds the expected
            // paths from it.
            downloader.LocalDirectory = Path.Combine(root, "HELP", "en");
            // Does not set ended, because Canceled follows it.
            downloader.CancelRequested += (sender, e) => endings.Add("CancelRequested");
            downloader.Completed += (sender, e) => { endings.Add("Completed"); ended.Set(); };
            downloader.Canceled += (sender, e) => { endings.Add("Canceled"); ended.Set(); };
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(root, true);
        }

        [Fact]
        public void LanguageFileIsSavedAndAMissingOneIsReported()
        {
            byte[] content = Serve("LANGUAGES.xml", 300);
            string localFile = Path.Combine(root, "HELP", "LANGUAGES.xml");

            Assert.True(downloader.DownloadLanguageFile(SourceDirectory + "/LANGUAGES.xml", localFile));
            Assert.Equal(content, File.ReadAllBytes(localFile));
            // The missing file gets a 404, which HttpWebRequest throws as a WebException, so the
            // result is false.
            Assert.False(downloader.DownloadLanguageFile(SourceDirectory + "/missing.xml", Path.Combine(root, "missing.xml")));
        }

        [Fact]
        public void ConnectionCheckGoesThroughTheProxy()
        {
            Assert.True(downloader.CheckInternetConnection());

            // Nothing listens on a new free port, so the connection through this proxy is refused
            // and the check gives false.
            downloader.SetProxy(new WebProxy("127.0.0.1", FreePort()));
            Assert.False(downloader.CheckInternetConnection());
        }

        [Fact]
        public void FilesOfTwoDirsLandInTheirDirsAndTheRunCompletes()
        {
            byte[] first = AddFile("manuals/a.pdf", 50000);
            byte[] second = AddFile("manuals/b.pdf", 10);
            byte[] third = AddFile("notes/c.txt", 3000);
            List<int> sizesCalculated = new List<int>();
            // CalculatingFileSize numbers the files from 1.
            downloader.CalculatingFileSize += (sender, fileNr) => sizesCalculated.Add(fileNr);

            RunToEnd();

            Assert.Equal(new[] { "Completed" }, endings);
            Assert.Equal(new[] { 1, 2, 3 }, sizesCalculated);
            // 50000 + 10 + 3000; DocsServer sets Content-Length on HEAD, so these sizes come from
            // the server.
            Assert.Equal(53010, downloader.TotalSize);
            Assert.Equal(100, downloader.TotalPercentage());
            Assert.Equal(first, File.ReadAllBytes(LocalFile("manuals/a.pdf")));
            Assert.Equal(second, File.ReadAllBytes(LocalFile("manuals/b.pdf")));
            Assert.Equal(third, File.ReadAllBytes(LocalFile("notes/c.txt")));
        }

        [Fact]
        public void PauseHoldsTheTransferAndResumeCompletesIt()
        {
            byte[] content = AddFile("manuals/a.pdf", 400000);
            ManualResetEventSlim paused = new ManualResetEventSlim();
            // FileDownloadStarted comes before the first Read, so the worker writes one block and
            // then holds at its signal check.
            downloader.FileDownloadStarted += (sender, e) => { downloader.Pause(); paused.Set(); };
            downloader.Start();

            Assert.True(paused.Wait(Patience));
            // Gives the worker time to reach its wait; progress is then compared across a further
            // 300 ms.
            Thread.Sleep(200);
            long heldAt = downloader.TotalProgress;
            Thread.Sleep(300);
            Assert.Equal(heldAt, downloader.TotalProgress);
            // At most one 8192-byte block of the 400000 was written.
            Assert.True(heldAt < content.Length);
            Assert.True(downloader.CanResume);

            downloader.Resume();
            Assert.True(ended.Wait(Patience));
            Assert.Equal(new[] { "Completed" }, endings);
            Assert.Equal(content, File.ReadAllBytes(LocalFile("manuals/a.pdf")));
        }

        [Fact]
        public void StopEndsTheRunAtTheNextBlockInCanceled()
        {
            AddFile("manuals/a.pdf", 400000);
            AddFile("manuals/b.pdf", 10);
            // Stop before the first Read ends the loop at once, leaving a.pdf created but empty
            // and b.pdf never requested.
            downloader.FileDownloadStarted += (sender, e) => downloader.Stop();

            RunToEnd();

            Assert.Equal(new[] { "CancelRequested", "Canceled" }, endings);
            Assert.True(new System.IO.FileInfo(LocalFile("manuals/a.pdf")).Length < 400000);
            Assert.False(File.Exists(LocalFile("manuals/b.pdf")));
            Assert.False(downloader.CanStop);
        }

        [Fact]
        public void StopWhilePausedEndsInCanceled()
        {
            AddFile("manuals/a.pdf", 400000);
            ManualResetEventSlim paused = new ManualResetEventSlim();
            downloader.FileDownloadStarted += (sender, e) => { downloader.Pause(); paused.Set(); };
            downloader.Start();
            Assert.True(paused.Wait(Patience));
            // Lets the worker block in its wait, so Stop has to wake it.
            Thread.Sleep(200);

            downloader.Stop();

            Assert.True(ended.Wait(Patience));
            Assert.Equal(new[] { "CancelRequested", "Canceled" }, endings);
        }

        [Fact]
        public void AFileMissingOnTheServerEndsInCanceled()
        {
            AddFile("manuals/a.pdf", 10);
            // Its HEAD request fails in the size phase, so the run ends before any download and
            // without CancelRequested.
            downloader.Files.Add(new FileDownloader.FileInfo(SourceDirectory + "/en/manuals/missing.pdf", 10));

            RunToEnd();

            Assert.Equal(new[] { "Canceled" }, endings);
        }

        [Fact]
        public void SizesAreFormattedInDecimalUnits()
        {
            Assert.Equal("999 B", FileDownloader.FormatSizeDecimal(999));
            // Formatted with the current culture, as the method does, so the expected decimal
            // separator matches.
            Assert.Equal(String.Format("{0:0.00} kB", 1.5), FileDownloader.FormatSizeDecimal(1500));
            Assert.Equal(String.Format("{0:0.00} MB", 2.5), FileDownloader.FormatSizeDecimal(2500000));
            Assert.Equal(String.Format("{0:0.00} GB", 3000.0), FileDownloader.FormatSizeDecimal(3000000000000));
        }

        private void RunToEnd()
        {
            downloader.Start();
            Assert.True(ended.Wait(Patience));
        }

        /// <summary>
        /// Puts a file of random bytes on the server below SourceDirectory
        /// </summary>
        private byte[] Serve(string relativePath, int size)
        {
            byte[] content = new byte[size];
            // Seeded with size, so a given size always yields the same bytes.
            new Random(size).NextBytes(content);
            string path = Path.Combine(root, "served", "Dokumentation", "710SP0", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return content;
        }

        /// <summary>
        /// Serves an English file and lists it for the downloader, as the wizard's compare page does
        /// </summary>
        private byte[] AddFile(string dirAndName, int size)
        {
            // The listed size equals the served size, so the HEAD size and the listed fallback
            // agree.
            downloader.Files.Add(new FileDownloader.FileInfo(SourceDirectory + "/en/" + dirAndName, size));
            return Serve("en/" + dirAndName, size);
        }

        private string LocalFile(string dirAndName)
        {
            return Path.Combine(downloader.LocalDirectory, dirAndName);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; the listener is stopped at once so DocsServer
        /// can bind the port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return freePort;
        }
    }
}
