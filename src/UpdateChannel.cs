using Velopack.Sources;

namespace DravoLor
{
    /// <summary>
    /// En releasekanal för Velopack-uppdateringar.
    /// </summary>
    public sealed class UpdateChannel
    {
        /// <summary>
        /// Den stabila kanalen: det publika flödet som App.CheckForUpdatesAsync också läser.
        /// </summary>
        public static readonly UpdateChannel Stable = new("https://updates.example/");

        private readonly string _feedUrl;

        private UpdateChannel(string feedUrl) => _feedUrl = feedUrl;

        /// <summary>
        /// Kanalens flöde med tidigare releaser, som <c>new UpdateManager(...)</c> tar emot.
        /// </summary>
        public IUpdateSource TrackPreviousReleases => new SimpleWebSource(_feedUrl);
    }
}
