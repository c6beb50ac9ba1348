/*
 * Stands up the app as a fresh in-process session for each test and drives it by text commands. A
 * unique home folder is set before any test code runs, so each test run works under its own
 * temporary folder. Each constructor resets the transfer service, optionally clears stored files
 * and pictures, drops the cached singletons, and captures everything the app prints before
 * starting the host. Tests then send commands, read the printed text or find page elements by
 * name, and poll for asynchronous results. Tests run one at a time because they share static state
 * and environment variables.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.CompilerServices;
using System.Threading;
using ImageDownloader;
using ImageDownloaderSettings;
using Microsoft.Phone.BackgroundTransfer;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageDownloader.Tests
{
    /// <summary>
    /// The app on the stand-in phone, driven in-process through the host's commands. A new one
    /// stands for a new process: the singletons are dropped, and unless keepFiles the phone's
    /// isolated storage and pictures are wiped.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        /// <summary>
        /// The folder name carries a new GUID, so every test run gets a separate home folder.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "ImageDownloaderTests-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        public readonly Host Host = new Host();

        /// <summary>
        /// Runs when the module loads, before any test. Clearing the XDG variables makes per-user
        /// folders, such as Pictures, derive from HOME rather than from the machine's settings.
        /// </summary>
        [ModuleInitializer]
        internal static void MoveHome()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        /// <summary>
        /// The steps run in a fixed order: the old state is cleared and the output is redirected
        /// before Host.Start, so the new session starts clean and its startup text is captured.
        /// </summary>
        public TestPhone(bool activate = false, bool keepFiles = false)
        {
            BackgroundTransferService.Restart();
            if (!keepFiles)
            {
                Wipe(IsolatedStorageFile.GetUserStoreForApplication(), string.Empty);
                if (Directory.Exists(Pictures))
                    Directory.Delete(Pictures, true);
            }
            ApplicationSettings.instance = null;
            ApplicationRuntime.instance = null;
            HTMLParser.instance = null;
            FileTransferQueue.instance = null;
            // This is synchronized because background work can print while a test is reading the
            // output.
            Screen.Out = TextWriter.Synchronized(output);
            Host.Start(activate);
        }

        public static string Pictures
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify); }
        }

        public string Output
        {
            get { return output.ToString(); }
        }

        /// <summary>
        /// Runs the commands and returns what they printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            // Only text added after this point is returned. For example, if 40 characters were
            // printed earlier, the result starts at index 40.
            int start = Output.Length;
            foreach (string command in commands)
                Host.Execute(command);
            return Output.Substring(start);
        }

        public T Named<T>(string name) where T : class
        {
            // Returns null if no element has that name or if the element is not a T.
            return Host.Frame.CurrentPage.FindName(name) as T;
        }

        /// <summary>
        /// The condition is checked before the deadline, so a condition that is already true
        /// returns at once. Otherwise it is checked again every 50 ms, and the test fails once the
        /// limit in seconds has passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Works depth-first: each subfolder is emptied before it is deleted, because a folder must
        /// be empty to be deleted. The listed names are relative, so the folder prefix is added
        /// back. An empty folder string stands for the store's root.
        /// </summary>
        private static void Wipe(IsolatedStorageFile store, string folder)
        {
            foreach (string file in store.GetFileNames(folder + "*"))
                store.DeleteFile(folder + file);
            foreach (string directory in store.GetDirectoryNames(folder + "*"))
            {
                Wipe(store, folder + directory + "/");
                store.DeleteDirectory(folder + directory);
            }
        }

        public void Dispose()
        {
            Host.Execute("quit");
        }
    }
}
