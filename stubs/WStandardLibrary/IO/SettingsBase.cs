// Stand-in for the maker's WStandardLibrary, which can't be had: settings kept as XML files.
using System.IO;
using System.Xml.Serialization;

namespace WStandardLibrary.IO.Settings
{
    public static class SettingsBase
    {
        public static T Load<T>(string fileName)
        {
            using (FileStream file = File.OpenRead(fileName))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(file);
            }
        }

        public static void Save<T>(string fileName, T value)
        {
            using (FileStream file = File.Create(fileName))
            {
                new XmlSerializer(typeof(T)).Serialize(file, value);
            }
        }
    }
}
