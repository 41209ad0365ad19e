namespace talvivia.delta4n
{
    /// <summary>
    /// API for config querries.  Implementor should pop up
    /// a window for the users and provide a block method that will wait until
    /// the dialog is closed and return the selections.
    /// </summary>
    public interface IConfigUI
    {
        /// <summary>
        /// Only meaningful after Query has returned true.
        /// </summary>
        string ServerAddress {get;}     ///< Dialog provides the server address.

        /// <summary>
        /// Pops up a dialog to query the user for the config options.
        /// </summary>
        /// <returns>
        /// true if the user completed the dialog successfully; false otherwise.
        /// </returns>
        bool Query();
    }
}
