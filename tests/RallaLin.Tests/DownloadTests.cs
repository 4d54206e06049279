/*
 * Tests FileDownloader, DownloadHelper, DownloadItem, the size formatters and TrackingHelper
 * against LocalHttpServer instances whose handler lambdas write each response. Record subscribes
 * to every downloader event and appends its name to a list. RunOn installs OrderedContext as the
 * current SynchronizationContext, so callbacks the downloader posts queue up there and run only
 * while the test thread pumps them with RunUntil. Portal lines for DownloadItem are encrypted by
 * PortalLine, so parsing is checked end to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RallaLin.Shared.Extensions;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;
using RallaLin.Shared.Variables;
using Xunit;

namespace RallaLin.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// 100000 bytes following i*7 truncated to a byte, for example i=37 gives 259, which
        /// becomes 3, so a chunk written at the wrong offset makes the byte comparisons fail.
        /// </summary>
        private static readonly byte[] Body = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public void FileDownloaderDownloadsWithItsEventsInOrder()
        {
            // The handler serves Body for every path, so the file name in the URL does not matter
            // here.
            using (var server = new LocalHttpServer(c => { LocalHttpServer.Send(c, Body); return true; }))
            using (var folder = new TempFolder())
            using (var downloader = new FileDownloader(server.BaseUrl + "file.bin", "file.bin", folder.Path, true))
            {
                // Handlers are attached before Start so no early event is missed.
                var events = Record(downloader);
                // Start runs while OrderedContext is current, and the test thread then pumps
                // posted events until the downloader reports it is no longer busy.
                RunOnOrderedContext(downloader.Start, () => !downloader.IsBusy);

                // Distinct collapses the repeated ProgressChanged events, so this checks the order
                // in which each event first appears.
                Assert.Equal(new[] { "FileDownloadAttempting", "FileDownloadStarted", "ProgressChanged", "FileDownloadSucceeded", "FileDownloadStopped", "Completed", "Stopped" }, events.Distinct());
                Assert.Equal(Body, File.ReadAllBytes(Path.Combine(folder.Path, "file.bin")));
                Assert.Equal(Body.Length, downloader.TotalSize);
                Assert.Equal(100d, downloader.TotalPercentage());
                Assert.Equal(100d, downloader.CurrentFilePercentage());
                Assert.False(downloader.HasBeenCanceled);
                // The assertion fixes how many requests the server sees for this single download.
                Assert.Equal(3, server.Requests.Count);
            }

            // A downloader built without a URL throws when TotalSize is read.
            Assert.Throws<InvalidOperationException>(() => new FileDownloader(false).TotalSize);
        }

        [Fact]
        public void PauseHoldsTheCopyUntilResume()
        {
            // The gate is passed to Send, and the test sets it only after it has paused or stopped
            // the download.
            using (var gate = new ManualResetEventSlim())
            using (var server = new LocalHttpServer(c => { LocalHttpServer.Send(c, Body, gate); return true; }))
            using (var folder = new TempFolder())
            using (var downloader = new FileDownloader(server.BaseUrl + "file.bin", "file.bin", folder.Path, false))
            {
                var events = Record(downloader);
                var context = new OrderedContext();
                RunOn(context, () =>
                {
                    downloader.Start();
                    // Pausing only after the first progress event puts the pause in the middle of
                    // the copy.
                    context.RunUntil(() => events.Contains("ProgressChanged"));
                    downloader.Pause();
                    // After Pause the flags swap: it cannot be paused again and can be resumed.
                    Assert.True(downloader.IsPaused && !downloader.CanPause && downloader.CanResume);
                    // Setting the gate frees the server, so any progress that stays flat from here
                    // on is held by the downloader itself.
                    gate.Set();
                    // With done always false, RunUntil pumps for the whole timeout, first as a
                    // settling period and then as a 300 ms window in which the progress must not
                    // move.
                    context.RunUntil(() => false, 500);
                    long held = downloader.CurrentFileProgress;
                    context.RunUntil(() => false, 300);
                    Assert.Equal(held, downloader.CurrentFileProgress);
                    // Progress below the full length shows that the pause took effect before the
                    // copy finished.
                    Assert.True(held < Body.Length);

                    downloader.Resume();
                    context.RunUntil(() => !downloader.IsBusy);
                });

                Assert.Contains("Paused", events);
                Assert.Contains("Resumed", events);
                Assert.Contains("Completed", events);
                Assert.Equal(Body, File.ReadAllBytes(Path.Combine(folder.Path, "file.bin")));
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void StopCancelsAndDeletesThePartialFileUnlessAskedToKeepIt(bool keep)
        {
            using (var gate = new ManualResetEventSlim())
            using (var server = new LocalHttpServer(c => { LocalHttpServer.Send(c, Body, gate); return true; }))
            using (var folder = new TempFolder())
            using (var downloader = new FileDownloader(server.BaseUrl + "file.bin", "file.bin", folder.Path, false))
            {
                var events = Record(downloader);
                var context = new OrderedContext();
                RunOn(context, () =>
                {
                    downloader.Start();
                    context.RunUntil(() => events.Contains("ProgressChanged"));
                    // Stop() is expected to delete the partial file, and Stop(false) to keep it.
                    if (keep) downloader.Stop(false); else downloader.Stop();
                    // CanStop turns false as soon as Stop is called, before the worker has
                    // finished.
                    Assert.False(downloader.CanStop);
                    gate.Set();
                    // IsBusy turns false at Stop already; the worker is done when Stopped arrives.
                    context.RunUntil(() => events.Contains("Stopped"));
                });

                // DeletingFilesAfterCancel is raised only on the path that removes the file.
                Assert.Equal(!keep, events.Contains("DeletingFilesAfterCancel"));
                Assert.Contains("Canceled", events);
                Assert.DoesNotContain("Completed", events);
                Assert.DoesNotContain("FileDownloadSucceeded", events);
                Assert.True(downloader.HasBeenCanceled);
                Assert.Equal(keep, File.Exists(Path.Combine(folder.Path, "file.bin")));
            }
        }

        [Fact]
        public void UnreachableUrlRaisesFileDownloadFailed()
        {
            using (var folder = new TempFolder())
            using (var downloader = new FileDownloader("http://127.0.0.1:" + LocalHttpServer.FreePort() + "/none.bin", "none.bin", folder.Path, true))
            {
                Exception failure = null;
                downloader.FileDownloadFailed += (s, ex) => failure = ex;
                var events = Record(downloader);
                RunOnOrderedContext(downloader.Start, () => !downloader.IsBusy);

                Assert.NotNull(failure);
                // This list is compared without Distinct. Only these three events arrive, with no
                // attempting or started events, and Completed and Stopped still follow the
                // failure.
                Assert.Equal(new[] { "FileDownloadFailed", "Completed", "Stopped" }, events);
            }
        }

        [Fact]
        public void AResponseWithoutALengthIsReadToItsEndAndACutOneFails()
        {
            using (var server = new LocalHttpServer(c =>
            {
                // "/chunked.bin" gets the whole body without a length, and every other path gets a
                // truncated response.
                if (c.Request.Url.AbsolutePath == "/chunked.bin")
                {
                    // With SendChunked, HttpListener sends no Content-Length and uses chunked
                    // transfer encoding, so the downloader must read until the stream ends.
                    c.Response.SendChunked = true;
                    c.Response.OutputStream.Write(Body, 0, Body.Length);
                    return true;
                }
                // Announces the whole body, sends part of it and drops the connection.
                c.Response.ContentLength64 = Body.Length;
                c.Response.OutputStream.Write(Body, 0, 20000);
                c.Response.OutputStream.Flush();
                // Abort drops the connection after 20000 of the 100000 announced bytes, so the
                // client receives fewer bytes than the length it was promised.
                c.Response.Abort();
                return true;
            }))
            using (var folder = new TempFolder())
            using (var chunked = new FileDownloader(server.BaseUrl + "chunked.bin", "chunked.bin", folder.Path, false))
            using (var cut = new FileDownloader(server.BaseUrl + "cut.bin", "cut.bin", folder.Path, false))
            {
                var chunkedEvents = Record(chunked);
                RunOnOrderedContext(chunked.Start, () => !chunked.IsBusy);
                Assert.Contains("FileDownloadSucceeded", chunkedEvents);
                Assert.Equal(Body, File.ReadAllBytes(Path.Combine(folder.Path, "chunked.bin")));

                var cutEvents = Record(cut);
                RunOnOrderedContext(cut.Start, () => !cut.IsBusy);
                // A cut transfer must leave the downloader idle and failed, never succeeded.
                Assert.False(cut.IsBusy);
                Assert.Contains("FileDownloadFailed", cutEvents);
                Assert.DoesNotContain("FileDownloadSucceeded", cutEvents);
            }
        }

        [Fact]
        public void SizesFormatInBinaryAndDecimalSteps()
        {
            // Expected strings use 1.5.ToString() so the decimal separator follows the current
            // culture. 1536/1024 = 1.5 KiB, while 1023 is below one step and stays in bytes.
            Assert.Equal(1.5.ToString() + "KiB", FileDownloader.FormatSizeBinary(1536));
            Assert.Equal("1023B", FileDownloader.FormatSizeBinary(1023));
            // The decimal steps are 1000: 1500 gives 1.5 kB, and 1234567 rounded to 2 digits gives
            // 1.23 MB.
            Assert.Equal(1.5.ToString() + "kB", FileDownloader.FormatSizeDecimal(1500));
            Assert.Equal("999B", FileDownloader.FormatSizeDecimal(999));
            Assert.Equal(1.23.ToString() + "MB", FileDownloader.FormatSizeDecimal(1234567, 2));
        }

        [Fact]
        public async Task DownloadHelperDownloadsInItsThreeWays()
        {
            using (var server = new LocalHttpServer(c => { LocalHttpServer.Send(c, Body); return true; }))
            using (var folder = new TempFolder())
            {
                string url = server.BaseUrl + "file.bin";
                // StartDownload blocks and reports success as a bool, so it is run on a pool
                // thread.
                Assert.True(await Task.Run(() => DownloadHelper.StartDownload(folder.Path, "sync.bin", url)));
                Assert.Equal(Body, File.ReadAllBytes(Path.Combine(folder.Path, "sync.bin")));
                string unreachable = "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/x";
                Assert.False(await Task.Run(() => DownloadHelper.StartDownload(folder.Path, "none.bin", unreachable)));
                // The synchronous call fails when the target folder is missing, whereas the
                // asynchronous call below writes into a folder that does not exist yet.
                Assert.False(await Task.Run(() => DownloadHelper.StartDownload(Path.Combine(folder.Path, "missing"), "sync.bin", url)));

                var lines = new ConcurrentQueue<string>();
                Action<string> onProgress = lines.Enqueue;
                // ProgressUpdated is static, so the handler is removed in finally to keep it from
                // collecting lines from other tests.
                DownloadHelper.ProgressUpdated += onProgress;
                try
                {
                    string newFolder = Path.Combine(folder.Path, "new");
                    Assert.True(await Task.Run(() => DownloadHelper.StartDownloadAsync(newFolder, "async.bin", url)));
                    Assert.Equal(Body, File.ReadAllBytes(Path.Combine(newFolder, "async.bin")));
                }
                finally
                {
                    DownloadHelper.ProgressUpdated -= onProgress;
                }

                Assert.Contains("Downloading async.bin 100%", lines);
                // The last two progress lines are the completion message followed by an empty
                // string.
                Assert.Equal(new[] { "Download of async.bin completed.", string.Empty }, lines.Skip(lines.Count - 2));

                // DownloadItemSimple returns a path to a temporary file, which the caller deletes.
                string temp = DownloadHelper.DownloadItemSimple(url);
                try
                {
                    Assert.Equal(Body, File.ReadAllBytes(temp));
                }
                finally
                {
                    File.Delete(temp);
                }
            }
        }

        [Fact]
        public void DownloadItemReadsLegacyAndPortalLines()
        {
            // A legacy line is split on '|'. This one has eight fields, and the flags read from
            // 1|0|1 set AutoClose and Execute; the fields it lacks leave OpenDownloadFolder false
            // and PasskeySubmitted null.
            var shortLegacy = new DownloadItem("Tool|C:\\Tools|tool.zip|http://host/tool.zip|1234|1|0|1");
            Assert.True(shortLegacy.IsLegacy);
            Assert.Equal("tool.zip", shortLegacy.FileName);
            Assert.Equal(1234L, shortLegacy.FileSize);
            Assert.True(shortLegacy.AutoCloseDownload && shortLegacy.ExecuteAfterDownload);
            Assert.False(shortLegacy.DeleteAfterExecute || shortLegacy.OpenDownloadFolder);
            Assert.Null(shortLegacy.PasskeySubmitted);

            // In the longer legacy line the ninth field sets OpenDownloadFolder, and the fields
            // produced by Hex are decoded back to text.
            var fullLegacy = new DownloadItem("Tool|C:\\Tools|tool.zip|http://host/tool.zip|1|0|0|0|1|x|" + Hex("pass") + "|42|" + Hex("tok") + "|y|" + Hex("ek") + "|" + Hex("app"));
            Assert.True(fullLegacy.OpenDownloadFolder);
            Assert.Equal("pass", fullLegacy.PasskeySubmitted);
            Assert.Equal(42, fullLegacy.CustIdSubmitted);
            Assert.Equal("tok", fullLegacy.TokenSubmitted);
            Assert.Equal("ek", fullLegacy.Ek);
            Assert.Equal("app", fullLegacy.AppPassSubmitted);

            // After decryption, the portal fields are title, extension, size, URL, EK, hex
            // passkey, customer id, hex token, folder, extract folder, file to execute, arguments,
            // two flags and hex app pass. The extension is upper-cased, and FileName is the title
            // passed through GetSafeFilename("_") plus that extension, which removes the ':' and
            // '/'.
            var exe = new DownloadItem(PortalLine("s3cret", "Setup: Tool/v2|exe|2048|https://host/setup|EK|" + Hex("pass") + "|7|" + Hex("tok") + "|C:\\Down|DTXPROGFILES|setup.exe|/q|1|1|" + Hex("app")));
            Assert.True(exe.IsPortalDownload);
            Assert.False(exe.IsLegacy);
            Assert.Equal("EXE", exe.Extension);
            Assert.Equal("Setup: Tool/v2".GetSafeFilename("_") + ".EXE", exe.FileName);
            Assert.DoesNotContain("/", exe.FileName);
            Assert.Equal(2048L, exe.FileSize);
            Assert.Equal("https://host/setup", exe.DownloadUrl);
            Assert.Equal("pass", exe.PasskeySubmitted);
            Assert.Equal(7, exe.CustIdSubmitted);
            Assert.Equal("tok", exe.TokenSubmitted);
            Assert.Equal("app", exe.AppPassSubmitted);
            Assert.Equal("DTXPROGFILES", exe.ExtractFolder);
            Assert.Equal("setup.exe", exe.FileToExecute);
            Assert.Equal("/q", exe.Arguments);
            Assert.True(exe.AutoCloseDownload);
            Assert.True(exe.OpenDownloadFolder);

            // An entry of type "url" gets no file name, and its flags stay false.
            var url = new DownloadItem(PortalLine("other", "Portal page|url|0|https://host/page|EK|00|1|00|||||0|0|00"));
            Assert.Null(url.FileName);
            Assert.False(url.ExecuteAfterDownload || url.DeleteAfterExecute || url.OpenDownloadFolder);

            // The ciphertext is kept but the secret in the second field is replaced, so the
            // derived key differs and decryption throws. ThrowsAny also accepts subclasses such as
            // a padding error.
            Assert.ThrowsAny<CryptographicException>(() => new DownloadItem("SUPPORTTOOLPORTAL|wrong" + PortalLine("s3cret", "a|pdf").Substring("SUPPORTTOOLPORTAL|s3cret".Length)));
        }

        [Fact]
        public void TrackingRequestsTheSegmentsFileAndSwallowsFailures()
        {
            // TrackingUrl is static shared state, so it is saved here and restored in finally.
            string saved = StaticVariables.TrackingUrl;
            try
            {
                TrackingHelper.InitializeTracker("Test Tool");
                // InitializeTracker puts the tool name into the URL and leaves {0} for the segment
                // that OpenTrackUrl fills in.
                Assert.Equal("https://tracking.example/SupportTools/Tracking/Test Tool/{0}/Tracking.txt", StaticVariables.TrackingUrl);

                using (var server = new LocalHttpServer(c => { LocalHttpServer.Send(c, Encoding.ASCII.GetBytes("ok")); return true; }))
                {
                    StaticVariables.TrackingUrl = server.BaseUrl + "Tracking/TestTool/{0}/Tracking.txt";
                    TrackingHelper.OpenTrackUrl("Started");
                    // TryTake waits up to 5000 ms for the server to record the path, so the test
                    // passes even if the request arrives after OpenTrackUrl returns.
                    Assert.True(server.Requests.TryTake(out string path, 5000));
                    Assert.Equal("/Tracking/TestTool/Started/Tracking.txt", path);
                }

                StaticVariables.TrackingUrl = "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/{0}";
                // There is no assertion here: the test passes only if the failed request does not
                // throw.
                TrackingHelper.OpenTrackUrl("Unreachable");
            }
            finally
            {
                StaticVariables.TrackingUrl = saved;
            }
        }

        /// <summary>
        /// Two upper-case hex digits per ASCII byte, for example "ek" gives 0x65 0x6B, which
        /// becomes "656B".
        /// </summary>
        private static string Hex(string text) => string.Concat(Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));

        /// <summary>
        /// Builds a portal line the way the portal does: AES-256-CBC under a PBKDF2 key of the
        /// secret and today's salt, Base64 of the IV length, the IV and the cipher bytes.
        /// </summary>
        private static string PortalLine(string secret, string fields)
        {
            // The salt is the current local time formatted with month and day names, so it depends
            // on culture and changes at local midnight, and the line must be parsed on the day it
            // is built.
            byte[] salt = Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyyMMddMMMddd"));
            using (var key = new Rfc2898DeriveBytes(secret, salt))
            using (var aes = Aes.Create())
            using (var ms = new MemoryStream())
            {
                // 32 derived bytes make an AES-256 key, and Aes.Create supplies a random IV.
                aes.Key = key.GetBytes(32);
                // The layout is a 4-byte IV length in BitConverter's machine byte order, then the
                // IV, then the ciphertext.
                ms.Write(BitConverter.GetBytes(aes.IV.Length), 0, 4);
                ms.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream writes the final padded block, so ToArray must come
                // after this block. ToArray still works on a MemoryStream that has been closed.
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(fields);
                    cs.Write(plain, 0, plain.Length);
                }

                return "SUPPORTTOOLPORTAL|" + secret + "|" + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Subscribes to all twelve events and returns the live list, which keeps growing after
        /// this method returns.
        /// </summary>
        private static List<string> Record(FileDownloader downloader)
        {
            var events = new List<string>();
            // The lock protects the list if a handler runs on a thread other than the one pumping.
            void On(string name) { lock (events) events.Add(name); }
            downloader.FileDownloadAttempting += (s, e) => On("FileDownloadAttempting");
            downloader.FileDownloadStarted += (s, e) => On("FileDownloadStarted");
            downloader.ProgressChanged += (s, e) => On("ProgressChanged");
            downloader.FileDownloadSucceeded += (s, e) => On("FileDownloadSucceeded");
            downloader.FileDownloadStopped += (s, e) => On("FileDownloadStopped");
            downloader.FileDownloadFailed += (s, e) => On("FileDownloadFailed");
            downloader.DeletingFilesAfterCancel += (s, e) => On("DeletingFilesAfterCancel");
            downloader.Paused += (s, e) => On("Paused");
            downloader.Resumed += (s, e) => On("Resumed");
            downloader.Canceled += (s, e) => On("Canceled");
            downloader.Completed += (s, e) => On("Completed");
            downloader.Stopped += (s, e) => On("Stopped");
            return events;
        }

        private static void RunOnOrderedContext(Action start, Func<bool> done)
        {
            var context = new OrderedContext();
            RunOn(context, () =>
            {
                start();
                context.RunUntil(done);
            });
        }

        /// <summary>
        /// The previous context is restored even when the action throws, so code that runs later on
        /// this thread does not inherit OrderedContext.
        /// </summary>
        private static void RunOn(SynchronizationContext context, Action action)
        {
            SynchronizationContext saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
        }

        /// <summary>
        /// Runs posted callbacks one at a time on the thread that pumps it, as a UI thread does, so
        /// the downloader's events arrive in the order they were raised.
        /// </summary>
        private sealed class OrderedContext : SynchronizationContext
        {
            /// <summary>
            /// Post may be called from any thread, and BlockingCollection makes those adds safe.
            /// </summary>
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is overridden, so Send keeps the base behaviour of running inline on the
            /// caller.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

            /// <summary>
            /// done is checked before every take, and each take waits at most 20 ms, so both the
            /// condition and the deadline are rechecked often. On timeout the method returns
            /// quietly and leaves the caller's assertions to fail.
            /// </summary>
            public void RunUntil(Func<bool> done, int timeoutMs = 20000)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (!done() && DateTime.UtcNow < end)
                {
                    // Callbacks run one at a time on the pumping thread, in the order they were
                    // posted.
                    if (_queue.TryTake(out Action action, 20)) action();
                }
            }
        }
    }
}
