/*
 * Exposes fixed application settings as read-only properties that return constant values: contact
 * and mail addresses, a host name, a default numeric identifier and a static token secret.
 */
using Microsoft.Extensions.Configuration;

namespace Renvarel.Config
{
    public class AppSettings
    {
        public string DeveloperEmail { get { return "developer@company.example"; } }
        public string SystemEmail { get { return "portal@company.example"; } }
        public string CompanyMailHost { get { return "mail.company.example"; } }
        public string HostName { get { return "portal.company.example"; } }
        public int CompanyDefaultHelpDeskAnalyzerId { get { return 800; } }

        /// <summary>
        /// Static, so it is read without an instance; AuthHandler turns its UTF-8 bytes into the
        /// key for both signing and checking tokens.
        /// </summary>
        public static string TokenSecret { get { return "REPLACE_WITH_TOKEN_SECRET_OF_AT_LEAST_32_BYTES"; } }
    }
}
