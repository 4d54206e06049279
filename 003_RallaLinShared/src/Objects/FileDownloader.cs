/*
 * Downloads one URL to a local file on a BackgroundWorker thread, with optional total-size
 * calculation, pause, resume and stop. Start, Stop, Pause and Resume only change the IsBusy and
 * IsPaused properties. The IsBusy setter starts the worker or requests its cancellation, and the
 * worker's loop checks both flags between reads. Everything the worker announces goes through
 * ReportProgress: the progress number selects an InvokeType, and the user state carries an Event
 * value or an exception. bgwDownloader_ProgressChanged turns these back into public events on the
 * caller's context, and RunWorkerCompleted clears the flags and reports Canceled or Completed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;

namespace RallaLin.Shared.Objects
{
    public class FileDownloader : IDisposable
    {
        #region Members

        private const int DefaultDecimals = 2;
        private bool _mSupportsProgress;
        private int _mPackageSize;
        private int _mStopWatchCycles;
        private readonly bool _mDisposed;
        private bool _mBusy;
        private bool _mPaused;
        /// <summary>
        /// Set to the opposite of each new IsBusy value, so it becomes true on Stop and false on
        /// Start. RunWorkerCompleted reads it to choose between Canceled and Completed.
        /// </summary>
        private bool _mCanceled;
        /// <summary>
        /// Bytes read so far for the file. The worker thread writes it and the progress properties
        /// read it.
        /// </summary>
        private long _mCurrentFileProgress;
        /// <summary>
        /// Bytes read since the last Start. The IsBusy setter zeroes it before launching the
        /// worker.
        /// </summary>
        private long _mTotalProgress;
        private long _mCurrentFileSize;
        /// <summary>
        /// Last computed throughput in bytes per second, refreshed once every StopWatchCyclesAmount
        /// reads.
        /// </summary>
        private int _mCurrentSpeed;
        private string _mUrl;
        private string _mLocalDirectory;
        private string _mFileName;
        /// <summary>
        /// Content length reported by the extra request in CalculateFilesSize. It is only filled in
        /// when SupportsProgress is on.
        /// </summary>
        private long _mTotalSize;

        /// <summary>
        /// A single worker reused for every Start. Its handlers are wired once in Initialize.
        /// </summary>
        private readonly BackgroundWorker _bgwDownloader = new BackgroundWorker();
        #endregion Members

        #region Events
        public event EventHandler Started;
        public event EventHandler Paused;
        public event EventHandler Resumed;
        public event EventHandler CancelRequested;
        public event EventHandler DeletingFilesAfterCancel;
        public event EventHandler Canceled;
        public event EventHandler Completed;
        public event EventHandler Stopped;
        public event EventHandler IsBusyChanged;
        public event EventHandler IsPausedChanged;
        public event EventHandler StateChanged;
        public event EventHandler CalculationFileSizesStarted;
        public event CalculatingFileSizeEventHandler CalculatingFileSize;
        public event EventHandler FileSizesCalculationComplete;
        public event EventHandler FileDownloadAttempting;
        public event EventHandler FileDownloadStarted;
        public event EventHandler FileDownloadStopped;
        public event EventHandler FileDownloadSucceeded;
        public event FailEventHandler FileDownloadFailed;
        public event EventHandler ProgressChanged;
        public delegate void CalculatingFileSizeEventHandler(object sender, int fileNr);
        public delegate void FailEventHandler(object sender, Exception ex);
        #endregion Events

        #region Event fire helper classes
        /// <summary>
        /// Sent as the ProgressPercentage argument of ReportProgress, which throws for values
        /// outside 0 to 100, so new members must stay in that range.
        /// </summary>
        private enum InvokeType
        {
            EventRaiser = 0,
            FileDownloadFailedRaiser = 1,
            CalculatingFileNrRaiser = 2
        }

        /// <summary>
        /// Sent as the user state of ReportProgress when the InvokeType is EventRaiser, and names
        /// which public event to raise.
        /// </summary>
        private enum Event
        {
            CalculationFileSizesStarted,
            FileSizesCalculationComplete,
            DeletingFilesAfterCancel,
            FileDownloadAttempting,
            FileDownloadStarted,
            FileDownloadStopped,
            FileDownloadSucceeded,
            ProgressChanged
        }
        #endregion Event fire helper classes
        #region Construction
        public FileDownloader()
        {
            Initialize(false);
        }

        public FileDownloader(bool supportsProgress)
        {
            Initialize(supportsProgress);
        }

        public FileDownloader(string url, string fileName, string folderPathDownloads, bool supportsProgress)
        {
            Initialize(supportsProgress);
            Url = url;
            LocalDirectory = folderPathDownloads;
            FileName = fileName;
        }

        /// <summary>
        /// Shared by all constructors. It wires the worker handlers once per instance and sets the
        /// defaults: 4096 bytes per read, and a speed sample every 20 reads.
        /// </summary>
        private void Initialize(bool supportsProgress)
        {
            // ReportProgress throws unless this is set, and every event from the worker goes
            // through it.
            _bgwDownloader.WorkerReportsProgress = true;
            // Required for CancelAsync, which Stop reaches through the IsBusy setter.
            _bgwDownloader.WorkerSupportsCancellation = true;

            _bgwDownloader.DoWork += bgwDownloader_DoWork;
            _bgwDownloader.RunWorkerCompleted += bgwDownloader_RunWorkerCompleted;
            _bgwDownloader.ProgressChanged += bgwDownloader_ProgressChanged;

            SupportsProgress    = supportsProgress;
            PackageSize         = 4096;
            StopWatchCyclesAmount = 20;
            DeleteCompletedFilesAfterCancel = true;
        }

        #endregion Construction Stuff
        #region Properties
        public string Url
        {
            get { return _mUrl; }
            set
            {
                if (Url != value)
                {
                    _mUrl = value;
                }
            }
        }

        public string LocalDirectory
        {
            get { return _mLocalDirectory; }
            set
            {
                if (LocalDirectory != value)
                {
                    _mLocalDirectory = value;
                }
            }
        }

        public string FileName
        {
            get { return _mFileName; }
            set
            {
                if (FileName != value)
                {
                    _mFileName = value;
                }
            }
        }

        public bool SupportsProgress
        {
            get { return _mSupportsProgress; }
            set
            {
                // DoWork reads this flag at the start of a run to decide whether to make the extra
                // size request, so it cannot change while a download runs.
                if (IsBusy)
                {
                    throw new InvalidOperationException("You can not change the SupportsProgress property during the download");
                }

                _mSupportsProgress = value;
            }
        }

        public bool DeleteCompletedFilesAfterCancel { get; set; }

        public int PackageSize
        {
            get { return _mPackageSize; }
            set
            {
                if (value > 0)
                {
                    _mPackageSize = value;
                    return;
                }
                throw new InvalidOperationException("The PackageSize needs to be greather then 0");
            }
        }

        public int StopWatchCyclesAmount
        {
            get { return _mStopWatchCycles; }
            set
            {
                if (value > 0)
                {
                    _mStopWatchCycles = value;
                    return;
                }
                throw new InvalidOperationException("The StopWatchCyclesAmount needs to be greather then 0");
            }
        }

        /// <summary>
        /// Setting true starts a run and setting false requests cancellation, and both raise
        /// StateChanged. Setting the current value again does nothing. RunWorkerCompleted later
        /// resets the backing field directly, without passing through here.
        /// </summary>
        public bool IsBusy
        {
            get { return _mBusy; }
            set
            {
                if (IsBusy == value) return;

                _mBusy          = value;
                _mCanceled      = !value;

                if (IsBusy) {
                    _mTotalProgress = 0;
                    // RunWorkerAsync throws InvalidOperationException if the worker from an
                    // earlier run is still finishing, for example after a Stop whose Stopped event
                    // has not arrived yet.
                    _bgwDownloader.RunWorkerAsync();

                    if (Started != null)
                        Started(this, new EventArgs());

                    if (IsBusyChanged != null)
                        IsBusyChanged(this, new EventArgs());

                    if (StateChanged != null)
                        StateChanged(this, new EventArgs());
                }
                else {
                    // Clearing pause first lets the worker leave its sleep loop and see the
                    // pending cancellation; otherwise a paused download would never end.
                    // IsBusyChanged is not raised here but later, in RunWorkerCompleted.
                    _mPaused = false;
                    _bgwDownloader.CancelAsync();

                    if (CancelRequested != null)
                        CancelRequested(this, new EventArgs());

                    if (StateChanged != null)
                        StateChanged(this, new EventArgs());
                }
            }
        }

        public bool IsPaused
        {
            get { return _mPaused; }
            set
            {
				// Pausing is ignored when no download is running. The worker itself only waits,
				// checking this flag every 100 ms.
				if (!IsBusy) return;
				if (IsPaused == value) return;

                _mPaused = value;

                if (IsPaused) {
                    if (Paused != null)
                        Paused(this, new EventArgs());
                }
                else {
                    if (Resumed != null)
                        Resumed(this, new EventArgs());
                }

                if (IsPausedChanged != null)
                    IsPausedChanged(this, new EventArgs());

                if (StateChanged != null)
                    StateChanged(this, new EventArgs());
            }
        }

        public bool CanStart
        {
            get { return !IsBusy; }
        }

        public bool CanPause
        {
            // CancellationPending stays true from Stop until the worker finishes, so these guards
            // return false during that window.
            get { return IsBusy && !IsPaused && !_bgwDownloader.CancellationPending; }
        }

        public bool CanResume
        {
            get { return IsBusy && IsPaused && !_bgwDownloader.CancellationPending; }
        }

        public bool CanStop
        {
            get { return IsBusy && !_bgwDownloader.CancellationPending; }
        }

        public long TotalSize
        {
            get
            {
                // Only in this mode does CalculateFilesSize run and fill the total, so other modes
                // throw.
                if (SupportsProgress) {
                    return _mTotalSize;
                }
                throw new InvalidOperationException("This FileDownloader that it doesn't support progress. Modify SupportsProgress to state that it does support progress to get the total size.");
            }
        }

        public long TotalProgress
        {
            get { return _mTotalProgress; }
        }

        public long CurrentFileProgress
        {
            get { return _mCurrentFileProgress; }
        }

        public double TotalPercentage()
        {
            return TotalPercentage(DefaultDecimals);
        }

        /// <summary>
        /// Example: 512 of 2048 bytes gives 512 / 2048 * 100 = 25, rounded to the given number of
        /// decimals.
        /// </summary>
        public double TotalPercentage(int decimals)
        {
            if (SupportsProgress) {
                return System.Math.Round((double)TotalProgress / TotalSize * 100, decimals);
            }
            throw new InvalidOperationException("This FileDownloader that it doesn't support progress. Modify SupportsProgress to state that it does support progress.");
        }

        public double CurrentFilePercentage()
        {
            return CurrentFilePercentage(DefaultDecimals);
        }

        /// <summary>
        /// Works without SupportsProgress because CurrentFileSize comes from the download response
        /// itself.
        /// </summary>
        public double CurrentFilePercentage(int decimals)
        {
            return System.Math.Round((double)CurrentFileProgress / CurrentFileSize * 100, decimals);
        }

        public int DownloadSpeed
        {
            get { return _mCurrentSpeed; }
        }

        public long CurrentFileSize
        {
            get { return _mCurrentFileSize; }
        }

        public bool HasBeenCanceled
        {
            get { return _mCanceled; }
        }

        #endregion Properties

        #region Methods

        public void Start()
        {
            IsBusy = true;
        }

        public void Pause()
        {
            IsPaused = true;
        }

        public void Resume()
        {
            IsPaused = false;
        }

        public void Stop()
        {
            IsBusy = false;
        }

        public void Stop(bool deleteCompletedFiles)
        {
            DeleteCompletedFilesAfterCancel = deleteCompletedFiles;
            Stop();
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static string FormatSizeBinary(long size)
        {
            return FormatSizeBinary(size, DefaultDecimals);
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 and picks the matching binary unit:
        /// 1536 becomes 1.5 at order 1, giving 1.5KiB. The number is formatted with the current
        /// culture.
        /// </summary>
        public static string FormatSizeBinary(long size, int decimals)
        {
            string[] sizes = { "B", "KiB", "MiB", "GiB", "TiB", "PiB", "EiB", "ZiB", "YiB" };
            double formattedSize = size;

            int sizeOrder = 0;
            while (formattedSize >= 1024d && sizeOrder < sizes.Length) {
                formattedSize /= 1024d;
                sizeOrder++;
            }

            return System.Math.Round(formattedSize, decimals) + sizes[sizeOrder];
        }

        public static string FormatSizeDecimal(long size)
        {
            return FormatSizeDecimal(size, DefaultDecimals);
        }

        /// <summary>
        /// Same as FormatSizeBinary but in steps of 1000: 1500 becomes 1.5kB, and 999 stays 999B.
        /// </summary>
        public static string FormatSizeDecimal(long size, int decimals)
        {
            string[] sizes = { "B", "kB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            double formattedSize = size;

            int sizeOrder = 0;
            while (formattedSize >= 1000d && sizeOrder < sizes.Length) {
                formattedSize /= 1000d;
                sizeOrder++;
            }

            return System.Math.Round(formattedSize, decimals) + sizes[sizeOrder];
        }
        #endregion Methods

        #region Permament BGW

        /// <summary>
        /// Disposes the worker only when disposing is true, which is what the public Dispose
        /// passes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_mDisposed) {
                if (disposing) {
                    _bgwDownloader.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. It checks the URL with one request, optionally sizes it with a
        /// second, downloads with a third, and deletes the local file when the run ended through a
        /// stop request, unless DeleteCompletedFilesAfterCancel is off. No result or cancel flag is
        /// set on the event args; completion is judged from HasBeenCanceled instead.
        /// </summary>
        private void bgwDownloader_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!IsValid()) {
                return;
            }

            if (SupportsProgress) {
                CalculateFilesSize();
            }

            DownloadFile();

            // CancellationPending remains true after the loop exits early on Stop, so this branch
            // runs only for stopped downloads; Stop(false) keeps the file.
            if (_bgwDownloader.CancellationPending && DeleteCompletedFilesAfterCancel) {
                FireEventFromBgw(Event.DeletingFilesAfterCancel);
                CleanUpFiles();
            }
        }

        /// <summary>
        /// Makes a full request and closes the response. Any exception, from a malformed URL to an
        /// HTTP error status, is reported through FileDownloadFailed and ends the run.
        /// </summary>
        private bool IsValid()
        {
            try {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpWebResponse.Close();

                return true;
            }
            catch (Exception ex) {
                _bgwDownloader.ReportProgress((int)InvokeType.FileDownloadFailedRaiser, ex);
                return false;
            }
        }

        /// <summary>
        /// Takes the total from a separate request's ContentLength; TotalPercentage divides by this
        /// value.
        /// </summary>
        private void CalculateFilesSize()
        {
            FireEventFromBgw(Event.CalculationFileSizesStarted);
            _mTotalSize = 0;

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
            HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            _mTotalSize += webResponse.ContentLength;
            webResponse.Close();

            FireEventFromBgw(Event.FileSizesCalculationComplete);
        }

        /// <summary>
        /// Hands a parameterless event to the caller's context through ReportProgress, so it is
        /// raised later, not synchronously.
        /// </summary>
        private void FireEventFromBgw(Event eventName)
        {
            _bgwDownloader.ReportProgress((int)InvokeType.EventRaiser, eventName);
        }

        /// <summary>
        /// Creates the target file first, then requests the URL and copies the response in
        /// PackageSize chunks while honoring pause and stop. Once the file is open, every path
        /// closes it and any response, and reports any exception through FileDownloadFailed.
        /// FileDownloadStopped is raised on every path except an exception from the copy loop
        /// itself.
        /// </summary>
        private void DownloadFile()
        {
            // FileMode.Create truncates an existing file of the same name, so a failed or stopped
            // run leaves an empty or partial file unless CleanUpFiles deletes it.
            FileStream fileStream = new FileStream(LocalDirectory + @"\" + FileName, FileMode.Create);
            HttpWebResponse webResponse = null;

            try {
                _mCurrentFileSize = 0;

                FireEventFromBgw(Event.FileDownloadAttempting);

                long responseLength = 0;
                byte[] buffer = new byte[PackageSize];
                Stopwatch sw = new Stopwatch();
                int swCounter = 0;
                Exception exception = null;
                // A failure to get the response is stored in exception instead of being thrown, so
                // the started, failed and stopped events still fire in that order.
                try {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
                    httpWebRequest.Timeout = 5000;
                    webResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                    responseLength = webResponse.ContentLength;
                }
                catch (Exception ex) {
                    exception = ex;
                }
                // Stays 0 when the request failed, and CurrentFileSize then reports 0.
                _mCurrentFileSize = responseLength;

                FireEventFromBgw(Event.FileDownloadStarted);

                if (exception == null) {
                    _mCurrentFileProgress = 0;

                    // Ends once the byte count reaches the announced ContentLength, or the
                    // response ends when no length was announced (-1), or a stop is requested.
                    // The check happens only between reads.
                    while ((responseLength < 0 || _mCurrentFileProgress < responseLength) && !_bgwDownloader.CancellationPending) {
                        // Blocks the worker thread while paused. Stop clears the pause flag so
                        // this wait ends.
                        while (IsPaused) {
                            Thread.Sleep(100);
                        }

                        sw.Start();

                        Stream streamResponse = webResponse.GetResponseStream();
                        if (streamResponse != null) {
                            // Read may return fewer bytes than PackageSize, so only currentRead
                            // bytes are counted and written.
                            int currentRead = streamResponse.Read(buffer, 0, PackageSize);
                            // 0 means the response has ended: the whole file when no length was
                            // announced, otherwise a connection closed early, which fails the run.
                            if (currentRead == 0) {
                                if (responseLength < 0) {
                                    break;
                                }
                                throw new IOException("The connection closed after " + _mCurrentFileProgress + " of " + responseLength + " bytes.");
                            }

                            _mCurrentFileProgress += currentRead;
                            _mTotalProgress += currentRead;

                            FireEventFromBgw(Event.ProgressChanged);

                            fileStream.Write(buffer, 0, currentRead);
                        }
                        swCounter++;
                        if (swCounter >= StopWatchCyclesAmount) {
                            // Estimates bytes per second as if every read filled the buffer. With
                            // 4096-byte packages, 20 cycles and 99 ms elapsed: 4096 * 20 * 1000 /
                            // 100 = 819200. The + 1 keeps the divisor above zero when the sample
                            // took under a millisecond.
                            _mCurrentSpeed = (int)(((PackageSize * StopWatchCyclesAmount) * 1000) / (sw.ElapsedMilliseconds + 1));
                            sw.Reset();
                            swCounter = 0;
                        }
                    }
                    sw.Stop();

                    fileStream.Close();
                    webResponse.Close();

                    // A stopped download gets no success event; DoWork then handles its cleanup.
                    if (!_bgwDownloader.CancellationPending) {
                        FireEventFromBgw(Event.FileDownloadSucceeded);
                    }
                }
                else {
                    fileStream.Close();
                    _bgwDownloader.ReportProgress((int)InvokeType.FileDownloadFailedRaiser, exception);
                }

                // Raised after both a finished copy and an unreachable response.
                FireEventFromBgw(Event.FileDownloadStopped);
            }
            catch (Exception ex) {
                // Errors while reading or writing land here, and FileDownloadStopped is not raised
                // on this path.
                webResponse?.Close();
                fileStream.Close();
                _bgwDownloader.ReportProgress((int)InvokeType.FileDownloadFailedRaiser, ex);
            }
        }

        /// <summary>
        /// Rebuilds the same path that DownloadFile used, so it depends on LocalDirectory and
        /// FileName being unchanged since the run began.
        /// </summary>
        private void CleanUpFiles()
        {
            string sourcePath = LocalDirectory + @"\" + FileName;
            if (File.Exists(sourcePath)) {
                File.Delete(sourcePath);
            }
        }

        /// <summary>
        /// Runs on the caller's context once DoWork returns, for finished, failed and stopped runs
        /// alike.
        /// </summary>
        private void bgwDownloader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Writes the backing fields directly. Going through the IsBusy setter would set
            // _mCanceled, call CancelAsync and report every run as canceled.
            _mPaused = false;
            _mBusy = false;

            // An exception that escaped the worker, such as a missing target folder or a failed
            // size request, is reported like every other failure.
            if (e.Error != null && FileDownloadFailed != null)
                FileDownloadFailed(this, e.Error);

            // True only if Stop was called during this run, since Start reset it to false.
            if (HasBeenCanceled) {
                if (Canceled != null)
                    Canceled(this, new EventArgs());
            }
            else if (Completed != null)
                Completed(this, new EventArgs());

            if (Stopped != null)
                Stopped(this, new EventArgs());

            if (IsBusyChanged != null)
                IsBusyChanged(this, new EventArgs());

            if (StateChanged != null)
                StateChanged(this, new EventArgs());
        }

        /// <summary>
        /// Decodes what FireEventFromBgw and the failure reports packed into ReportProgress: the
        /// percentage selects the InvokeType, and UserState holds the Event, the exception or a
        /// file number.
        /// </summary>
        private void bgwDownloader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            InvokeType invokeType = (InvokeType)e.ProgressPercentage;

            switch (invokeType)
            {
                case InvokeType.EventRaiser:

                    Event eventState = (Event)e.UserState;
                    switch (eventState)
                    {
                        case Event.CalculationFileSizesStarted:
                            if (CalculationFileSizesStarted != null)
                                CalculationFileSizesStarted(this, new EventArgs());
                            break;
                        case Event.FileSizesCalculationComplete:
                            if (FileSizesCalculationComplete != null)
                                FileSizesCalculationComplete(this, new EventArgs());
                            break;
                        case Event.DeletingFilesAfterCancel:
                            if (DeletingFilesAfterCancel != null)
                                DeletingFilesAfterCancel(this, new EventArgs());
                            break;
                        case Event.FileDownloadAttempting:
                            if (FileDownloadAttempting != null)
                                FileDownloadAttempting(this, new EventArgs());
                            break;
                        case Event.FileDownloadStarted:
                            if (FileDownloadStarted != null)
                                FileDownloadStarted(this, new EventArgs());
                            break;
                        case Event.FileDownloadStopped:
                            if (FileDownloadStopped != null)
                                FileDownloadStopped(this, new EventArgs());
                            break;
                        case Event.FileDownloadSucceeded:
                            if (FileDownloadSucceeded != null)
                                FileDownloadSucceeded(this, new EventArgs());
                            break;
                        case Event.ProgressChanged:
                            if (ProgressChanged != null)
                                ProgressChanged(this, new EventArgs());
                            break;
                    }

                    break;
                case InvokeType.FileDownloadFailedRaiser:

                    if (FileDownloadFailed != null)
                        FileDownloadFailed(this, (Exception)e.UserState);
                    break;
                case InvokeType.CalculatingFileNrRaiser:

                    if (CalculatingFileSize != null)
                        CalculatingFileSize(this, (int)e.UserState);
                    break;
            }
        }

        #endregion Permament BGW
    }
}
