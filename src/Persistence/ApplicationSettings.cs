using System.Security;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// Values set by the program that hosts the library.
    /// </summary>
    public static class ApplicationSettings
    {
        public static string CompanyName { get; set; }
        public static string Country { get; set; }
        public static string PreferredLanguage { get; set; }
        public static bool SendEmail { get; set; }
        public static bool ReportingOptIn { get; set; }
        public static SecureString ETorritixAPIKey { get; set; }

        // reply code of the last cloud UI registration, written by AlertManager
        public static string CloudRegistrationResposeCode { get; set; }
    }
}
