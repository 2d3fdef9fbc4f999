/*
 * Exercises the alert manager end to end against a case server held by the shared "Server"
 * fixture, checking both the manager's results and the state the server kept. The manager, the
 * persistence store and the settings are shared singletons, and the server keeps its clients and
 * cases for the whole collection. So each test begins by storing the default contact and
 * registering again, and any test that changes shared state puts it back in a finally block.
 * Several tests read the server's dictionaries directly to confirm what arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Objects.Serviceable;
using Torritix.Services.PHome.Setting;
using WebCaseServer;
using Xunit;

namespace Torritix.Services.PHome.ETorritixAPIManager.Tests
{
    [Collection("Server")]
    public class AlertManagerTests
    {
        private ServerFixture myFixture;
        /// <summary>
        /// A singleton, so a route or setting changed by one test stays changed for later tests
        /// unless that test restores it.
        /// </summary>
        private AlertManager myManager = AlertManager.Instance;
        private PersistenceManager myPersistence = PersistenceManager.GetInstance();

        // each test starts with the default contact stored and a newly registered client
        public AlertManagerTests(ServerFixture fixture)
        {
            myFixture = fixture;
            ServerFixture.StoreDefaultContact();
            // The server hands out a new client ID on each of these registrations, so every test
            // works with a client that has no devices and no cloud UI info yet.
            Assert.True(myManager.RegisterWithServer());
        }

        private XElement StoredCustomer
        {
            // Reads what the server stored under the ID currently in Settings; this fails with a
            // missing key if that ID was deregistered and not registered again.
            get { return myFixture.Server.Clients[Settings.GetInstance().ID].Customer; }
        }

        private List<CaseResponseDataType> SendAlerts(params string[] serviceTags)
        {
            List<CaseResponseDataType> cases;
            // Each alert's message names its tag, so a reused open case keeps the same title as a
            // new one would.
            Assert.True(myManager.ProcessAlerts(serviceTags.Select(tag => new AlertDataType { ServiceTag = tag, Message = "Fan failure on " + tag, CaseSeverity = "High" }).ToList(), out cases));
            return cases;
        }

        #region Registration

        [Fact]
        public void RegisterWithServerStoresTheNewClientId()
        {
            string id = Settings.GetInstance().ID;
            // "0" means no ID has been assigned yet, so any other value shows the server's reply
            // was taken over.
            Assert.NotEqual("0", id);
            Assert.Equal("Grace", ServerFixture.Find(StoredCustomer, "FirstName"));
            // kept in Settings.xml for the next start
            Assert.Equal(id, XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Settings.xml")).Root.Element("ID").Value);
            Assert.True(myManager.RegisterWithServer());
            // A second registration yields another ID, which shows that RegisterWithServer does
            // not present the stored ID; the server keeps a known ID only when it is sent.
            Assert.NotEqual(id, Settings.GetInstance().ID);
        }

        [Fact]
        public void RegisterForCloudUIStoresTheKeyAndTabsAndKeepsThemOnCode8()
        {
            string key = Settings.GetInstance().CloudAPIKey;
            Assert.False(string.IsNullOrEmpty(key));
            // Code "0" here means the constructor's registration also registered for cloud UI. The
            // server saw a new client with no stored client info, so it sent a fresh key and the
            // tabs.
            Assert.Equal("0", ApplicationSettings.CloudRegistrationResposeCode);
            List<CloudUITabs> tabs = myPersistence.Get<CloudUITabs>().OrderBy(tab => tab.TabOrder).ToList();
            // Rows of cloudui.csv are grouped into one tab per name, and the list is sorted by
            // TabOrder before it is compared.
            Assert.Equal(new[] { "Cases", "Devices", "Reports" }, tabs.Select(tab => tab.TabName));
            Assert.Equal("Support Cases", tabs[0].TabDisplayName);
            // the second tab has no en-US name: it gets none, not the first tab's
            Assert.Null(tabs[1].TabDisplayName);
            Assert.Equal("Reports", tabs[2].TabDisplayName);
            Assert.DoesNotContain("https", tabs[0].TabUrl);
            // The stored URL is not the plain https address but Base64 text that decodes to 64
            // bytes.
            Assert.Equal(16 + 48, Convert.FromBase64String(tabs[0].TabUrl).Length);

            // the same client info again: code 8, key and tabs stay
            myManager.RegisterForCloudUI();
            // The server returns 8 with an empty RegistrationDetails when the joined client info
            // matches what it stored. The manager must then keep the key and tabs it already has
            // rather than clear them.
            Assert.Equal("8", ApplicationSettings.CloudRegistrationResposeCode);
            Assert.Equal(key, Settings.GetInstance().CloudAPIKey);
            Assert.Equal(3, myPersistence.Get<CloudUITabs>().Count);
        }

        [Fact]
        public void GetNewClientIDPresentsTheStoredIdAndKeepsIt()
        {
            string id = Settings.GetInstance().ID;
            Assert.True(myManager.GetNewClientID());
            Assert.Equal(id, Settings.GetInstance().ID);
        }

        [Fact]
        public void DeregisterClientIdRemovesTheClientWithItsReason()
        {
            string id = Settings.GetInstance().ID;
            try
            {
                Assert.True(myManager.DeregisterClientId("Moving to another tool", "VeryGood"));
                Assert.False(myFixture.Server.Clients.ContainsKey(id));
                // The server keeps the whole Reason element per deregistered ID, so the rating can
                // be read from it.
                Assert.Equal("VeryGood", ServerFixture.Find(myFixture.Server.Deregistered[id], "Rating"));
                // The ID is now unknown to the server, which answers code 1, so a second
                // deregistration reports false.
                Assert.False(myManager.DeregisterClientId("again", "Good"));
            }
            finally
            {
                // Registers again so that Settings holds an ID the server knows.
                myManager.RegisterWithServer();
            }
        }

        [Fact]
        public void WithoutAPrimaryContactNothingIsRegisteredOrSent()
        {
            string id = Settings.GetInstance().ID;
            // Removes every stored contact. The next test's constructor stores the default one
            // again.
            myPersistence.Truncate("ContactInformation");
            Assert.Null(myManager.GetDefaultCustomerData());
            Assert.False(myManager.RegisterWithServer());
            Assert.False(myManager.GetNewClientID());
            Assert.Null(myManager.SendContactInfoToServer(new CustomerHeaderType { PrimaryContact = new ContactType { FirstName = "Alan" } }));
            // A failed registration must not overwrite the stored ID.
            Assert.Equal(id, Settings.GetInstance().ID);
        }

        #endregion

        #region Contact information

        /// <summary>
        /// The expected values show how the offset is cut. It comes from the parenthesized prefix
        /// whatever the letter case or the sign character after UTC. A bare "(UTC)" gives "+00:00",
        /// and a name without the prefix gives an empty string; for example "(utc#03:00) Somewhere"
        /// is sent as "+03:00".
        /// </summary>
        [Theory]
        [InlineData("(UTC+05:30) Chennai, Kolkata", "+05:30")]
        [InlineData("(utc#03:00) Somewhere", "+03:00")]
        [InlineData("(UTC) Coordinated Universal Time", "+00:00")]
        [InlineData("Central Europe", "")]
        public void SendContactInfoToServerSendsTheNewContactWithTheTimeZoneCut(string timeZone, string expected)
        {
            CustomerHeaderType customer = new CustomerHeaderType
            {
                CompanyName = "New Company",
                PrimaryContact = new ContactType { FirstName = "Alan", EmailAddress = "alan@example.com", TimeZone = timeZone }
            };
            ReturnMessagingType reply = myManager.SendContactInfoToServer(customer);
            // Code 0 from the server means the contact carried a primary contact and was stored
            // against the current client ID.
            Assert.Equal(0, reply.Code);
            Assert.Equal("Alan", ServerFixture.Find(StoredCustomer, "FirstName"));
            Assert.Equal("New Company", ServerFixture.Find(StoredCustomer, "CompanyName"));
            Assert.Equal(expected, ServerFixture.Find(StoredCustomer, "TimeZone"));
        }

        [Fact]
        public void SendContactInfoToServerDuringUpgradeSendsTheStoredContact()
        {
            // Group 0 holds the default contact, and changing it here shows the upgrade path reads
            // from persistence rather than from a passed-in header.
            ContactInformation contact = myPersistence.GetDefaultContact(UserType.PRIMARY, 0);
            contact.FirstName = "Upgraded";
            myPersistence.Update(contact);
            myManager.SendContactInfoToServerDuringUpgrade();
            Assert.Equal("Upgraded", ServerFixture.Find(StoredCustomer, "FirstName"));
        }

        [Fact]
        public void GetDefaultCustomerDataJoinsSettingsContactsAndAddress()
        {
            // A first name of only a space counts as missing, so this secondary contact is
            // dropped.
            myPersistence.Update(new ContactInformation { GroupId = 0, UserType = UserType.SECONDARY, FirstName = " " });
            CustomerHeaderType customer = myManager.GetDefaultCustomerData();
            Assert.Equal("Test Company", customer.CompanyName);
            Assert.Equal("US", customer.PrimaryContact.Country);
            Assert.Equal("grace@example.com", customer.PrimaryContact.EmailAddress);
            // The default contact stores a time zone name, and it comes back already cut to its
            // offset.
            Assert.Equal("+05:30", customer.PrimaryContact.TimeZone);
            // a secondary contact without a first name is left out
            Assert.Null(customer.SecondaryContact);
            Assert.Equal("1 Test Street", customer.ShippingContact.AddressLine1);
        }

        #endregion

        #region Test and service tags

        [Fact]
        public void TestCommunicationsTakesTheETorritixRouteWithTheApiKey()
        {
            Assert.True(myManager.TestCommunications());
            // with no key the server refuses the ETorritix route; the Native route would still pass
            ApplicationSettings.ETorritixAPIKey = null;
            try
            {
                Assert.False(myManager.TestCommunications());
            }
            finally
            {
                // Restores the key from the fixture so the following tests can use the ETorritix
                // route.
                ApplicationSettings.ETorritixAPIKey = ServerFixture.ApiKey();
            }
        }

        [Fact]
        public void GetServiceTagMapsEachSerialToItsTag()
        {
            Dictionary<string, string> map;
            List<SwitchDeviceSerialNumber> serials = new List<SwitchDeviceSerialNumber> { new SwitchDeviceSerialNumber { SwitchSerialNumber = "SN-1001" }, new SwitchDeviceSerialNumber { SwitchSerialNumber = "SN-1003" } };
            // Serials are looked up in the server's assets.csv by the first column, and each maps
            // to the second column's tag.
            Assert.True(myManager.GetServiceTag(serials, out map));
            Assert.Equal(2, map.Count);
            Assert.Equal("ST1A2B3", map["SN-1001"]);
            Assert.Equal("ST7E8F9", map["SN-1003"]);

            serials.Add(new SwitchDeviceSerialNumber { SwitchSerialNumber = "SN-9999" });
            // One unknown serial makes the server answer code 4 for the whole request. The map
            // then comes back empty, not holding the two known pairs.
            Assert.False(myManager.GetServiceTag(serials, out map));
            Assert.Empty(map);
        }

        #endregion

        #region Alerts and cases

        [Fact]
        public void ProcessAlertsOpensACasePerServiceTag()
        {
            List<CaseResponseDataType> cases = SendAlerts("ST1A2B3", "ST4C5D6");
            Assert.Equal(new[] { "ST1A2B3", "ST4C5D6" }, cases.Select(c => c.ServiceTag));
            Assert.All(cases, c => Assert.Equal(CaseStatusType.Open, c.CaseStatus));
            // Last() takes the newest case for the tag, since cases from earlier tests on the same
            // tag stay on the server.
            Assert.Equal("Fan failure on ST1A2B3", cases[0].CaseInfos.Last().Title);
        }

        [Fact]
        public void ProcessAlertsIsSuppressedInMaintenanceMode()
        {
            int casesBefore = myFixture.Server.Cases.Sum(tag => tag.Value.Count);
            Settings.GetInstance().MaintenanceMode = true;
            try
            {
                // ProcessAlerts still reports success here, but it returns no cases and sends
                // nothing to the server.
                Assert.Empty(SendAlerts("ST4C5D6", "STX0Y1Z"));
            }
            finally
            {
                Settings.GetInstance().MaintenanceMode = false;
            }
            // The server's case count is unchanged, which shows no alert reached it.
            Assert.Equal(casesBefore, myFixture.Server.Cases.Sum(tag => tag.Value.Count));
        }

        [Fact]
        public void ProcessAlertsSendsEachGroupWithItsContactOrTheDefaultGroupsOne()
        {
            // group 7 has no contact of its own; group 8's only tag is unknown to the server
            myPersistence.Update(new GroupInformation { GroupId = 7, ServiceTag = "ST7E8F9" });
            myPersistence.Update(new GroupInformation { GroupId = 8, ServiceTag = "NOTATAG" });
            // the Native route can't send a group without customer data
            FieldInfo route = typeof(AlertManager).GetField("myWCGServer", BindingFlags.NonPublic | BindingFlags.Instance);
            object eTorritixRoute = route.GetValue(myManager);
            route.SetValue(myManager, new WebCaseGenerationManager(WebCaseGenerationType.Native));
            try
            {
                List<CaseResponseDataType> cases = SendAlerts("ST7E8F9", "NOTATAG", "ST1A2B3");
                // NOTATAG is not in assets.csv, so the server skips it, while the two known tags
                // come back as cases.
                Assert.Equal(new[] { "ST7E8F9", "ST1A2B3" }, cases.Select(c => c.ServiceTag));

                // no group's alerts could be used
                Assert.False(myManager.ProcessAlerts(new List<AlertDataType> { new AlertDataType { ServiceTag = "NOTATAG" } }, out cases));
            }
            finally
            {
                route.SetValue(myManager, eTorritixRoute);
                // Truncation also removes any group rows stored before this test, not only groups
                // 7 and 8.
                myPersistence.Truncate("GroupInformation");
            }
        }

        [Fact]
        public void GetCasesReturnsEachCaseWithItsWarranty()
        {
            SendAlerts("ST4C5D6");
            List<AlertManager.RawCaseData> cases;
            Assert.True(myManager.GetCases(new List<string> { "ST4C5D6", "NOTATAG" }, out cases));
            AlertManager.RawCaseData opened = cases.First(c => c.CaseInfo.ServiceTag == "ST4C5D6");
            Assert.Equal("Open", opened.CaseInfo.Status);
            // The warranty comes from the third column of the tag's asset row.
            Assert.Equal(WarrantyStatusType.Active, opened.WarrantyStatus);
            // a tag without cases still gets a row
            AlertManager.RawCaseData none = cases.Single(c => c.CaseInfo.ServiceTag == "NOTATAG");
            Assert.Null(none.CaseInfo.CaseId);
            Assert.Equal(CaseStatusType.None, none.CaseStatus);
            // NOTATAG has no asset row, so the server sends "Unknown" as its warranty.
            Assert.Equal(WarrantyStatusType.Unknown, none.WarrantyStatus);
        }

        [Fact]
        public void GetCasesThrowsCaseServiceExceptionOnANonZeroCode()
        {
            try
            {
                Assert.True(myManager.DeregisterClientId("leaving", "Fair"));
                List<AlertManager.RawCaseData> cases;
                CaseServiceException e = Assert.Throws<CaseServiceException>(() => myManager.GetCases(new List<string> { "ST1A2B3" }, out cases));
                // After deregistration the server answers code 1 for an unknown client, and the
                // exception message leads with that code.
                Assert.StartsWith("Code: 1.", e.Message);
            }
            finally
            {
                myManager.RegisterWithServer();
            }
        }

        [Fact]
        public void UpdateCaseWithDiagnosticInfoClosesTheCase()
        {
            // If the tag still has an open case, the server reuses it instead of opening one, so
            // the ID is read back from the reply.
            string caseId = SendAlerts("STX0Y1Z")[0].CaseInfos.Last().CaseId;
            Assert.True(myManager.UpdateCaseWithDiagnosticInfo("STX0Y1Z", caseId, "UPDATE_CASE", "Closed", "Diagnostics collected"));
            CaseServer.Case closed = myFixture.Server.Cases["STX0Y1Z"].Single(c => c.CaseId == caseId);
            Assert.Equal("Closed", closed.Status);
            Assert.Equal("Diagnostics collected", closed.Message);
            // The server copies the update's timestamp into ClosedOn only when the new status is
            // "Closed".
            Assert.NotNull(closed.ClosedOn);

            // The server looks for the case among the tag's cases and answers code 6 for an
            // unknown number, which the manager reports as false.
            Assert.False(myManager.UpdateCaseWithDiagnosticInfo("STX0Y1Z", "0", "UPDATE_CASE", "Closed", "no such case"));
        }

        #endregion

        #region Devices

        [Fact]
        public void DeviceUploadStoresTheDevices()
        {
            List<DeviceResponseDataType> statuses;
            Assert.True(myManager.DeviceUpload(new List<DeviceRequestDataType> { new DeviceRequestDataType { ServiceTag = "ST1A2B3", DeviceName = "switch-1" } }, out statuses));
            Assert.Equal("0", statuses.Single().StatusCode);
            // Devices are stored per client under their service tag, keeping the whole request
            // element.
            Assert.Equal("switch-1", ServerFixture.Find(myFixture.Server.Clients[Settings.GetInstance().ID].Devices["ST1A2B3"], "DeviceName"));
        }

        [Fact]
        public void DeviceUploadWithAFailingDeviceFailsAndReportsIt()
        {
            List<DeviceResponseDataType> statuses;
            // The device without a tag is not stored, so the server answers code 2 for a partial
            // failure and DeviceUpload reports false. It still returns one status per device, in
            // request order.
            Assert.False(myManager.DeviceUpload(new List<DeviceRequestDataType> { new DeviceRequestDataType { ServiceTag = "ST4C5D6" }, new DeviceRequestDataType { DeviceName = "no tag" } }, out statuses));
            Assert.Equal(new[] { "0", "1" }, statuses.Select(s => s.StatusCode));
        }

        #endregion
    }
}
