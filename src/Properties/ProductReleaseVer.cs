namespace IXVEVO.Landarex.Host.Agent.Properties
{
    using System;

    /// <summary>
    /// Build Number attribute class to include in Assembly info
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ProductReleaseVer : Attribute
    {
        /// <summary>
        /// an attribute object
        /// </summary>
        public string Version;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductReleaseVer"/> class.
        /// </summary>
        public ProductReleaseVer()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductReleaseVer"/> class.
        /// </summary>
        /// <param name="version">Parameter:version.</param>
        public ProductReleaseVer(string version)
        {
            // Version is an empty string when the parameterless constructor is used.
            Version = version;
        }
    }
}
