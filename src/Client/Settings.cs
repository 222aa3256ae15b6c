/*
 * Holds the application's user settings as public XML-serialized fields. It keeps one shared
 * instance in Current. The static constructor loads that instance from settings.xml if the file
 * exists and otherwise builds one with the field defaults. Save writes the current values back to
 * the same file.
 */
using System;
using WStandardLibrary.IO.Settings;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.IO;

namespace Client
{
    public class Settings
    {
        static Settings()
        {
            if (File.Exists(FILENAME))
            {
                Current = SettingsBase.Load<Settings>(FILENAME);
            }
            else
            {
                Current = new Settings();
            }
        }

        /// <summary>
        /// Relative path, so it resolves against the process's current working directory.
        /// </summary>
        static string FILENAME = "settings.xml";
        private static Settings _current;
        /// <summary>
        /// Serialized as the element's text content rather than as a child element.
        /// </summary>
        [XmlText]
        public string ExplanationText = "This is the settings file for the Lan Games Over Internet application. When this file is deleted all settings will be restored to defaults.";
        [XmlElement]
        public string ServerIPAddress = "";
        [XmlElement]
        public string ServerPort = "8500";
        [XmlElement]
        public string Username = System.Environment.UserName;
        [XmlElement]
        public string CurrentAdapterName = "";
        [XmlElement]
        public bool AutomaticReconnect = true;
        [XmlElement]
        public string BroadcastIPAddress = "255.255.255.255";
        [XmlElement]
        public bool UseCustomSourceIPAddress = false;
        [XmlElement]
        public string CustomSourceIPAddress = "0.0.0.0";
        [XmlElement]
        public string TunnelType = "Tunnel UDP Broadcast Packets and UDP Replies";


        public Settings()
        {
        }

        public void Save()
        {
            // Overwrites the file that the static constructor reads on the next start.
            SettingsBase.Save<Settings>(FILENAME, this);
        }

        public static Settings Current
        {
            get { return _current; }
            private set { _current = value; }
        }
    }
}
