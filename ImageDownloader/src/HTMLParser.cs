/*
 * Crawls web pages from a start URL to collect image URLs. ScanURL starts a worker thread and
 * blocks until it ends. The worker fetches each page through ReadUrlsPart1 and pageCallback, and
 * ReadUrlsPart2 pulls link and image addresses out of the HTML with regular expressions, resolves
 * them and either records them through AddImageUrl or fetches them as further pages. Each fetch
 * waits for its callback, which parses and recurses before signalling, so requests run one at a
 * time in depth-first order. The visited and found sets and the stop flag are shared by every
 * level; Abort raises the flag, waits for the scan to end and clears it.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace ImageDownloader
{
    /// <summary>
    /// One shared instance is reached through Instance. The private constructor fills every
    /// delegate with a no-op, and its Confirm returns false, so calls made before SetDelegates
    /// report, enqueue and confirm nothing.
    /// </summary>
    public class HTMLParser
    {
        /// <summary>
        /// UpdateStatus and EnqueueUrl are called from the worker and response-callback threads as
        /// well as from the thread running ScanURL, so the supplied methods run on those threads.
        /// </summary>
        public delegate void UpdateStatus(string message);
        public delegate void Log(string message);
        public delegate void EnqueueUrl(string url);
        public delegate bool Confirm(string message);

        /// <summary>
        /// Pages already requested, as resolved absolute URLs. A link is added before it is
        /// fetched, so a page reached by several paths or through a cycle is fetched once.
        /// </summary>
        protected HashSet<string> URLsFollowed;
        /// <summary>
        /// Image URLs found in the current scan; set uniqueness plus the Contains checks keep each
        /// one from being enqueued twice.
        /// </summary>
        protected HashSet<string> ImageURLs;

        /// <summary>
        /// Returns the live set rather than a copy; it is cleared at the start of each ScanURL and
        /// grows while a scan runs.
        /// </summary>
        public HashSet<string> Images
        {
            get { return ImageURLs; }
        }

        /// <summary>
        /// Case-insensitive and Singleline, so a tag written over several lines still matches. In
        /// each tag pattern group 1 is the opening quote, \1 requires the same quote to close the
        /// value, and group 2 captures the value lazily.
        /// </summary>
        protected static RegexOptions RegexOptionsSingleLine = RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase;
        /// <summary>
        /// Needs whitespace before href; ReadUrlsPart2 uses only the first match.
        /// </summary>
        protected static Regex BaseHref  = new Regex(@"<base[^>]* href=(""|')(.*?)\1[^>]*>",RegexOptionsSingleLine);
        /// <summary>
        /// Matches the anchor through its closing &lt;/a&gt;, so an anchor without one is not
        /// found.
        /// </summary>
        protected static Regex AHref     = new Regex(@"<a[^>]*href=(""|')(.*?)\1[^>]*>(.*?)</a>", RegexOptionsSingleLine);
        protected static Regex Frame     = new Regex(@"<frame[^>]*src=(""|')(.*?)\1[^>]*>", RegexOptionsSingleLine);
        protected static Regex IFrame    = new Regex(@"<iframe[^>]*src=(""|')(.*?)\1[^>]*>", RegexOptionsSingleLine);
        protected static Regex Area      = new Regex(@"<area[^>]*href=(""|')(.*?)\1[^>]*>", RegexOptionsSingleLine);
        protected static Regex Img = new Regex(@"<img[^>]*src=(""|')(.*?)\1[^>]*>", RegexOptionsSingleLine);
        /// <summary>
        /// Anchored at both ends: applied to a tag that another pattern has already matched, it is
        /// true only when that whole tag is an img tag.
        /// </summary>
        protected static Regex ImgStrict = new Regex(@"^<img[^>]*src=(""|')(.*?)\1[^>]*>$", RegexOptionsSingleLine);
        /// <summary>
        /// Group 2 holds the digits of a quoted width attribute; an unquoted width is not matched.
        /// </summary>
        protected static Regex Width = new Regex(@"width=(""|')([0-9]+)\1", RegexOptionsSingleLine);
        protected static Regex Height = new Regex(@"height=(""|')([0-9]+)\1", RegexOptionsSingleLine);
        /// <summary>
        /// Fallback used only when a tag has no width attribute: it looks for a number after width:
        /// inside a quoted style attribute, with or without px.
        /// </summary>
        protected static Regex StyleWidth = new Regex(@"style=(""|')[^\1]*width:\ ?([0-9]+)(px)?(\1|;[^\1]*\1)", RegexOptionsSingleLine);
        protected static Regex StyleHeight = new Regex(@"style=(""|')[^\1]*height:\ ?([0-9]+)(px)?(\1|;[^\1]*\1)", RegexOptionsSingleLine);

        protected Log LogDelegate;
        protected EnqueueUrl EnqueueUrlDelegate;
        protected UpdateStatus UpdateStatusDelegate;
        protected Confirm ConfirmDelegate;
        /// <summary>
        /// When true, images are only collected during the crawl and are enqueued at the end of
        /// ScanURL, and only if ConfirmDelegate approves a listing of them.
        /// </summary>
        protected bool EnqueueUrlsLater;
        /// <summary>
        /// Set for the whole of ScanURL. Abort may run on another thread while ScanURL blocks, and
        /// it waits only when this is set.
        /// </summary>
        public volatile bool IsScanning;

        /// <summary>
        /// Set by StartReadUrls when the worker's crawl is done; ScanURL blocks on it, so ScanURL
        /// returns only after the crawl ends.
        /// </summary>
        protected AutoResetEvent mre = new AutoResetEvent(false);
        /// <summary>
        /// StartReadUrls clears it before signalling, so it is null once ScanURL has resumed.
        /// </summary>
        public Thread readURLsThread = null;
        /// <summary>
        /// Set in ScanURL's finally block and waited on by Abort; being auto-reset, one Set
        /// releases one waiter and then clears itself.
        /// </summary>
        public AutoResetEvent scanFinished = new AutoResetEvent(false);

        /// <summary>
        /// Read by every stage of the crawl. Abort sets it and clears it again only after the
        /// stopped scan has finished.
        /// </summary>
        private volatile bool make_stop;
        /// <summary>
        /// A page request with no answer after RequestTimeout milliseconds (HttpWebRequest's default
        /// timeout) is aborted; while it waits, a stop is looked for every StopCheckInterval.
        /// </summary>
        private const int RequestTimeout = 100000;
        private const int StopCheckInterval = 100;
        /// <summary>
        /// Lock object for the double-checked creation in Instance.
        /// </summary>
        static object syncRoot = new Object();

        /// <summary>
        /// Private, so the single instance is made only through Instance.
        /// </summary>
        private HTMLParser()
        {
            URLsFollowed = new HashSet<string>();
            ImageURLs = new HashSet<string>();
            LogDelegate = new Log(EmptyLogDelegate);
            EnqueueUrlDelegate = new EnqueueUrl(EmptyEnqueueUrlDelegate);
            UpdateStatusDelegate = new UpdateStatus(EmptyUpdateStatusDelegate);
            ConfirmDelegate = new Confirm(EmptyConfirmDelegate);
            EnqueueUrlsLater = false;
        }

        private void EmptyLogDelegate(string message){}
        private void EmptyUpdateStatusDelegate(string message) { }
        private void EmptyEnqueueUrlDelegate(string url) { }
        private bool EmptyConfirmDelegate(string message) { return false; }

        /// <summary>
        /// Installs the owner's callbacks in place of the no-op ones; each argument is used as
        /// given, with no null check.
        /// </summary>
        public void SetDelegates(Log logDelegate, EnqueueUrl enqueueUrlDelegate, UpdateStatus updateStatusDelegate, Confirm confirmDelegate)
        {
            LogDelegate = logDelegate;
            EnqueueUrlDelegate = enqueueUrlDelegate;
            UpdateStatusDelegate = updateStatusDelegate;
            ConfirmDelegate = confirmDelegate;
        }

        /// <summary>
        /// Runs a whole scan synchronously and returns only after the crawl has finished or been
        /// stopped. numMaxDepth counts page levels with the start page as level 1: a value of 1
        /// parses only the start page, and 2 also fetches the pages it links to (see
        /// ReadUrlsPart2). minWidth and minHeight are exclusive lower bounds on the sizes img tags
        /// declare.
        /// </summary>
        public void ScanURL(string url, int numMaxDepth, bool addJpeg, bool addGif, bool addPng, bool addBmp, bool addUnknown,
                int minWidth, int minHeight, bool checkStartBaseForImages, bool checkStartBaseForURLs, bool addEmbededImages,
                bool addHREFedImages, bool later, string userAgent)
        {
            try
            {
                // Stops and waits out any scan already running before the shared sets are cleared
                // below.
                Abort();
                // A scan that ended with no Abort waiting left the event set; it is cleared so a
                // stop of this scan waits for this scan to end.
                scanFinished.Reset();
                EnqueueUrlsLater = later;
                IsScanning = true;
                URLsFollowed.Clear();
                ImageURLs.Clear();
                // A start URL whose extension names an image is not fetched; it becomes the only
                // result if its type is enabled. addUnknown is not consulted here, and a disabled
                // type ends the scan with nothing found.
                ImageType type = ImageType.NotAnImage;
                if (IsImageUrl(url, out type))
                {
                    if ((type == ImageType.Jpeg && addJpeg) || (type == ImageType.Gif && addGif) || (type == ImageType.Bmp && addBmp) || ((type == ImageType.Png && addPng)))
                    {
                        ImageURLs.Add(url);
                        if(!EnqueueUrlsLater)
                            EnqueueUrlDelegate(url);
                    }
                }
                else
                {
                    // The struct is boxed into the thread argument as a copy, but its HashSet
                    // fields still refer to the parser's own sets, so what the crawl adds shows up
                    // in URLsFollowed and ImageURLs.
                    ReadURLsThreadParams rt;
                    rt.MaxDepth = numMaxDepth;
                    rt.URLsFollowed = URLsFollowed;
                    rt.Images = ImageURLs;
                    rt.BaseURL = url;
                    rt.URL = url;
                    rt.CurrentDepth = 0;
                    rt.AddJpeg = addJpeg;
                    rt.AddGif = addGif;
                    rt.AddPng = addPng;
                    rt.AddBmp = addBmp;
                    rt.AddUnknown = addUnknown;
                    rt.MinHeight = minHeight;
                    rt.MinWidth = minWidth;
                    rt.CheckStartBaseForImages = checkStartBaseForImages;
                    rt.CheckStartBaseForURLs = checkStartBaseForURLs;
                    rt.AddEmbededImages = addEmbededImages;
                    rt.AddHREFedImages = addHREFedImages;
                    rt.Mre = mre;
                    rt.WebRequest = null;
                    rt.UserAgent = userAgent;
                    // The crawl runs on its own thread while this one blocks on mre until
                    // StartReadUrls signals.
                    readURLsThread = new Thread(new ParameterizedThreadStart(StartReadUrls));
                    readURLsThread.Start(rt);
                    mre.WaitOne();
                }
            }
            catch (Exception) { }
            finally
            {
                // Runs on success, failure and stop alike; Count holds whatever was found before
                // the scan ended.
                string message = string.Format("Scan completed on '{0}' and found {1} potentially matching images", url, Images.Count);
                UpdateStatusDelegate(message);
                // A stopped scan skips the prompt. In deferred mode the images are enqueued only
                // if the owner confirms; a declined prompt leaves them only in Images.
                if (!make_stop && EnqueueUrlsLater)
                {
                    // One URL per line, separated by CRLF, placed under the summary message.
                    String append = String.Empty;
                    foreach (string s in Images)
                        append += s + "\r\n";
                    string mesWithURLs = string.Format("{0}:\r\n{1}\r\nStart downloads now?", message, append);
                    if (ConfirmDelegate(mesWithURLs))
                        foreach (string s in Images)
                            EnqueueUrlDelegate(s);
                }
                IsScanning = false;
                // Signalling last lets a waiting Abort continue only after this scan's prompt and
                // enqueueing are over.
                scanFinished.Set();
            }
        }

        /// <summary>
        /// Carries every scan setting, plus the request and the event to signal, to the worker
        /// thread and to pageCallback as one object argument. As a value type it is copied on each
        /// boxing, so only its reference fields are shared.
        /// </summary>
        struct ReadURLsThreadParams {
            public string URL;
            public string BaseURL;
            public HashSet<string> URLsFollowed;
            public HashSet<string> Images;
            public int MaxDepth;
            public int CurrentDepth;
            public bool AddJpeg;
            public bool AddGif;
            public bool AddPng;
            public bool AddBmp;
            public bool AddUnknown;
            public int MinWidth;
            public int MinHeight;
            public bool CheckStartBaseForImages;
            public bool CheckStartBaseForURLs;
            public bool AddEmbededImages;
            public bool AddHREFedImages;
            /// <summary>
            /// Null when the worker thread starts; ReadUrlsPart1 sets it for each request so that
            /// pageCallback can call EndGetResponse.
            /// </summary>
            public HttpWebRequest WebRequest;
            /// <summary>
            /// The receiver sets this when it is done: ScanURL's mre for StartReadUrls, and a
            /// per-request event for pageCallback.
            /// </summary>
            public AutoResetEvent Mre;
            public string UserAgent;
        }

        /// <summary>
        /// Entry point of the worker thread: it crawls from the start URL at depth 0, then signals
        /// ScanURL. A stop raised before the thread ran skips the crawl but still signals, so
        /// ScanURL does not stay blocked.
        /// </summary>
        protected void StartReadUrls(object objThreadParams) {
            ReadURLsThreadParams p = (ReadURLsThreadParams)objThreadParams;
            if(!make_stop)
                ReadUrlsPart1(p.URL, p.BaseURL, ref p.URLsFollowed, ref p.Images, p.MaxDepth, 0, p.AddJpeg, p.AddGif, p.AddPng, p.AddBmp, p.AddUnknown,
                    p.MinWidth, p.MinHeight, p.CheckStartBaseForImages, p.CheckStartBaseForURLs, p.AddEmbededImages, p.AddHREFedImages, p.UserAgent);
            // Cleared before signalling, so once ScanURL resumes the finished thread is no longer
            // referenced for Abort's Join.
            readURLsThread = null;
            p.Mre.Set();
        }

        /// <summary>
        /// Passes output to the log callback installed by SetDelegates.
        /// </summary>
        protected void CallLogDelegate(string output)
        {
            LogDelegate(output);
        }

        /// <summary>
        /// Completion callback for a page request from ReadUrlsPart1. An OK text response is read
        /// whole and parsed by ReadUrlsPart2, which may fetch further pages before returning; an OK
        /// image response of an enabled type is recorded directly. The finally block sets p.Mre
        /// only after all of that work, which releases the waiting ReadUrlsPart1 and makes the
        /// crawl depth-first, one request at a time.
        /// </summary>
        private void pageCallback(IAsyncResult callbackResult)
        {
            ReadURLsThreadParams p = (ReadURLsThreadParams)callbackResult.AsyncState;
            try
            {
                // After a stop the response is not read, but finally still signals the waiting
                // ReadUrlsPart1.
                if (!make_stop)
                {
                    using (HttpWebResponse response = (HttpWebResponse)p.WebRequest.EndGetResponse(callbackResult))
                    {
                        // Only a 200 is examined; error statuses arrive as a WebException instead.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            #region Text
                            // Any text type is parsed, not only text/html. ResponseUri, the
                            // address after redirects, becomes the base for relative links.
                            if (response.ContentType.StartsWith("text/"))
                            {
                                using (System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream()))
                                {                                    
                                    string Html = sr.ReadToEnd();
                                    ReadUrlsPart2(p.URL, p.BaseURL, ref p.URLsFollowed, ref p.Images, p.MaxDepth, p.CurrentDepth, response.ResponseUri, Html,
                                        p.AddJpeg, p.AddGif, p.AddPng, p.AddBmp, p.AddUnknown, p.MinWidth, p.MinHeight, p.CheckStartBaseForImages, p.CheckStartBaseForURLs, p.AddEmbededImages, p.AddHREFedImages, p.UserAgent);
                                }
                            }
                            #endregion
                            #region Image
                            else if (response.ContentType.StartsWith("image/"))
                            {
                                // Each enabled format lists the MIME spellings accepted for it.
                                // addUnknown is not consulted here, so an image of any other type
                                // is dropped.
                                if ((response.ContentType.StartsWith("image/jpeg") && p.AddJpeg) || (response.ContentType.StartsWith("image/pjpeg") && p.AddJpeg) ||
                                        (response.ContentType.StartsWith("image/jpg") && p.AddJpeg) || (response.ContentType.StartsWith("image/png") && p.AddPng) ||
                                        (response.ContentType.StartsWith("image/gif") && p.AddGif) || (response.ContentType.StartsWith("image/bmp") && p.AddBmp) ||
                                        (response.ContentType.StartsWith("image/x-windows-bmp") && p.AddBmp))
                                {
                                    string newURL = response.ResponseUri.AbsoluteUri;
                                    
                                    var indexOfQuery = newURL.IndexOf('?');
                                    if (indexOfQuery > -1)
                                        newURL = newURL.Substring(0, indexOfQuery);

                                    var indexOfFragment = newURL.IndexOf('#');
                                    if (indexOfFragment >= 0)
                                        newURL = newURL.Substring(0, indexOfFragment);

                                    // Without AddHREFedImages a linked image is only marked as
                                    // followed, not collected.
                                    if (p.AddHREFedImages)
                                    {
                                        if ((!p.CheckStartBaseForImages) || newURL.StartsWith(p.BaseURL))
                                            if (!p.Images.Contains(newURL))
                                            {
                                                p.Images.Add(newURL);
                                                if(!EnqueueUrlsLater)
                                                    EnqueueUrlDelegate(newURL);
                                            }
                                    }
                                    // Keeps a later link to this same address from being fetched
                                    // again.
                                    if (!p.URLsFollowed.Contains(newURL))
                                        p.URLsFollowed.Add(newURL);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // An error status such as 404 comes with a response that holds its connection
                // until it is closed.
                if (e.Response != null)
                    e.Response.Close();
            }
            catch (Exception) { }
            finally { p.Mre.Set(); }
        }

        public enum ImageType { NotAnImage, Jpeg, Gif, Png, Bmp };

        protected bool IsImageUrl(string strUrlNew, out ImageType imgType)
        {
            try
            {
                string ext = Path.GetExtension(strUrlNew).ToLower();
                var indexOfQuery = ext.IndexOf('?');
                if (indexOfQuery >= 0)
                    ext = ext.Substring(0, indexOfQuery);

                var indexOfFragment = ext.IndexOf('#');
                if (indexOfFragment >= 0)
                    ext = ext.Substring(0, indexOfFragment);

                if ((ext == ".jpeg") || (ext == ".jpg"))
                {
                    imgType = ImageType.Jpeg;
                    return true;
                }
                else if (ext == ".gif")
                {
                    imgType = ImageType.Gif;
                    return true;
                }
                else if (ext == ".png")
                {
                    imgType = ImageType.Png;
                    return true;
                }
                else if (ext == ".bmp")
                {
                    imgType = ImageType.Bmp;
                    return true;
                }
                imgType = ImageType.NotAnImage;
                return false;
            }
            catch (Exception) 
            { 
                imgType = ImageType.NotAnImage;
                return false;
            }
        }

        /// <summary>
        /// Decides whether a resolved URL is an image and adds it, possibly enqueueing it, if it
        /// passes the filters. A true result tells ReadUrlsPart2 not to fetch the URL as a page. It
        /// is true for every img tag when addEmbededImages is set, even one filtered out, and for
        /// every URL with an image extension; it is false only for the rest. strHtml is the whole
        /// tag the URL came from.
        /// </summary>
        protected bool AddImageUrl(ref HashSet<string> images, string strUrlNew, string strStartBase, string strHtml,
                bool addJpeg, bool addGif, bool addPng, bool addBmp, bool addUnknown,
                int minwidth, int minheight, bool checkStartBase, bool addEmbededImages, bool addHREFedImages)
        {
            ImageType imgType = ImageType.NotAnImage;
            // This branch tests the tag, not the URL, so an img src with no image extension still
            // counts, as NotAnImage, when addUnknown is set.
            if (addEmbededImages && ImgStrict.IsMatch(strHtml))
            {
                IsImageUrl(strUrlNew, out imgType);
                if ((imgType == ImageType.Jpeg && addJpeg) || (imgType == ImageType.Gif && addGif) || (imgType == ImageType.Png && addPng) || (imgType == ImageType.Bmp && addBmp) || (imgType == ImageType.NotAnImage && addUnknown))
                {
                    if (!checkStartBase || strUrlNew.StartsWith(strStartBase))
                    {
                        var match = Width.Match(strHtml);
                        // A width that is not declared stays int.MaxValue and so passes any
                        // minimum. A number too large for int makes TryParse yield 0, which fails
                        // any minimum of 0 or more.
                        int width = int.MaxValue;
                        if (match.Success)
                            int.TryParse(match.Groups[2].Value, out width);
                        else
                        {
                            // The style value is tried only when there is no width attribute.
                            match = StyleWidth.Match(strHtml);
                            if (match.Success)
                                int.TryParse(match.Groups[2].Value, out width);
                        }

                        match = Height.Match(strHtml);
                        int height = int.MaxValue;
                        if (match.Success)
                            int.TryParse(match.Groups[2].Value, out height);
                        else
                        {
                            match = StyleHeight.Match(strHtml);
                            if (match.Success)
                                int.TryParse(match.Groups[2].Value, out height);
                        }


                        // The bounds are exclusive: with minwidth 100, a tag with width="100" is
                        // rejected and one with width="101" is accepted.
                        if (height > minheight && width > minwidth && !images.Contains(strUrlNew))
                        {
                            images.Add(strUrlNew);
                            if(!EnqueueUrlsLater)
                                EnqueueUrlDelegate(strUrlNew);
                        }
                    }
                }
                return true;
            }
            else if (IsImageUrl(strUrlNew, out imgType))
            {
                // Linked image files need addHREFedImages, and unknown types are never collected
                // on this path.
                if (addHREFedImages && ((imgType == ImageType.Jpeg && addJpeg) || (imgType == ImageType.Gif && addGif) || (imgType == ImageType.Png && addPng) || (imgType == ImageType.Bmp && addBmp)))
                {
                    if (!checkStartBase || strUrlNew.StartsWith(strStartBase))
                    {
                        if (!images.Contains(strUrlNew))
                        {
                            images.Add(strUrlNew);
                            if(!EnqueueUrlsLater)
                                EnqueueUrlDelegate(strUrlNew);
                        }
                    }
                }
                // True even when the image is filtered out, so an image link is never fetched as a
                // page.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses one fetched page. It derives the page's directory and site root from the final
        /// URI, honours a base tag, gathers every link and image address, and resolves each to an
        /// absolute URL. Each URL then goes to AddImageUrl or, below the maximum depth, is fetched
        /// through ReadUrlsPart1, which returns only after that page's own links are done.
        /// iCurrentDepth arrives as the caller's depth, which is 0 for the start page.
        /// </summary>
        protected void ReadUrlsPart2(string strURL, string strStartBase, ref HashSet<string> strUrlsFollowed, ref HashSet<string> strImages,
                    int iMaximumDepth, int iCurrentDepth, Uri uri, string strHTML, bool addJpeg, bool addGif, bool addPng, bool addBmp,
                    bool addUnknown, int minWidth, int minHeight, bool checkStartBaseForImages, bool checkStartBaseForURLs, bool addEmbededImages, bool addHREFedImages, string userAgent)
        {
            if (make_stop)
                return;

            int len;

            string strBaseURL = uri.AbsoluteUri;
            len = strBaseURL.IndexOf('?');
            if (len > -1)
                strBaseURL = strBaseURL.Substring(0, len);
            if (strBaseURL[strBaseURL.Length - 1] != '/')
            {
                len = strBaseURL.LastIndexOf('/');
                if (len < 0)
                    return;
                strBaseURL = strBaseURL.Substring(0, len + 1);
            }


            // On the start page the start base becomes this directory, so the CheckStartBase
            // options compare URLs with it and not with the URL typed in.
            if (iCurrentDepth == 0)
                strStartBase = strBaseURL;
            // This is now the page's own depth; its links are followed only while it is below
            // iMaximumDepth.
            iCurrentDepth++;

            len = strBaseURL.IndexOf("://");
            if (len < 0)
                return;
            string path = strBaseURL.Substring(0, len + 1);
            len = strBaseURL.IndexOf('/', len + 3);
            if (len < 0)
                return;
            string prefix = strBaseURL.Substring(0, len + 1);

            Match matchBaseHref = BaseHref.Match(strHTML);
            // Only the first base tag counts. A root-relative href is placed under prefix; any
            // other value replaces the base as it is.
            if (matchBaseHref.Success)
            {
                string tempBaseURL = matchBaseHref.Groups[2].Value.Trim();
                if (tempBaseURL.StartsWith("/"))
                    strBaseURL = prefix + tempBaseURL.Substring(1);
                else
                    strBaseURL = tempBaseURL;
            }

            // Keys are link URLs exactly as written and values are the whole tags they came from.
            // The first tag seen for a URL wins, and anchors are read first, so an image that is
            // both linked and embedded is judged by its anchor tag.
            Dictionary<string, string> myHrefs = new Dictionary<string, string>();

            MatchCollection matches = AHref.Matches(strHTML);
            AddHrefMatches(matches, ref myHrefs);

            matches = Frame.Matches(strHTML);
            AddHrefMatches(matches, ref myHrefs);

            matches = IFrame.Matches(strHTML);
            AddHrefMatches(matches, ref myHrefs);

            matches = Area.Matches(strHTML);
            AddHrefMatches(matches, ref myHrefs);

            matches = Img.Matches(strHTML);
            AddHrefMatches(matches, ref myHrefs);

            foreach (string myUrl in myHrefs.Keys)
            {
                string myUrlNew = myUrl;
                if (IsAbsoluteUrl(myUrlNew) && !IsHttpUrl(myUrlNew))
                    continue;
                // The fragment is dropped, so a.html#top and a.html resolve alike; a bare #top
                // leaves nothing and is skipped.
                int indexOfHash = myUrlNew.IndexOf('#');
                if(indexOfHash != -1)
                {
                    myUrlNew = myUrlNew.Substring(0, indexOfHash);
                    if (string.IsNullOrWhiteSpace(myUrlNew))
                        continue;
                }
                // For relative links, /x/y.png becomes prefix plus x/y.png, and any other link is
                // appended to the current base.
                if (!IsHttpUrl(myUrlNew))
                {
                    if (myUrlNew.StartsWith("/"))
                        myUrlNew = prefix + myUrlNew.Substring(1);
                    else
                        myUrlNew = strBaseURL + myUrlNew;
                }
                else if (myUrlNew.StartsWith("//"))
                    myUrlNew = path + myUrlNew;
                while ((len = myUrlNew.IndexOf("../")) > -1)
                {
                    int index = myUrlNew.Substring(0, len).LastIndexOf('/');
                    index = myUrlNew.Substring(0, index).LastIndexOf('/');
                    myUrlNew = myUrlNew.Substring(0, index) + "/" + myUrlNew.Substring(len + 3);
                }

                // A false result means the URL is not an image, so it is a page to crawl.
                if (!AddImageUrl(ref strImages, myUrlNew, strStartBase, myHrefs[myUrl], addJpeg, addGif, addPng, addBmp,
                    addUnknown, minWidth, minHeight, checkStartBaseForImages, addEmbededImages, addHREFedImages))
                {
                    if (iCurrentDepth < iMaximumDepth)
                    {
                        // Marking the URL before fetching it stops cycles; with
                        // CheckStartBaseForURLs, only pages under the start directory are fetched.
                        if ((!checkStartBaseForURLs || myUrlNew.StartsWith(strStartBase)) && (!strUrlsFollowed.Contains(myUrlNew)))
                        {
                            strUrlsFollowed.Add(myUrlNew);
                            ReadUrlsPart1(myUrlNew, strStartBase, ref strUrlsFollowed, ref strImages, iMaximumDepth, iCurrentDepth,
                                addJpeg, addGif, addPng, addBmp, addUnknown, minWidth, minHeight, checkStartBaseForImages, checkStartBaseForURLs, addEmbededImages, addHREFedImages, userAgent);
                        }
                    }
                    else
                        AddImageUrl(ref strImages, myUrlNew, strStartBase, myHrefs[myUrl], addJpeg, addGif, addPng, addBmp,
                            addUnknown, minWidth, minHeight, checkStartBaseForImages, addEmbededImages, addHREFedImages);
                }
            }
        }

        /// <summary>
        /// Fetches one page and blocks until pageCallback has finished with it, including every
        /// deeper page it leads to. A URL that WebRequest.Create rejects, or one that does not
        /// yield an HttpWebRequest, is skipped quietly. The request asks for text/html, but
        /// pageCallback still handles image responses.
        /// </summary>
        protected void ReadUrlsPart1(string strURL, string strStartBase, ref HashSet<string> strUrlsFollowed, ref HashSet<string> strImages,
                    int iMaximumDepth, int iCurrentDepth, bool addJpeg, bool addGif, bool addPng, bool addBmp,
                    bool addUnknown, int minWidth, int minHeight, bool checkStartBaseForImages, bool checkStartBaseForURLs, bool addEmbededImages, bool addHREFedImages, string userAgent)
        {
            if (make_stop)
                return;

            UpdateStatusDelegate(string.Format("Scanning '{0}'...", strURL));
            HttpWebRequest myRequest = null;
            try
            {
                myRequest = WebRequest.Create(strURL) as HttpWebRequest;
            }
            catch (Exception)
            {
                return;
            }
            if (myRequest == null)
                return;
            if (!string.IsNullOrWhiteSpace(userAgent))
                myRequest.UserAgent = userAgent;
            myRequest.Method = "GET";
            myRequest.Accept = "text/html";
            // A per-request event, disposed when the wait ends; the callback sets it in its
            // finally block.
            using (AutoResetEvent mre = new AutoResetEvent(false))
            {

                ReadURLsThreadParams rt;
                rt.MaxDepth = iMaximumDepth;
                rt.URLsFollowed = strUrlsFollowed;
                rt.Images = strImages;
                rt.BaseURL = strStartBase;
                rt.URL = strURL;
                rt.CurrentDepth = iCurrentDepth;
                rt.WebRequest = myRequest;
                rt.AddJpeg = addJpeg;
                rt.AddGif = addGif;
                rt.AddPng = addPng;
                rt.AddBmp = addBmp;
                rt.AddUnknown = addUnknown;
                rt.MinHeight = minHeight;
                rt.MinWidth = minWidth;
                rt.CheckStartBaseForImages = checkStartBaseForImages;
                rt.CheckStartBaseForURLs = checkStartBaseForURLs;
                rt.AddEmbededImages = addEmbededImages;
                rt.AddHREFedImages = addHREFedImages;
                rt.Mre = mre;
                rt.UserAgent = userAgent;
                // rt is boxed as the request's state object, which gives pageCallback its own copy
                // of the settings.
                myRequest.BeginGetResponse(new AsyncCallback(pageCallback), rt);
                // A stop, or a server that gives no answer within RequestTimeout, aborts the
                // request; pageCallback then ends with the error and signals.
                for (int waited = 0; !mre.WaitOne(StopCheckInterval); waited += StopCheckInterval)
                {
                    // waited counts only the polls that timed out, so with the constants above the
                    // limit is 1000 polls of 100 ms. Abort is repeated on each later poll until
                    // the callback signals.
                    if (make_stop || waited >= RequestTimeout)
                        myRequest.Abort();
                }
            }
        }

        /// <summary>
        /// For each match, stores group 2 (the quoted URL) keyed to group 0 (the whole tag),
        /// keeping the first tag when a URL repeats.
        /// </summary>
        protected void AddHrefMatches(MatchCollection matches, ref Dictionary<string, string> dictHrefs)
        {
            foreach (Match match in matches)
            {
                if (!dictHrefs.ContainsKey(match.Groups[2].Value))
                    dictHrefs.Add(match.Groups[2].Value, match.Groups[0].Value);
            }
        }

        /// <summary>
        /// True for http, https and protocol-relative // URLs, in any case.
        /// </summary>
        protected bool IsHttpUrl(string strUrl)
        {
            if (strUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("//", StringComparison.InvariantCultureIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// These are the prefixes treated as absolute. ReadUrlsPart2 skips the ones IsHttpUrl
        /// rejects and treats anything with no listed prefix as relative.
        /// </summary>
        protected bool IsAbsoluteUrl(string strUrl)
        {
            if (strUrl.StartsWith("//", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("ftp://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("news://", StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strUrl.StartsWith("javascript:", StringComparison.InvariantCultureIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Stops a running scan and waits for it to finish. The confirm delegate is swapped for one
        /// that returns false, so the finishing scan shows no download prompt, and is put back
        /// once the scan has finished.
        /// </summary>
        public void Abort()
        {
            if (IsScanning)
            {
                Confirm confirm = ConfirmDelegate;
                ConfirmDelegate = new Confirm(EmptyConfirmDelegate);
                make_stop = true;
                // ScanURL's finally block releases this wait once the stopped crawl has unwound;
                // being auto-reset, the wait consumes the signal.
                scanFinished.WaitOne();
                if (readURLsThread != null)
                    readURLsThread.Join();
                ConfirmDelegate = confirm;
            }
            // Runs even when no scan is active. make_stop is cleared only after the wait, so every
            // level of the old crawl keeps seeing the stop until it has ended.
            UpdateStatusDelegate(string.Empty);
            IsScanning = false;
            make_stop = false;
        }

        /// <summary>
        /// Volatile, with the null check repeated under the lock, so concurrent first calls create
        /// only one parser.
        /// </summary>
        public static volatile HTMLParser instance = null;
        public static HTMLParser Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new HTMLParser();
                    }
                }
                return instance;
            }
        }
    }
}
