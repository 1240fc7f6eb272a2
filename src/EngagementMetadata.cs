namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Describes the product and the UDC session that an engagement session is opened for.
    /// </summary>
    public class EngagementMetadata
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementMetadata"/> class.
        /// </summary>
        public EngagementMetadata(string udcVersion, string udcBuild, string ceipSessionId, string processBitness, string productName, string productVersion, string productLocale)
        {
            UdcVersion = udcVersion;
            UdcBuild = udcBuild;
            CeipSessionId = ceipSessionId;
            ProcessBitness = processBitness;
            ProductName = productName;
            ProductVersion = productVersion;
            ProductLocale = productLocale;
        }

        /// <summary>
        /// Gets the UDC version.
        /// </summary>
        public string UdcVersion { get; }

        /// <summary>
        /// Gets the UDC build.
        /// </summary>
        public string UdcBuild { get; }

        /// <summary>
        /// Gets the CEIP session id.
        /// </summary>
        public string CeipSessionId { get; }

        /// <summary>
        /// Gets the bitness of the client process.
        /// </summary>
        public string ProcessBitness { get; }

        /// <summary>
        /// Gets the product name.
        /// </summary>
        public string ProductName { get; }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        public string ProductVersion { get; }

        /// <summary>
        /// Gets the product locale.
        /// </summary>
        public string ProductLocale { get; }
    }
}
