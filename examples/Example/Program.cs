// The way a host program uses the library: it sets the application settings, stores the default
// contact and address, then registers, tests the connection, sends two alerts and reads the cases.
// Start the stand-in case server first (see README).
using System;
using System.Collections.Generic;
using System.Security;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using Torritix.Services.PHome.ETorritixAPIManager;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.SharedLibrary;

namespace Example
{
    /// <summary>
    /// Console host whose single entry point runs each library step in turn and prints its result,
    /// without checking any of them.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // These are plain static properties, null or false until set, so they are filled in
            // before any library call.
            ApplicationSettings.CompanyName = "Example Company";
            ApplicationSettings.Country = "US";
            ApplicationSettings.PreferredLanguage = "en";
            ApplicationSettings.SendEmail = true;
            ApplicationSettings.ReportingOptIn = true;
            // SecureString has no constructor that takes a string, so the key is built one char at
            // a time; PluginExtension.ConvertSecureStringToString turns it back into plain text,
            // and a null key into an empty string.
            ApplicationSettings.ETorritixAPIKey = new SecureString();
            foreach (char c in "example-api-key")
            {
                ApplicationSettings.ETorritixAPIKey.AppendChar(c);
            }

            // The first GetInstance call creates or opens PHome.db beside the program and runs the
            // embedded schema script.
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            // Update issues INSERT OR REPLACE, so running the example again replaces this contact
            // rather than adding one whenever the table has a unique or primary key on these
            // columns; UserType.PRIMARY is stored as its integer value 0.
            persistenceManager.Update(new ContactInformation
            {
                GroupId = ApplicationConstants.DEFAULT_GROUP_ID,
                UserType = UserType.PRIMARY,
                FirstName = "Ada",
                LastName = "Example",
                EmailAddress = "ada@example.com",
                PhoneNumber = "555-0100",
                PreferredContactMethod = "Email",
                PreferredContactTimeFrame = "09:00-17:00",
                PreferredContactTimeZone = "(UTC-05:00) Eastern Time (US & Canada)"
            });
            // Same group id as the contact, so GetDefaultAddress(DEFAULT_GROUP_ID) finds this row;
            // Address2 and Address3 stay null and are stored as NULL.
            persistenceManager.Update(new ShippingAddressDetails
            {
                GroupId = ApplicationConstants.DEFAULT_GROUP_ID,
                Address1 = "1 Example Way",
                City = "Springfield",
                State = "IL",
                Zip = "62701",
                Country = "US"
            });

            AlertManager alertManager = AlertManager.Instance;
            // The concatenation is evaluated left to right, so RegisterWithServer runs before
            // Settings.ID is read, and the printed ID is the value after registration.
            Console.WriteLine("RegisterWithServer: " + alertManager.RegisterWithServer() + ", client ID " + Settings.GetInstance().ID);
            Console.WriteLine("TestCommunications: " + alertManager.TestCommunications());

            // Timestamp comes from DateTime.Now.ToString(), which follows the current culture, so
            // the same moment can be sent as different text on different machines.
            List<AlertDataType> alerts = new List<AlertDataType>
            {
                new AlertDataType { ServiceTag = "ST1A2B3", DeviceName = "switch-1", Severity = "Critical", CaseSeverity = "High", Message = "Fan failure", Timestamp = DateTime.Now.ToString() },
                new AlertDataType { ServiceTag = "ST4C5D6", DeviceName = "switch-2", Severity = "Warning", CaseSeverity = "Medium", Message = "Power supply redundancy lost", Timestamp = DateTime.Now.ToString() }
            };
            // Needs no initial value, because an out argument is assigned by the method it is
            // passed to.
            List<CaseResponseDataType> responses;
            Console.WriteLine("ProcessAlerts: " + alertManager.ProcessAlerts(alerts, out responses));

            List<AlertManager.RawCaseData> cases;
            // Asks for the cases of the same two service tags that the alerts above were sent for.
            Console.WriteLine("GetCases: " + alertManager.GetCases(new List<string> { "ST1A2B3", "ST4C5D6" }, out cases));
            foreach (AlertManager.RawCaseData caseData in cases)
            {
                // Each entry holds a CaseInfo and a WarrantyStatus and is printed on one indented
                // line.
                Console.WriteLine("  " + caseData.CaseInfo.ServiceTag + "  case " + caseData.CaseInfo.CaseId + "  " + caseData.CaseInfo.Status + "  " + caseData.CaseInfo.Title + "  warranty " + caseData.WarrantyStatus);
            }
        }
    }
}
