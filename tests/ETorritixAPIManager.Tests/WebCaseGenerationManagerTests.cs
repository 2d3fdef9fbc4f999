/*
 * These tests drive the Native route of WebCaseGenerationManager through one client's whole
 * lifecycle against the fixture's case server: register, raise an alert, query the case, register
 * for the cloud UI, upload a device and deregister. Each call takes ETorritix request types and
 * returns ETorritix reply types. The asserts check both the converted reply and what the server
 * recorded in its Clients, Devices and Deregistered stores, which hold XML looked up by local
 * name. The steps depend on one another: every call after registration uses the client ID the
 * server assigned, and reads that client's server record.
 */
using System.Linq;
using Torritix.Services.PHome.Setting;
using WebCaseServer;
using Xunit;
using E = Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;

namespace Torritix.Services.PHome.ETorritixAPIManager.Tests
{
    [Collection("Server")]
    public class WebCaseGenerationManagerTests
    {
        /// <summary>
        /// The collection fixture is shared by every test in the "Server" collection, and gives
        /// access to the records the server keeps.
        /// </summary>
        private ServerFixture myFixture;

        public WebCaseGenerationManagerTests(ServerFixture fixture)
        {
            myFixture = fixture;
        }

        private static E.SourceHeaderType Header(string clientId)
        {
            // The Origin property is checked later to come back unchanged in the reply header.
            return new E.SourceHeaderType { ClientId = clientId, RequestId = "7", Properties = new[] { new E.PropertyType { Name = "Origin", Value = "test" } } };
        }

        [Fact]
        public void TheNativeRouteConvertsEachRequestAndReply()
        {
            WebCaseGenerationManager native = new WebCaseGenerationManager(WebCaseGenerationType.Native);
            E.CustomerHeaderType customer = new E.CustomerHeaderType
            {
                CompanyName = "Native Company",
                PrimaryContact = new E.ContactType { FirstName = "Nat", EmailAddress = "nat@example.com", PhoneNumber1 = "555-0102" },
                SecondaryContact = new E.ContactType { FirstName = "Sec" },
                ShippingContact = new E.AddressType { City = "Native City" }
            };
            E.CaseResponseDataType[] responses;

            // Registration sends ID "0", and the ID the server assigns comes back in the reply
            // header.
            E.ResponseHeaderType reply = native.AlertOperation(Header("0"), customer, null, new E.WebCaseOperationType { Operation = "REGISTER_CLIENT" }, out responses);
            Assert.Equal(0, reply.ReturnMessaging.Code);
            string id = reply.SourceHeader.ClientId;
            Assert.Equal(Settings.GetInstance().Version, reply.SourceHeader.ClientVersion);
            Assert.Equal("test", reply.SourceHeader.Properties.Single().Value);
            CaseServer.Client client = myFixture.Server.Clients[id];
            // A stored customer element outside the ETorritix namespace shows that the native
            // route rebuilt the request instead of passing on the ETorritix XML.
            Assert.NotEqual(CaseServer.ETorritixNamespace, client.Customer.Name.NamespaceName);
            // Searching only the SecondaryContact child matters because Find returns the first
            // match, which anywhere else would be the primary contact's "Nat".
            Assert.Equal("Sec", ServerFixture.Find(client.Customer.Elements().First(e => e.Name.LocalName == "SecondaryContact"), "FirstName"));
            Assert.Equal("Native City", ServerFixture.Find(client.Customer, "City"));

            E.AlertDataType alert = new E.AlertDataType { ServiceTag = "ST7E8F9", Message = "Native alert", CaseSeverity = "Low" };
            reply = native.AlertOperation(Header(id), customer, new[] { alert }, new E.WebCaseOperationType { Operation = "ALERTS" }, out responses);
            Assert.Equal(0, reply.ReturnMessaging.Code);
            Assert.Equal(E.CaseStatusType.Open, responses.Single().CaseStatus);
            // The server's native reply values are mapped back onto the ETorritix enums.
            Assert.Equal(E.WarrantyStatusType.Expired, responses.Single().WarrantyStatus);
            Assert.Equal("Native alert", responses.Single().CaseInfos.Last().Title);

            reply = native.QueryCaseOperation(Header(id), new[] { "ST7E8F9" }, out responses);
            Assert.Equal("Low", responses.Single().CaseInfos.Last().Severity);

            E.RegistrationDetailsType details;
            reply = native.RegisterForCloudUI(Header(id), customer, out details);
            Assert.False(string.IsNullOrEmpty(details.APIKey));
            Assert.Equal(new[] { "en-US", "de-DE" }, details.CloudUIFeatureList.First(f => f.Name == "Cases").DisplayNameList.Select(d => d.Locale));
            // The client info is the primary contact's email and phone plus the company name,
            // joined with pipes.
            Assert.Equal("PrimaryEmailAddress=nat@example.com|PrimaryPhoneNumber=555-0102|CompanyName=Native Company", client.ClientInfo);

            E.DeviceResponseDataType[] uploaded;
            string total;
            // Under XmlSerializer rules, DiagnosticsOptIn is written only when
            // DiagnosticsOptInSpecified is true.
            reply = native.DeviceUpload(Header(id), customer, new[] { new E.DeviceRequestDataType { ServiceTag = "ST7E8F9", DiagnosticsOptIn = true, DiagnosticsOptInSpecified = true } }, out uploaded, out total);
            Assert.Equal("1", total);
            Assert.Equal("ST7E8F9", uploaded.Single().ServiceTag);
            // The flag is stored as the lowercase XML boolean "true".
            Assert.Equal("true", ServerFixture.Find(client.Devices["ST7E8F9"], "DiagnosticsOptIn"));

            reply = native.DeregisterClientId(Header(id), customer, new E.ReasonType { Message = "done", Rating = E.RatingType.Excellent });
            Assert.Equal(0, reply.ReturnMessaging.Code);
            // The rating reaches the server as the name of the enum value.
            Assert.Equal("Excellent", ServerFixture.Find(myFixture.Server.Deregistered[id], "Rating"));
        }
    }
}
