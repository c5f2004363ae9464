namespace UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces
{
    /// <summary>
    /// Defines connection endpoint interface.
    /// </summary>
    public interface IConnectionEndpoint
    {
        /// <summary>
        /// Gets or sets the request termination sequence.
        /// </summary>
        string RequestTerminationSequence { get; set; }

        /// <summary>
        /// Gets or sets the response termination sequence.
        /// </summary>
        string ResponseTerminationSequence { get; set; }

        /// <summary>
        /// Gets or sets the write timeout in milliseconds.
        /// </summary>
        int WriteTimeout { get; set; }

        /// <summary>
        /// Gets or sets the read timeout in milliseconds.
        /// </summary>
        int ReadTimeout { get; set; }
    }
}
