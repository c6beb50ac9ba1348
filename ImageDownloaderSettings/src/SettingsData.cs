/*
 * Holds a set of user settings as plain properties, each backed by a private field that starts
 * from a matching public static Default value. Only the properties carry DataMember, so a
 * DataContract serializer reads and writes them through their getters and setters, never touching
 * the backing fields directly. Defaults are mutable statics, so changing one alters the starting
 * value of every instance created afterwards, not existing ones.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization;
using System.IO.IsolatedStorage;
namespace ImageDownloaderSettings
{
    /// <summary>
    /// DataContractSerializer creates instances without running constructors or field initializers,
    /// so when stored data lacks a member its property keeps 0 or false instead of the Default
    /// value; for example a record missing MinimumWidth deserializes to 0, not 300.
    /// </summary>
    [DataContract]
    public class SettingsData
    {
        /// <summary>
        /// SaveTo stores a plain int rather than this enum; its default 0 equals EnumSavedPictures,
        /// and 1 equals EnumCameraRoll.
        /// </summary>
        public enum SaveTargets { EnumSavedPictures = 0, EnumCameraRoll = 1 }

        /// <summary>
        /// Static fields are initialized before any instance field, so this reads 300 even though
        /// DefaultWidth is declared below it.
        /// </summary>
        private int _MinimumWidth = DefaultWidth;
        [DataMember]
        public int MinimumWidth { get { return _MinimumWidth; } set { _MinimumWidth = value; } }
        public static int DefaultWidth = 300;

        private int _MinimumHeight = DefaultHeight;
        [DataMember]
        public int MinimumHeight { get { return _MinimumHeight; } set { _MinimumHeight = value; } }
        public static int DefaultHeight = 300;

        private int _Types = DefaultTypes;
        [DataMember]
        public int Types
        {
            get { return _Types; }
            set { _Types = value; }
        }
        public static int DefaultTypes = 0;

        /// <summary>
        /// Gif, Png, Jpg and Bmp each start true, so a new instance has all four flags set until
        /// one is cleared.
        /// </summary>
        private bool _Gif = DefaultGif;
        [DataMember]
        public bool Gif
        {
            get { return _Gif; }
            set { _Gif = value; }
        }
        public static bool DefaultGif = true;

        private bool _Png = DefaultPng;
        [DataMember]
        public bool Png
        {
            get { return _Png; }
            set { _Png = value; }
        }
        public static bool DefaultPng = true;

        private bool _Jpg = DefaultJpg;
        [DataMember]
        public bool Jpg
        {
            get { return _Jpg; }
            set { _Jpg = value; }
        }
        public static bool DefaultJpg = true;

        private bool _Bmp = DefaultBmp;
        [DataMember]
        public bool Bmp
        {
            get { return _Bmp; }
            set { _Bmp = value; }
        }
        public static bool DefaultBmp = true;

        private bool _LockScreen = DefaultLockScreen;
        [DataMember]
        public bool LockScreen
        {
            get { return _LockScreen; }
            set { _LockScreen = value; }
        }
        public static bool DefaultLockScreen = false;

        private bool _AllowCellular = DefaultAllowCellular;
        [DataMember]
        public bool AllowCellular
        {
            get { return _AllowCellular; }
            set { _AllowCellular = value; }
        }
        public static bool DefaultAllowCellular = true;

        private bool _AllowBattery = DefaultAllowBattery;
        [DataMember]
        public bool AllowBattery
        {
            get { return _AllowBattery; }
            set { _AllowBattery = value; }
        }
        public static bool DefaultAllowBattery = true;

        /// <summary>
        /// Depth starts at 1 and has no bounds check; the setter accepts any int, including zero or
        /// negative values.
        /// </summary>
        private int _Depth = DefaultDepth;
        [DataMember]
        public int Depth
        {
            get { return _Depth; }
            set { _Depth = value; }
        }
        public static int DefaultDepth = 1;

        private int _Root = DefaultRoot;
        [DataMember]
        public int Root
        {
            get { return _Root; }
            set { _Root = value; }
        }
        public static int DefaultRoot = 0;

        private bool _DelayStart = DefaultDelayStart;
        [DataMember]
        public bool DelayStart
        {
            get { return _DelayStart; }
            set { _DelayStart = value; }
        }
        public static bool DefaultDelayStart = true;

        /// <summary>
        /// Concurrency starts at 2; like every setter here it stores the value unchanged.
        /// </summary>
        private int _Concurrency = DefaultConcurrency;
        [DataMember]
        public int Concurrency
        {
            get { return _Concurrency; }
            set { _Concurrency = value; }
        }
        public static int DefaultConcurrency = 2;


        private int _SaveTo = DefaultSaveTo;
        [DataMember]
        public int SaveTo
        {
            get { return _SaveTo; }
            set { _SaveTo = value; }
        }
        public static int DefaultSaveTo = 0;


        private int _UserAgent = DefaultUserAgent;
        [DataMember]
        public int UserAgent
        {
            get { return _UserAgent; }
            set { _UserAgent = value; }
        }
        public static int DefaultUserAgent = 0;

        private int _Background = DefaultBackground;
        [DataMember]
        public int Background
        {
            get { return _Background; }
            set { _Background = value; }
        }
        public static int DefaultBackground = 0;

    }
}
