//------------------------------------------------------------------------------
// Service reference of the ETorritix web case service: its data types, its contract and
// its client, with only the members that this library uses.
//------------------------------------------------------------------------------
using System;
using System.ServiceModel;
using System.Xml.Serialization;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.WebCaseGenerationETorritix
{
    public partial class PropertyType
    {
        /// <summary>
        /// A name/value pair carried in the Properties arrays of the header, alert, operation and
        /// device types, so extra fields can travel without changing those types.
        /// </summary>
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public partial class SourceHeaderType
    {
        /// <summary>
        /// Under XmlSerializerFormat, each public property becomes an XML element named like it, so
        /// renaming a property changes the message the service receives. This header is the first
        /// parameter of every operation below.
        /// </summary>
        public string ClientId { get; set; }
        public string ClientType { get; set; }
        public string ClientHostName { get; set; }
        public string ClientIPAddress { get; set; }
        public string RequestId { get; set; }
        public string ClientVersion { get; set; }
        /// <summary>
        /// A null array is left out of the message rather than sent as an empty element.
        /// </summary>
        public PropertyType[] Properties { get; set; }
    }

    public partial class ReturnMessagingType
    {
        /// <summary>
        /// Code is an int, so a reply with no Code element reads as 0, the same as an explicit 0.
        /// </summary>
        public int Code { get; set; }
        public string Message { get; set; }
    }

    public partial class ResponseHeaderType
    {
        /// <summary>
        /// The return value of all five operations: a source header plus the reply's code and text.
        /// </summary>
        public SourceHeaderType SourceHeader { get; set; }
        public ReturnMessagingType ReturnMessaging { get; set; }
    }

    public partial class ContactType
    {
        /// <summary>
        /// Every field is a string, so any field left null is simply absent from the sent contact.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNumber1 { get; set; }
        public string PhoneNumber2 { get; set; }
        public string FaxNumber { get; set; }
        public string PagerNumber { get; set; }
        public string Country { get; set; }
        public string PreferLanguage { get; set; }
        public string PreferContactMethod { get; set; }
        public string PreferContactTimeframe { get; set; }
        public string TimeZone { get; set; }
    }

    public partial class AddressType
    {
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
    }

    public partial class CustomerHeaderType
    {
        /// <summary>
        /// EmailOptIn and ReportingOptIn are value types without a Specified companion, so they are
        /// always written, as false when never set.
        /// </summary>
        public string CompanyName { get; set; }
        public string CountryCodeISO { get; set; }
        public bool EmailOptIn { get; set; }
        public bool ReportingOptIn { get; set; }
        /// <summary>
        /// Two contacts and one shipping address nested inside the header; a null one is left out
        /// of the message.
        /// </summary>
        public ContactType PrimaryContact { get; set; }
        public ContactType SecondaryContact { get; set; }
        public AddressType ShippingContact { get; set; }
    }

    public partial class AlertDataType
    {
        /// <summary>
        /// One entry per alert in AlertOperation's AlertData array. Every field except the last two
        /// is text, so Timestamp travels in whatever format the caller produced.
        /// </summary>
        public string ServiceTag { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceType { get; set; }
        public string OS { get; set; }
        public string EventId { get; set; }
        public string EventSource { get; set; }
        public string TrapId { get; set; }
        public string Severity { get; set; }
        public string CaseSeverity { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// Always serialized, unlike DeviceRequestDataType's flag of the same name, which has a
        /// Specified companion.
        /// </summary>
        public bool DiagnosticsOptIn { get; set; }
        public PropertyType[] Properties { get; set; }
    }

    public partial class WebCaseOperationType
    {
        /// <summary>
        /// Passed once per AlertOperation call, next to the alert array rather than inside it.
        /// </summary>
        public string Operation { get; set; }
        public string ServiceTag { get; set; }
        public string CaseNumber { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        public PropertyType[] Properties { get; set; }
    }

    public partial class CaseInfoType
    {
        /// <summary>
        /// The dates are strings, so no date parsing happens on this side.
        /// </summary>
        public string CaseId { get; set; }
        public string ServiceTag { get; set; }
        public string Title { get; set; }
        public string Severity { get; set; }
        public string Status { get; set; }
        public string SubStatus { get; set; }
        public string CreatedOn { get; set; }
        public string LastUpdatedOn { get; set; }
        public string ClosedOn { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes and reads enum values by member name, so a reply carrying a name not
    /// listed here fails to deserialize.
    /// </summary>
    public enum CaseStatusType
    {
        /// <summary>
        /// First member, value 0, so an unset CaseStatus reads as None.
        /// </summary>
        None,
        Open,
        Closed
    }

    public enum WarrantyStatusType
    {
        /// <summary>
        /// Value 0, so an unset WarrantyStatus reads as Unknown.
        /// </summary>
        Unknown,
        Active,
        Expired
    }

    public partial class CaseResponseDataType
    {
        /// <summary>
        /// Returned once per service tag in the out Responses arrays of AlertOperation and
        /// QueryCaseOperation; CaseInfos can list several cases for one tag.
        /// </summary>
        public string ServiceTag { get; set; }
        public CaseStatusType CaseStatus { get; set; }
        public WarrantyStatusType WarrantyStatus { get; set; }
        public CaseInfoType[] CaseInfos { get; set; }
    }

    public enum RatingType
    {
        /// <summary>
        /// Value 0, so a ReasonType whose Rating is never set sends Poor.
        /// </summary>
        Poor,
        Fair,
        Good,
        VeryGood,
        Excellent
    }

    public partial class ReasonType
    {
        /// <summary>
        /// Sent as the third argument of DeRegisterOperation.
        /// </summary>
        public string Message { get; set; }
        public RatingType Rating { get; set; }
    }

    public partial class ClientInfoType
    {
        /// <summary>
        /// Client details passed to RegisterForCloudUI, DeRegisterOperation and DeviceOperation.
        /// </summary>
        public string ClientIPAddress { get; set; }
        public string PrimaryEmailAddress { get; set; }
        public string PrimaryPhoneNumber { get; set; }
        public string CompanyName { get; set; }
    }

    public partial class DisplayNameType
    {
        /// <summary>
        /// One localized name; a CloudUIFeatureType carries a list of these, one per locale.
        /// </summary>
        public string Locale { get; set; }
        public string Value { get; set; }
    }

    public partial class CloudUIFeatureType
    {
        public string Name { get; set; }
        public int Order { get; set; }
        public string URL { get; set; }
        public DisplayNameType[] DisplayNameList { get; set; }
    }

    public partial class RegistrationDetailsType
    {
        /// <summary>
        /// Filled from the reply through RegisterForCloudUI's out parameter.
        /// </summary>
        public string APIKey { get; set; }
        public string Algorithm { get; set; }
        public string ServerVersion { get; set; }
        public string Status { get; set; }
        public CloudUIFeatureType[] CloudUIFeatureList { get; set; }
    }

    public partial class DeviceRequestDataType
    {
        public string ServiceTag { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceType { get; set; }
        public string OS { get; set; }
        public bool DiagnosticsOptIn { get; set; }
        /// <summary>
        /// By the XmlSerializer convention, a bool named after another member plus Specified
        /// decides whether that member is written; XmlIgnore keeps the flag itself out of the XML,
        /// and while it is false DiagnosticsOptIn is omitted.
        /// </summary>
        [XmlIgnore]
        public bool DiagnosticsOptInSpecified { get; set; }
        public PropertyType[] Properties { get; set; }
    }

    public partial class DeviceResponseDataType
    {
        /// <summary>
        /// StatusCode is text here, unlike the int Code of ReturnMessagingType.
        /// </summary>
        public string ServiceTag { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// The contract namespace qualifies every message of these operations; the Native contract uses
    /// a different one, so the two clients address different services.
    /// </summary>
    [ServiceContract(Namespace = "http://torritix.com/services/etorritix/WebCaseService")]
    [XmlSerializerFormat]
    public interface WebCaseService_SOAP11HTTPS_client_Interface
    {
        /// <summary>
        /// Out parameters are parts of the reply message; Responses is filled from the reply when
        /// the call returns.
        /// </summary>
        [OperationContract]
        ResponseHeaderType AlertOperation(SourceHeaderType SourceHeader, CustomerHeaderType CustomerHeader, AlertDataType[] AlertData, WebCaseOperationType WebCaseOperation, out CaseResponseDataType[] Responses);

        /// <summary>
        /// Takes only the service tags to look up, with no customer header.
        /// </summary>
        [OperationContract]
        ResponseHeaderType QueryCaseOperation(SourceHeaderType SourceHeader, string[] ServiceTags, out CaseResponseDataType[] Responses);

        /// <summary>
        /// The registration details come back only through the out parameter, beside the returned
        /// header.
        /// </summary>
        [OperationContract]
        ResponseHeaderType RegisterForCloudUI(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, out RegistrationDetailsType RegistrationDetails);

        [OperationContract]
        ResponseHeaderType DeRegisterOperation(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, ReasonType Reason);

        /// <summary>
        /// Two values come back through out parameters, and the device count arrives as a string,
        /// not a number.
        /// </summary>
        [OperationContract]
        ResponseHeaderType DeviceOperation(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, DeviceRequestDataType[] Devices, out string TotalDeviceCount, out DeviceResponseDataType[] DeviceResponses);
    }

    public partial class WebCaseService_SOAP11HTTPS_client_InterfaceClient : ClientBase<WebCaseService_SOAP11HTTPS_client_Interface>, WebCaseService_SOAP11HTTPS_client_Interface
    {
        /// <summary>
        /// This framework reads no app config, so the binding is made here: plain HTTP, or
        /// Transport security when the PhoneHome URL is https. The caller sets the address.
        /// </summary>
        public WebCaseService_SOAP11HTTPS_client_InterfaceClient(string endpointConfigurationName)
            : base(new BasicHttpBinding(Settings.GetInstance().PhoneHomeURL.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue },
                   new EndpointAddress(Settings.GetInstance().PhoneHomeURL))
        {
        }

        /// <summary>
        /// Each method forwards to Channel, the proxy that ClientBase builds from the binding and
        /// address given in the constructor; the first call opens it.
        /// </summary>
        public ResponseHeaderType AlertOperation(SourceHeaderType SourceHeader, CustomerHeaderType CustomerHeader, AlertDataType[] AlertData, WebCaseOperationType WebCaseOperation, out CaseResponseDataType[] Responses)
        {
            return Channel.AlertOperation(SourceHeader, CustomerHeader, AlertData, WebCaseOperation, out Responses);
        }

        public ResponseHeaderType QueryCaseOperation(SourceHeaderType SourceHeader, string[] ServiceTags, out CaseResponseDataType[] Responses)
        {
            // The out array is passed straight through, so whatever the reply holds reaches the
            // caller unchanged.
            return Channel.QueryCaseOperation(SourceHeader, ServiceTags, out Responses);
        }

        public ResponseHeaderType RegisterForCloudUI(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, out RegistrationDetailsType RegistrationDetails)
        {
            return Channel.RegisterForCloudUI(SourceHeader, ClientInfo, out RegistrationDetails);
        }

        /// <summary>
        /// The only operation here with no out parameter; its result is just the response header.
        /// </summary>
        public ResponseHeaderType DeRegisterOperation(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, ReasonType Reason)
        {
            return Channel.DeRegisterOperation(SourceHeader, ClientInfo, Reason);
        }

        public ResponseHeaderType DeviceOperation(SourceHeaderType SourceHeader, ClientInfoType ClientInfo, DeviceRequestDataType[] Devices, out string TotalDeviceCount, out DeviceResponseDataType[] DeviceResponses)
        {
            // The two out values are assigned by the channel before this method returns.
            return Channel.DeviceOperation(SourceHeader, ClientInfo, Devices, out TotalDeviceCount, out DeviceResponses);
        }
    }
}
