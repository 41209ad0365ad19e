using System;

namespace talvivia.delta4n
{
    /// <summary>
    /// All sync config settings.
    /// </summary>
    public interface IConfig : IDisposable
    {
        /// <summary>
        /// Reloads settings, possibly through ConfigUI.
        /// </summary>
        void Refresh();

        string ServerAddress {get; set;}
        IConfigUI ConfigUI {get; set;}
    }
}
