/*
 * Settings are kept as one XML-serialized instance guarded by a single lock object, which serves
 * both creation and saving. GetInstance either deserializes the existing file or starts from a
 * fresh instance with default values. Only after that does it set myIsLoaded, which arms Save.
 * From then on, every property setter stores its field and rewrites the whole file, so the order
 * "load, then mark loaded" is what keeps loading itself from writing the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// The program's settings, loaded once from Settings.xml in the program's base directory.
    /// Every setter writes the file back, so a value set here survives a restart.
    /// </summary>
    public class Settings
    {
        // key material for PHomeEncryption
        public const string DATA01 = "b7Q2-PHome-xK9f-TabUrl-4mZr";

        // Singleton implementation
        private static object ourInstanceLockObject = new object();
        /// <summary>
        /// Double-checked singleton: the null test outside the lock skips locking once the instance
        /// exists, and the test inside it stops two threads from each loading the file.
        /// </summary>
        private static Settings ourInstance = null;
        /// <summary>
        /// Built from AppContext.BaseDirectory, so the file sits beside the program whatever the
        /// current directory is.
        /// </summary>
        private static string ourFilePath = Path.Combine(AppContext.BaseDirectory, "Settings.xml");

        // false while the serializer fills the properties, so loading writes nothing back
        private bool myIsLoaded = false;

        /// <summary>
        /// Each backing field is written only through its property setter, which also saves;
        /// assigning a field directly would change memory but not the file.
        /// </summary>
        private string myID;
        private string myClientType;
        private string myVersion;
        private string myPhoneHomeURL;
        private string myWebCaseGenerationType;
        /// <summary>
        /// The three int fields start at 0 and MaintenanceMode at false when no file exists yet.
        /// </summary>
        private int myEventStormEventCount;
        private int myEventStormTimeSpanMinutes;
        private int myMaintenanceModeLengthMinutes;
        private bool myMaintenanceMode;
        private string myMaintenanceModeStartTime;
        private string myUILanguage;
        private string myCloudAPIKey;

        public static Settings GetInstance()
        {
            if (ourInstance == null)
            {
                lock (ourInstanceLockObject)
                {
                    if (ourInstance == null)
                    {
                        // With no file, this default instance is used as is, and nothing is
                        // written until the first setter runs.
                        Settings settings = new Settings();
                        if (File.Exists(ourFilePath))
                        {
                            using (FileStream stream = File.OpenRead(ourFilePath))
                            {
                                // XmlSerializer builds its own instance and fills it through the
                                // public setters; their Save calls return at once because
                                // myIsLoaded is still false on that new object.
                                settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                            }
                        }
                        // Set only after deserialization is finished, so from here on every setter
                        // write reaches the file.
                        settings.myIsLoaded = true;
                        ourInstance = settings;
                    }
                }
            }
            return ourInstance;
        }

        /// <summary>
        /// Example: setting ID to "abc" stores it and rewrites Settings.xml with all twelve
        /// properties, not only ID.
        /// </summary>
        public string ID { get { return myID; } set { myID = value; Save(); } }
        public string ClientType { get { return myClientType; } set { myClientType = value; Save(); } }
        public string Version { get { return myVersion; } set { myVersion = value; Save(); } }
        public string PhoneHomeURL { get { return myPhoneHomeURL; } set { myPhoneHomeURL = value; Save(); } }
        public string WebCaseGenerationType { get { return myWebCaseGenerationType; } set { myWebCaseGenerationType = value; Save(); } }
        /// <summary>
        /// Two int settings that are read and written as plain numbers here, with no range check; a
        /// negative or zero value is stored as given.
        /// </summary>
        public int EventStormEventCount { get { return myEventStormEventCount; } set { myEventStormEventCount = value; Save(); } }
        public int EventStormTimeSpanMinutes { get { return myEventStormTimeSpanMinutes; } set { myEventStormTimeSpanMinutes = value; Save(); } }
        public int MaintenanceModeLengthMinutes { get { return myMaintenanceModeLengthMinutes; } set { myMaintenanceModeLengthMinutes = value; Save(); } }
        /// <summary>
        /// Like every other setter, this saves at once, so turning maintenance mode on or off is
        /// persisted immediately.
        /// </summary>
        public bool MaintenanceMode { get { return myMaintenanceMode; } set { myMaintenanceMode = value; Save(); } }
        public string MaintenanceModeStartTime { get { return myMaintenanceModeStartTime; } set { myMaintenanceModeStartTime = value; Save(); } }
        public string UILanguage { get { return myUILanguage; } set { myUILanguage = value; Save(); } }
        public string CloudAPIKey { get { return myCloudAPIKey; } set { myCloudAPIKey = value; Save(); } }

        // write all settings back to the file
        private void Save()
        {
            // Stays false during deserialization, which stops the half-filled object from
            // overwriting the file it is being read from.
            if (!myIsLoaded)
            {
                return;
            }

            // Uses the same lock object as GetInstance; the lock is re-entrant, so a save made by
            // the same thread inside GetInstance would not block.
            lock (ourInstanceLockObject)
            {
                // File.Create truncates an existing file, so a shorter document leaves no old
                // bytes behind it.
                using (FileStream stream = File.Create(ourFilePath))
                {
                    // Every public read-write property is written; private fields such as
                    // myIsLoaded and the constant are not.
                    new XmlSerializer(typeof(Settings)).Serialize(stream, this);
                }
            }
        }
    }
}
