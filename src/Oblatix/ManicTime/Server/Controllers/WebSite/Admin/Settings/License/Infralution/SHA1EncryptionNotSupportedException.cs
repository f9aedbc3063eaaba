using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    /// <summary>
    /// Exception thrown when the SHA1 engine is
    /// not supported on the version of Windows
    /// </summary>
    public class SHA1EncryptionNotSupportedException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SHA1EncryptionNotSupportedException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception Message</param>
        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Exception Message</param>
        /// <param name="inner">Inner exception</param>
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
