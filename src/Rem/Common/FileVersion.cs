namespace Rem.Common
{
    /// <summary>
    /// Contains internal and REM version numbers
    /// </summary>
    internal static class FileVersion
    {
        /// <summary>
        /// "Versions" our remconfig.xml format.  Must increment this when REM definition file format is changed to allow older 
        /// builds to detect and not process an incompatible file format.
        /// </summary>
        internal const string RemConfigVersion = "1.1";
    }
}
