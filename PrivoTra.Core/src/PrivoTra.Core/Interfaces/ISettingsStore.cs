using Newtonsoft.Json.Linq;

namespace PrivoTra.Core.Interfaces
{
    /// <summary>
    /// Abstraction for settings persistence.
    /// </summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// Absolute path to the settings file.
        /// </summary>
        string SettingsFilePath { get; }

        /// <summary>
        /// Load the settings root as a JObject.
        /// </summary>
        JObject Load();

        /// <summary>
        /// Save the JObject.
        /// </summary>
        void Save(JObject root);
    }
}
