using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace cytaRia
{
    /// <summary>
    /// Keeps settings as values of the program's key under HKEY_CURRENT_USER\Software, the key
    /// named after the entry assembly.
    /// </summary>
    public static class RegistryHelper
    {
        static readonly string keyName = @"Software\" + (Assembly.GetEntryAssembly() ?? typeof(RegistryHelper).Assembly).GetName().Name;

        public static void StoreValueForCurrentUser(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Stores the value as its XML serialization text.
        /// </summary>
        public static void StoreXmlSerializableValueForCurrentUser<T>(string name, T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                StoreValueForCurrentUser(name, writer.ToString());
            }
        }

        /// <summary>
        /// Returns the stored text, or defaultValue when nothing is stored under the name.
        /// </summary>
        public static string RestoreStringValue(string name, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                object value = key?.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public static bool RestoreBooleanValue(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(RestoreStringValue(name, null), out value) ? value : defaultValue;
        }

        public static T RestoreXmlSerializableValue<T>(string name, T defaultValue)
        {
            string text = RestoreStringValue(name, null);
            if (text == null)
            {
                return defaultValue;
            }
            using (var reader = new StringReader(text))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
