/*
 * Opens the application's isolated-storage store on first access and reuses that same store after
 * that.
 */
using System.IO.IsolatedStorage;

namespace ImageDownloaderSettings
{
    public class Storage
    {
        private static IsolatedStorageFile isoStore;
        public static IsolatedStorageFile IsoStore
        {
            get
            {
                if (isoStore == null)
                    isoStore = IsolatedStorageFile.GetUserStoreForApplication();

                return isoStore;
            }
        }
    }
}
