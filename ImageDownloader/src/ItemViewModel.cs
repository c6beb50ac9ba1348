/*
 * ItemViewModel holds three display strings for one item and raises PropertyChanged only when a
 * setter receives a different value, so bound controls refresh only on real changes. RuntimeData
 * is the type ApplicationRuntime stores: a URL, a download flag and a list of pending transfer
 * request strings, each starting from static defaults.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ImageDownloader
{
    public class ItemViewModel : INotifyPropertyChanged
    {
        private string _percentage;
        public string Percentage
        {
            get
            {
                return _percentage;
            }
            set
            {
                // String != compares by value, so assigning an equal string raises no event.
                if (value != _percentage)
                {
                    _percentage = value;
                    NotifyPropertyChanged("Percentage");
                }
            }
        }

        private string _status;
        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (value != _status)
                {
                    _status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        private string _url;
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                if (value != _url)
                {
                    _url = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }



        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot turn the invocation into a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// DataMember on the properties marks which members a data-contract serializer includes.
    /// </summary>
    [DataContract]

    public class RuntimeData
    {
        /// <summary>
        /// These statics are read as each instance is created, so changing them affects only
        /// instances made afterwards.
        /// </summary>
        public static string DefaultURL = string.Empty;
        public static Boolean DefaultDownloadEnabled = false;

        string _URL = DefaultURL;
        [DataMember]
        public string URL
        {
            get
            {
                return _URL;
            }
            set
            {
                _URL = value;

            }
        }

        Boolean _DownloadEnabled = DefaultDownloadEnabled;
        [DataMember]
        public Boolean DownloadEnabled
        {
            get
            {
                return _DownloadEnabled;
            }
            set
            {
                _DownloadEnabled = value;

            }
        }

        /// <summary>
        /// Starts as an empty list rather than null; the public setter can still replace it, with
        /// null included.
        /// </summary>
        public List<string> _PendingTransferRequests = new List<string>();
        [DataMember]
        public List<string> PendingTransferRequests
        {
            get
            {
                return _PendingTransferRequests;
            }
            set
            {
                _PendingTransferRequests = value;
            }
        }
    }
}
