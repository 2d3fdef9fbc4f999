using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Xml.Linq;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.SharedLibrary;
using WebCaseServer;
using Xunit;

// one AlertManager, one settings file and one database: no tests run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Services.PHome.ETorritixAPIManager.Tests
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Starts the stand-in case server on a free loopback port and points the settings at it
    /// before AlertManager is first used.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public CaseServer Server { get; }

        public ServerFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Server = new CaseServer(url);
            Server.Start();

            Settings settings = Settings.GetInstance();
            settings.PhoneHomeURL = url;
            settings.ID = "0";
            // no route named: AlertManager takes the ETorritix route
            settings.WebCaseGenerationType = "";
            settings.UILanguage = "1033";
            settings.CloudAPIKey = "";
            settings.EventStormEventCount = 5;
            settings.EventStormTimeSpanMinutes = 10;
            settings.MaintenanceModeLengthMinutes = 60;
            settings.MaintenanceMode = false;
            settings.MaintenanceModeStartTime = "";

            ApplicationSettings.CompanyName = "Test Company";
            ApplicationSettings.Country = "US";
            ApplicationSettings.PreferredLanguage = "en";
            ApplicationSettings.ETorritixAPIKey = ApiKey();

            foreach (string table in new[] { "ContactInformation", "ShippingAddressDetails", "GroupInformation", "AlertHistory", "CloudUITabs" })
            {
                PersistenceManager.GetInstance().Truncate(table);
            }
        }

        public static SecureString ApiKey()
        {
            SecureString key = new SecureString();
            foreach (char c in "test-api-key")
            {
                key.AppendChar(c);
            }
            return key;
        }

        // the primary contact and the address of the default group
        public static void StoreDefaultContact()
        {
            PersistenceManager.GetInstance().Update(new ContactInformation
            {
                GroupId = ApplicationConstants.DEFAULT_GROUP_ID,
                UserType = UserType.PRIMARY,
                FirstName = "Grace",
                LastName = "Tester",
                EmailAddress = "grace@example.com",
                PhoneNumber = "555-0101",
                PreferredContactTimeZone = "(UTC+05:30) Chennai, Kolkata"
            });
            PersistenceManager.GetInstance().Update(new ShippingAddressDetails { GroupId = ApplicationConstants.DEFAULT_GROUP_ID, Address1 = "1 Test Street", City = "Testville" });
        }

        // the value of the first element of that local name that the server stored
        public static string Find(XElement stored, string name)
        {
            return stored.Descendants().First(e => e.Name.LocalName == name).Value;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
