/*
 * Keeps one process-wide RuntimeData object and moves it between the phone's in-memory application
 * state and a file in isolated storage. ReadFromMemoryOrDisk uses the state entry if one exists
 * and otherwise reads the file; either path ends with Initialized set. SaveInMemory and Save do
 * nothing until then, and both call FileTransferQueue.Instance.SerializePending before capturing
 * Data. The lazy Instance getter and Restore share syncRoot.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using ImageDownloaderSettings;
using Settings = ImageDownloaderSettings;

namespace ImageDownloader
{
    public class ApplicationRuntime
    {
        /// <summary>
        /// Volatile so that a thread reading it outside the lock in Instance sees a fully built
        /// object rather than a partly published reference.
        /// </summary>
        public static volatile ApplicationRuntime instance;
        /// <summary>
        /// Gates both save paths: until Restore or Read has run, the constructor's default
        /// RuntimeData is never stored over existing data.
        /// </summary>
        public volatile bool Initialized = false;
        private static object syncRoot = new Object();
        private static string FileName = "runtime.xml";
        private static string Key = "RuntimeData";

        private RuntimeData data;

        public RuntimeData Data
        {
            get { return data; }
        }
        private ApplicationRuntime()
        {
            data = new RuntimeData();
        }

        public static ApplicationRuntime Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ApplicationRuntime();

                        }
                    }
                }

                return instance;
            }
        }

        public void Restore(RuntimeData data)
        {
            lock (syncRoot)
            {
                this.data = data;
                this.Initialized = true;
            }
        }

        public void SaveInMemory()
        {
            if (Initialized)
            {
                // Both save paths call this before the data is captured.
                FileTransferQueue.Instance.SerializePending();

                PhoneApplicationService.Current.State[Key] = this.Data;
            }
        }

        public void ReadFromMemoryOrDisk()
        {
            if (!Initialized)
            {
                if (PhoneApplicationService.Current.State.ContainsKey(Key))
                {
                    // The 'as' cast yields null for an entry of another type, and Restore then
                    // stores that null as the live data.
                    Restore(PhoneApplicationService.Current.State[Key] as RuntimeData);
                }
                else Read();
            }
        }

        public void Save()
        {
            if (Initialized)
            {
                FileTransferQueue.Instance.SerializePending();

                using (var file = Settings.Storage.IsoStore.OpenFile(FileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    var serializer = new CustomBinarySerializer(typeof(RuntimeData));
                    serializer.WriteObject(file, ApplicationRuntime.Instance.Data);
                }
            }
        }

        internal void Read()
        {
            if (Settings.Storage.IsoStore.FileExists(FileName))
            {
                using (var file = Settings.Storage.IsoStore.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        var serializer = new CustomBinarySerializer(typeof(RuntimeData));
                        // If deserializing throws, the exception is discarded and data keeps its
                        // current value; the finally block still marks the runtime initialized, so
                        // later saves go ahead.
                        ApplicationRuntime.Instance.Restore((RuntimeData)serializer.ReadObject(file));
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        Initialized = true;
                    }
                }

            }
            else
            {
                // With no file, the defaults made by the constructor become the live data.
                Initialized = true;
            }
        }
    }
}
