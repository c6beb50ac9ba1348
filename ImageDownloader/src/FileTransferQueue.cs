/*
 * Keeps one shared queue of image URLs and hands at most MaximumRequests of them at a time to the
 * phone's BackgroundTransferService. It mirrors each URL's state in a dictionary of item view
 * models keyed by the URL's original string. EnqueueUrl queues a URL, and
 * PossiblyStartPendingTransfers reserves a slot and passes it to StartBackgroundTransfer on the
 * thread pool, which builds the request through GetTransfer and registers it. Status events go
 * through ProcessTransfer, where a completed download is sent to MoveFileToMediaLibrary on the
 * thread pool while the request is removed and the next URL starts. InitializePending must run
 * before Initialize, EnqueueUrl refuses work until Initialize finishes, and after Clear the queue
 * stays stopped until UpdateParameters runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Phone.BackgroundTransfer;

using ImageTools;
using ImageTools.IO;
using ImageTools.IO.Png;
using Microsoft.Xna.Framework.Media;
using ImageDownloaderSettings;
using ImageTools.IO.Jpeg;
using System.Threading;
using static ImageDownloaderSettings.Storage;

namespace ImageDownloader
{
    /// <summary>
    /// Singleton thread safe queue
    /// </summary>
    public class FileTransferQueue
    {
        /// <summary>
        /// Initial capacity of the pending queue only; the queue grows past it as needed.
        /// </summary>
        private const int AverageQueueSize = 50;
        private const string PendingStatus = "";
        /// <summary>
        /// Bundles the arguments for MoveFileToMediaLibraryThread, because a WaitCallback takes one
        /// object. The minimums are copied when the download completes, so a later UpdateParameters
        /// call does not change a job that is already queued.
        /// </summary>
        private struct MoveFileToMediaLibraryThreadParams
        {
            public string FileName;
            public int MinWidth;
            public int MinHeight;
        }

        /// <summary>
        /// Set only at the end of Initialize; before that, EnqueueUrl refuses work and
        /// InitializePending still accepts restored items.
        /// </summary>
        private volatile bool initialized = false;
        /// <summary>
        /// Clear sets this flag and UpdateParameters resets it. While it is true, EnqueueUrl drops
        /// new URLs, and updatePending and updateDownloading leave the dictionary as it is.
        /// </summary>
        private volatile bool stopped = false;
        private volatile bool SaveToCameraRoll;
        /// <summary>
        /// These callbacks report the active and pending counts. Both start as a no-op, so they can
        /// be called safely before SetDelegates runs.
        /// </summary>
        protected UpdateCount ActivesUpdateDelegate;
        protected UpdateCount PendingUpdateDelegate;

        #region Singleton Implementation
        private static object syncRoot = new object();
        /// <summary>
        /// Counts the slots in use: requests found at startup, requests in flight, and URLs already
        /// handed to StartBackgroundTransfer. It is changed with Interlocked, and
        /// PossiblyStartPendingTransfers compares it with MaximumRequests.
        /// </summary>
        private int activeRequests;
        /// <summary>
        /// Volatile, so a caller that passes the unlocked test in Instance sees the object that was
        /// fully constructed under the lock.
        /// </summary>
        public static volatile FileTransferQueue instance;
        public int ActiveRequests
        {
            get { return activeRequests; }
        }
        /// <summary>
        /// Guards pendingTransferRequests and the changes to initialized and stopped. Wherever
        /// several locks are held, this one is taken first.
        /// </summary>
        public object pendingTransferRequestsLock = new object ();
        private object activeTransfersLock = new object();
        private Queue<Uri> pendingTransferRequests = new Queue<Uri>(AverageQueueSize);
        /// <summary>
        /// Keyed by Uri.OriginalString, so the same text always maps to one entry, even if it was
        /// queued twice.
        /// </summary>
        public ViewModelDictionary viewModel = new ViewModelDictionary ();
        /// <summary>
        /// The settings below are written by UpdateParameters and read on thread pool and event
        /// threads, which is why they are volatile.
        /// </summary>
        private volatile int MinWidth = SettingsData.DefaultWidth;
        private volatile int MinHeight = SettingsData.DefaultHeight;
        private volatile bool AddJpeg = true;
        private volatile bool AddGif = true;
        private volatile bool AddPng = true;
        private volatile bool AddBmp = true;
        private volatile bool AllowBattery = true;
        private volatile bool AllowCellular = true;
        private volatile int MaximumRequests = 3;
        private object viewModelLock = new object();
        object fileSystemLock = new object();

        /// <summary>
        /// No-op target for both count callbacks until SetDelegates replaces them.
        /// </summary>
        private void EmptyUpdateCount(int count)
        {
        }

        /// <summary>
        /// Singleton constructor
        /// </summary>
        private FileTransferQueue()
        {
            ActivesUpdateDelegate = EmptyUpdateCount;
            PendingUpdateDelegate = EmptyUpdateCount;
        }

        /// <summary>
        /// Assigned without a lock. Both callbacks are later invoked from thread pool threads and
        /// transfer event handlers as well as from the caller's thread.
        /// </summary>
        public void SetDelegates(UpdateCount active, UpdateCount pending)
        { 
                ActivesUpdateDelegate = active;
                PendingUpdateDelegate = pending;
        }

        /// <summary>
        /// Get the instance of the singleton queue object
        /// </summary>
        public static FileTransferQueue Instance
        {  
            get
            {
                // Double-checked creation: the outer test avoids the lock once the instance
                // exists, and the inner test stops two racing first callers from each building
                // one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new FileTransferQueue();
                        }
                    }
                }
                return instance;
            }
        }

        #endregion
        public void Log(String message)
        {
            if (Debugger.IsAttached)
            {
                StackTrace stackTrace = new StackTrace();
            }
        }
        
        /// <summary>
        /// Public entry point. Only the first call scans the service; later calls refresh the
        /// counts and start whatever pending URLs now fit.
        /// </summary>
        public void InitialTransferStatusCheck()
        {
            Initialize();
        }
        
        private void Initialize()
        {
            // Lock order used throughout: pending first, then viewModel and active transfers.
            // Clear and ProcessTransfer take the pending lock first too.
            lock (pendingTransferRequestsLock)
            {
                // The first-time path resets the counter and rebuilds state from the requests
                // already registered with the service. It attaches handlers to each request and
                // lets ProcessTransfer act on any request that has already completed.
                if (!initialized)
                {
                    lock (activeTransfersLock)
                    {
                        activeRequests = 0;
                        ActivesUpdateDelegate(0);
                    }
                    lock (viewModelLock)
                    {
                        lock (activeTransfersLock)
                        {
                            foreach (BackgroundTransferRequest r in BackgroundTransferService.Requests)
                            {
                                // Each existing request takes one slot, even past MaximumRequests;
                                // PossiblyStartPendingTransfers then starts nothing until enough
                                // of them finish.
                                Interlocked.Increment(ref activeRequests);
                                ActivesUpdateDelegate(this.activeRequests);

                                // Runs while initialized is still false, which is the case in
                                // which updateDownloading may create a missing entry.
                                updateDownloading(r);
                                
                                r.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                                r.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);

                                // For a request that is already Completed, ProcessTransfer removes
                                // it, frees its slot and may start pending URLs. The pending and
                                // active locks it takes are already held by this thread, and
                                // Monitor locks are reentrant.
                                ProcessTransfer(r);
                            }
                        }
                        // Gives the URLs restored by InitializePending their entries, so they are
                        // listed before they start.
                        foreach (Uri uri in pendingTransferRequests)
                        {
                            updatePending(uri);
                        }
                        PendingUpdateDelegate(pendingTransferRequests.Count);
                    }
                    // Pending URLs restored by InitializePending start here, up to MaximumRequests.
                    PossiblyStartPendingTransfers();
                    // we now have valid state
                    initialized = true;
                }
                else
                {
                    // A repeat call pushes the current counts again, for example to callbacks set
                    // since the last call, and fills any free slots.
                    ActivesUpdateDelegate(activeRequests);
                    PendingUpdateDelegate(pendingTransferRequests.Count);
                    PossiblyStartPendingTransfers();
                }
            }
        }

        /// <summary>
        /// Callers hold viewModelLock. Creates the URL's entry in the pending state, or resets an
        /// existing entry to that state with an empty percentage.
        /// </summary>
        private void updatePending(Uri uri)
        {
            if (stopped)
            {
                return;
            }

            ItemViewModel model;
            if (viewModel.TryGetValue(uri.OriginalString, out model))
            {
                model.Status = PendingStatus;
                model.Percentage = string.Empty;
                viewModel[uri.OriginalString] = model;
            }
            else
            {
                model = new ItemViewModel()
                {
                    Percentage = string.Empty,
                    Status = PendingStatus,
                    Url = uri.OriginalString
                };
                viewModel.Add(uri.OriginalString, model);
            }

        }

        /// <summary>
        /// Callers hold viewModelLock. Writes the request's status name and percentage into its
        /// entry. For example, 512 of 2048 bytes gives 25, formatted as "25%"; a total of zero or
        /// less gives "0%".
        /// </summary>
        private void updateDownloading(BackgroundTransferRequest transfer)
        {
            ItemViewModel model;
            Uri uri = transfer.RequestUri;
            if(stopped)
            {
                return;
            }


            if (viewModel.TryGetValue(uri.OriginalString, out model))
            {
                model.Status = transfer.TransferStatus.ToString();
                model.Percentage = 
                    transfer.TotalBytesToReceive > 0 ?
                    string.Format("{0:00}%", ((float)transfer.BytesReceived / transfer.TotalBytesToReceive) * 100) : "0%";
                viewModel[uri.OriginalString] = model;
            }
            else
           {
                // After initialization, a missing entry is not recreated. Late progress events for
                // a URL already removed on completion, failure or Clear therefore leave the
                // dictionary unchanged.
                if (!initialized)
                {
                    model = new ItemViewModel()
                    {
                        Percentage = (transfer.TotalBytesToReceive > 0) ?
                            string.Format("{0:00}%", ((float)transfer.BytesReceived / transfer.TotalBytesToReceive) * 100) : "0%",
                        Status = transfer.TransferStatus.ToString(),
                        Url = uri.OriginalString
                    };
                    viewModel.Add(uri.OriginalString, model);
                }
 
            }
        }

        /// <summary>
        /// Add an image URL to the Background transfer queue.
        /// </summary>
        /// <param name="url">The full URL of the image to be transfered into the library</param>
        public void EnqueueUrl(String url)
        {
            // Holding the pending lock through the checks keeps Initialize and Clear from changing
            // state in the middle of an enqueue.
            lock (pendingTransferRequestsLock)
            {
                if (!initialized)
                {
                    // Before Initialize has run, the user is shown an error and the URL is
                    // discarded rather than kept.
                    MainPage.Invoke( ()=>
                        {
                                MessageBox.Show("Error: downloads not yet initialized.");
                            
                        });
                        return;

                }
                if (stopped)
                {
                    return;
                }
                try
                {
                    // A malformed URL makes the Uri constructor throw, and the catch drops it with
                    // no entry. Duplicates are not checked, so the same URL can be queued twice
                    // while sharing one entry.
                    Uri uri = new Uri(url);
                    lock (viewModelLock)
                    {
                        pendingTransferRequests.Enqueue(uri);
                        PendingUpdateDelegate(pendingTransferRequests.Count);
                        updatePending(uri);
                    }
                    // Still inside the pending lock, which PossiblyStartPendingTransfers relies
                    // on.
                    PossiblyStartPendingTransfers();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread with a slot already reserved. The slot is kept if the
        /// request is registered and given back on both failure paths below.
        /// </summary>
        private void StartBackgroundTransfer(Object param)
        {
            Uri uri = (Uri)param;
            BackgroundTransferRequest transfer = GetTransfer(uri);

            if (transfer != null)
            {
                try
                {
                    lock (activeTransfersLock)
                    {
                        // Add throws when the service refuses the request; the catch below then
                        // frees the slot for the next pending URL.
                        BackgroundTransferService.Add(transfer);
                    }
                    // The entry is refreshed through MainPage.Invoke, under viewModelLock.
                    MainPage.Invoke(() =>
                    {
                        lock (viewModelLock)
                        {
                            updateDownloading(transfer);
                        }
                    });
                }
                catch (Exception)
                {
                    // The refused request is disposed, and its slot goes to the next pending
                    // transfer.
                    transfer.Dispose();
                    Interlocked.Decrement(ref activeRequests);
                    ActivesUpdateDelegate(activeRequests);
                    lock (pendingTransferRequestsLock)
                    {
                        PossiblyStartPendingTransfers();
                    }
                    MainPage.Invoke(() =>
                    {
                        lock (viewModelLock)
                        {
                            removeItemFromModel(uri);
                        }
                    });
                }
            }
            else
            {//something happened with string encoding, so let's just try to remove this from our queue.
                // GetTransfer returned null, so the reserved slot is given back and the URL's
                // entry is dropped.
                Interlocked.Decrement(ref activeRequests);
                ActivesUpdateDelegate(activeRequests);
                MainPage.Invoke(() =>
                    {
                        lock (viewModelLock)
                        {
                            removeItemFromModel(uri);
                        }
                    });
            }
        }

        private BackgroundTransferRequest GetTransfer(Uri uri)
        {
            BackgroundTransferRequest transfer = null;
            try
            {
                string filename = Path.GetFileName(uri.OriginalString);
                int i = filename.IndexOf('?');
                if (i >= 0)
                {
                    filename = filename.Substring(0, i);
                }
                i = filename.IndexOf('#');
                if (i >= 0)
                {
                    filename = filename.Substring(0, i);
                }
                string ext = Path.GetExtension(filename);
                string nameFull = Path.GetFileNameWithoutExtension(filename);

                // Check to see if the file already exists on the phone
                lock (fileSystemLock)
                {
                    if (!IsoStore.DirectoryExists("/shared/transfers"))
                    {
                        IsoStore.CreateDirectory("/shared/transfers");
                    }
                    int copyNumber = 0;
                    // Each pass rebuilds the name from the original stem and extension, so
                    // suffixes never stack: the name goes from "cat (1).jpg" to "cat (2).jpg", not
                    // "cat (1) (2).jpg".
                    while (IsoStore.FileExists("shared/transfers/" + filename))
                    {
                        filename = nameFull + string.Format(" ({0})", ++copyNumber) + ext;
                    }
                }
                transfer = new BackgroundTransferRequest(uri);
                // Handlers are attached before Add, so no status change of this request is missed.
                transfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                transfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                transfer.Method = "GET";
                // Takes whatever AllowBattery and AllowCellular hold at the moment the request is
                // built.
                SetTransferPreferences(transfer);
                transfer.DownloadLocation = new Uri("shared/transfers/" + filename, UriKind.RelativeOrAbsolute);
            }
            catch (Exception)
            {//something went wrong, just return null
                return null;
            }
            return transfer;
        }

        /// <summary>
        /// Maps the two flags onto the four TransferPreferences values. If setting the value
        /// throws, the exception is swallowed and the request keeps its earlier preference.
        /// </summary>
        private void SetTransferPreferences(BackgroundTransferRequest transfer)
        {
            try
            {
                if (AllowBattery && AllowCellular)
                {
                    transfer.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
                }
                else if (AllowBattery && !AllowCellular)
                {
                    transfer.TransferPreferences = TransferPreferences.AllowBattery;
                }
                else if (!AllowBattery && AllowCellular)
                {
                    transfer.TransferPreferences = TransferPreferences.AllowCellular;
                }
                else
                {
                    transfer.TransferPreferences = TransferPreferences.None;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles the TransferProgressChanged event of the Transfer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Microsoft.Phone.BackgroundTransfer.BackgroundTransferEventArgs"/> instance containing the event data.</param>
        private void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Raised on the service's event thread; the lock orders this write with the other view
            // model writers.
            lock (viewModelLock)
            {
                updateDownloading(e.Request);
            }
        }

        /// <summary>
        /// Reads only the image header first, to learn the type and size, and decodes a whole JPEG
        /// only when the header gives no size. The file is saved if its type is enabled and both
        /// sides meet the minimums. The downloaded file is deleted whether or not it was saved,
        /// unless opening it failed.
        /// </summary>
        private void MoveFileToMediaLibrary(string FileName, int minwidth, int minheight)
        {
            try
            {
                if (IsoStore.FileExists(FileName))
                {
                    using (Stream file = IsoStore.OpenFile(FileName, FileMode.Open))
                    {
                        try
                        {
                            /* Now it's time to take action */
                            int width = 0;
                            int height = 0;
                            using (BinaryReader br = new BinaryReader(file))
                            {
                                ImageHeader.ImageInfo detectedImage = ImageHeader.GetDimensionsAndFormat(br);
                                if (detectedImage.SizeDetected)
                                {
                                    width = detectedImage.Width;
                                    height = detectedImage.Height;
                                }
                                // The full-decode fallback exists only for JPEG. Other types whose
                                // header gave no size keep 0 by 0, so any positive minimum rejects
                                // them.
                                if (detectedImage.Type == HTMLParser.ImageType.Jpeg && !detectedImage.SizeDetected && AddJpeg == true)
                                {
                                    // Rewinds, because reading the header moved the stream
                                    // forward.
                                    file.Seek(0, SeekOrigin.Begin);
                                    JpegDecoder dec = new JpegDecoder();
                                    ExtendedImage img = new ExtendedImage();
                                    dec.Decode(img, file);
                                    width = img.PixelWidth;
                                    height = img.PixelHeight;
                                }
                                if ((AddJpeg == true && detectedImage.Type == HTMLParser.ImageType.Jpeg)
                                      || (AddGif == true && detectedImage.Type == HTMLParser.ImageType.Gif)
                                      || (AddPng == true && detectedImage.Type == HTMLParser.ImageType.Png)
                                      || (AddBmp == true && detectedImage.Type == HTMLParser.ImageType.Bmp)
                                      )
                                {
                                    // Both sides must reach their minimum. With minimums of 200 by
                                    // 200, a 640 by 150 image is skipped.
                                    if (width >= minwidth && height >= minheight) // mininum acceptable height / width
                                    {
                                        using (MediaLibrary lib = new MediaLibrary())
                                        {
                                            try
                                            {
                                                string name = Path.GetFileName(FileName);
                                                // Rewinds before saving. A JPEG is stored as it was
                                                // downloaded; GIF, PNG and BMP are re-encoded to
                                                // JPEG first.
                                                file.Seek(0, SeekOrigin.Begin);
                                                switch (detectedImage.Type)                                       
                                                {
                                                    case HTMLParser.ImageType.Jpeg:
                                                        if (SaveToCameraRoll)
                                                        {
                                                            lib.SavePictureToCameraRoll(name, file);
                                                        }
                                                        else
                                                        {
                                                            lib.SavePicture(name, file);
                                                        }
                                                        break;
                                                    case HTMLParser.ImageType.Gif:
                                                        DecodeAndSaveImage(name, file, lib, new ImageTools.IO.Gif.GifDecoder());
                                                        break;
                                                    case HTMLParser.ImageType.Png:
                                                        DecodeAndSaveImage(name, file, lib, new ImageTools.IO.Png.PngDecoder());
                                                        break;
                                                    case HTMLParser.ImageType.Bmp:
                                                        DecodeAndSaveImage(name, file, lib, new ImageTools.IO.Bmp.BmpDecoder());
                                                        break;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Runs after the using block has closed the stream, so the file is no longer
                    // open when it is deleted.
                    IsoStore.DeleteFile(FileName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes the image, re-encodes it as a quality-100 JPEG into a temporary file named after
        /// the original with a .jpg extension ("logo.png" becomes "logo.jpg"), and saves that file
        /// to the library. Returns the saved Picture, or null if any step throws.
        /// </summary>
        private Picture DecodeAndSaveImage(string filename, Stream img, MediaLibrary lib, ImageTools.IO.IImageDecoder decoder)
        {
            Picture pic = null;
            string temp_filename = string.Format("{0}.{1}", Path.GetFileNameWithoutExtension(filename), "jpg");
            try
            {
                ExtendedImage imageToConvert = new ExtendedImage();

                decoder.Decode(imageToConvert, img);

                JpegEncoder encoder = new JpegEncoder();
                encoder.Quality = 100;
                using (Stream temp_stream = IsoStore.CreateFile(temp_filename))
                {
                    encoder.Encode(imageToConvert, temp_stream);
                    // Rewinds the freshly written stream so the library reads it from the start.
                    temp_stream.Seek(0, SeekOrigin.Begin);
                    if (SaveToCameraRoll)
                    {
                        pic = lib.SavePictureToCameraRoll(temp_filename, temp_stream);
                    }
                    else
                    {
                        pic = lib.SavePicture(temp_filename, temp_stream);
                    }
                }
                IsoStore.DeleteFile(temp_filename);
            }
            catch (Exception)
            {
                // A failed encode or save leaves the temp file behind.
                if (IsoStore.FileExists(temp_filename))
                    IsoStore.DeleteFile(temp_filename);
            }
            return pic;
        }

        /// <summary>
        /// Thread pool entry point; it unpacks the struct that ProcessTransfer queued.
        /// </summary>
        private void MoveFileToMediaLibraryThread(object parameters)
        {
            MoveFileToMediaLibraryThreadParams args = (MoveFileToMediaLibraryThreadParams)(parameters);
            MoveFileToMediaLibrary(args.FileName, args.MinWidth, args.MinHeight);
        }
 
        /// <summary>
        /// Acts only on Completed and on the four waiting states; progress events handle every
        /// other change. A completed request is always removed, but only one without a
        /// TransferError has its file moved to the library.
        /// </summary>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            Uri uri = transfer.RequestUri;
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:
                    try
                    {
                        if (transfer.TransferError == null)
                        {
                            MoveFileToMediaLibraryThreadParams args = new MoveFileToMediaLibraryThreadParams();
                            args.FileName = transfer.DownloadLocation.OriginalString;
                            args.MinWidth = this.MinWidth;
                            args.MinHeight = this.MinHeight;
                            // Decoding and saving run on the thread pool, so the event handler is
                            // not held up by them.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(MoveFileToMediaLibraryThread), args);
                        }
                        // Remove the transfer request, and dispose it. The pending lock is taken
                        // first, in the order that Initialize and Clear use.
                        lock (pendingTransferRequestsLock)
                        lock (activeTransfersLock)
                        {
                            // Looking the request up again by id means that if a repeat Completed
                            // event or Clear has already removed it, the slot is not freed twice.
                            transfer = BackgroundTransferService.Find(transfer.RequestId);
                            if (transfer != null)
                            {
                                BackgroundTransferService.Remove(transfer);
                                transfer.Dispose();
                                transfer = null;
                                Interlocked.Decrement(ref activeRequests);
                                ActivesUpdateDelegate(this.activeRequests);

                                lock (viewModelLock)
                                {
                                    removeItemFromModel(uri);
                                }
                                // The slot just freed goes to the next pending URL; the pending
                                // lock needed here is held by the enclosing lock statement.
                                PossiblyStartPendingTransfers();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;

                case TransferStatus.WaitingForWiFi:
                case TransferStatus.WaitingForExternalPower:
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    // Waiting states only update the entry, so the user can see why a transfer has
                    // paused.
                    lock (viewModelLock)
                    {
                        updateDownloading(transfer);
                    }
                    break;
            }
        }

        /// <summary>
        /// Callers hold viewModelLock.
        /// </summary>
        private void removeItemFromModel(Uri uri)
        {
            viewModel.Remove(uri.OriginalString);
        }

        /// <summary>
        /// Callers hold pendingTransferRequestsLock. Each pass reserves a slot by incrementing
        /// first and backs out if the result exceeds MaximumRequests. For example, with a limit of
        /// 3 and 2 active, the first pass reaches 3 and starts a URL; the next reaches 4, drops
        /// back to 3 and stops.
        /// </summary>
        private void PossiblyStartPendingTransfers()
        {
            while (pendingTransferRequests.Count > 0)
            {
                if (Interlocked.Increment(ref activeRequests) <= MaximumRequests)
             {
                    ActivesUpdateDelegate(this.activeRequests);

                    Uri uri = pendingTransferRequests.Dequeue();
                    PendingUpdateDelegate(pendingTransferRequests.Count);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(StartBackgroundTransfer), uri);

                }
                else
                {
                    Interlocked.Decrement(ref activeRequests);
                    ActivesUpdateDelegate(this.activeRequests);

                    break;
                }
            }
        }
        /// <summary>
        /// Handles the TransferStatusChanged event of the Transfer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Microsoft.Phone.BackgroundTransfer.BackgroundTransferEventArgs"/> instance containing the event data.</param>
        void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            
            // Every status change, including completion, goes through ProcessTransfer.
            ProcessTransfer(e.Request);
        }

        /// <summary>
        /// Signature of the count callbacks, which receive the current active or pending count.
        /// </summary>
        public delegate void UpdateCount(int count);

        /// <summary>Clear all transfer requests from the Background transfer queue.</summary>
        public void Clear()
        {
            // Sets stopped first, so EnqueueUrl and the view model helpers ignore work until
            // UpdateParameters runs. It then empties the queue, removes and disposes each
            // registered request with one decrement per request, and clears the dictionary. A
            // failure on one request is skipped, so the remaining requests are still removed.
            lock (pendingTransferRequestsLock)
            {
                stopped = true;
                pendingTransferRequests.Clear();
                PendingUpdateDelegate(pendingTransferRequests.Count);
                lock (activeTransfersLock)
                {
                    foreach (BackgroundTransferRequest req in BackgroundTransferService.Requests)
                    {
                        try
                        {
                            if (req != null)
                            {
                                BackgroundTransferService.Remove(req);
                                req.Dispose();
                                Interlocked.Decrement(ref this.activeRequests);
                                ActivesUpdateDelegate(this.activeRequests);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                lock (viewModelLock)
                {
                    viewModel.Clear();
                }
            }
        }

        /// <summary>
        /// Applies the current battery and cellular flags to every request registered with the
        /// service, under the active transfers lock.
        /// </summary>
        private void UpdateTransfers()
        {
            lock (activeTransfersLock)
            {

                foreach (BackgroundTransferRequest req in BackgroundTransferService.Requests)
                {
                    SetTransferPreferences(req);
                }
            }
        }
        /// <summary>
        /// The new values apply to requests built and downloads completed after this call; existing
        /// requests keep their preferences. Lowering MaximumRequests stops no running transfer, but
        /// starts wait until the count falls below it. It also clears stopped, which reopens the
        /// queue after Clear.
        /// </summary>
        internal void UpdateParameters(
            int minwidth, int minheight, bool addJpeg, bool addGif, bool addPng,
            bool addBmp, bool allowCellular, bool allowBattery, bool saveToCameraRoll, int maximumRequests)
        {
            MinWidth = minwidth;
            MinHeight = minheight;
            AddJpeg = addJpeg;
            AddGif = addGif;
            AddPng = addPng;
            AddBmp = addBmp;
            AllowCellular = allowCellular;
            AllowBattery = allowBattery;
            SaveToCameraRoll = saveToCameraRoll;
            MaximumRequests = maximumRequests;

            this.stopped = false;
        }
        /// <summary>
        /// Restores saved URLs only before Initialize has run; after that the list is ignored.
        /// Entries that fail to parse are skipped. Initialize then creates their entries and starts
        /// them.
        /// </summary>
        public void InitializePending(List<string> list)
        {
            lock (pendingTransferRequestsLock)
            {
                if (!initialized)
                {
                    for (int i = 0; i < list.Count; i++)
                    {

                        try
            {
                            pendingTransferRequests.Enqueue(new Uri(list[i]));
                            PendingUpdateDelegate(pendingTransferRequests.Count);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stores the URLs that are queued but not yet started as strings in the application data.
        /// Requests already handed to the service are not included. Before Initialize has run,
        /// nothing is written.
        /// </summary>
        public void SerializePending()
        {
            lock (pendingTransferRequestsLock)
            {
                if (initialized)
                {
                    List<string> result = new List<string>(pendingTransferRequests.Count);
                    foreach (Uri r in pendingTransferRequests)
                    {
                        result.Add(r.OriginalString);
                    }
                    ApplicationRuntime.Instance.Data.PendingTransferRequests = result;
                }
            }
        }
    }
}
