/*
 * Wraps the web case generation server behind a process-wide singleton that stamps each request
 * with this host's client identity and with customer contact data read from the persistence store.
 * Registration obtains a client ID from the server and writes it to Settings and to myClientId.
 * Several request methods first register while that ID is still "0", then build a header with a
 * fresh request number and pass the operation to myWCGServer. Alert delivery runs through static
 * event-storm logic that compares alert times with stored alert history and maintenance-mode
 * settings, then sends the remaining alerts grouped by each service tag's device group. Case
 * queries, case updates, Cloud UI registration and device upload follow the same
 * header-plus-customer-data pattern and turn the server's return code into a boolean or into
 * stored settings.
 */
using System;
using System.Net;
using System.Net.Sockets;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Objects.Serviceable;
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;
using System.Text.RegularExpressions;
using Torritix.Services.PHome.SharedLibrary;


namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// Instance state (client identity fields and the request counter) reaches the server only
    /// through GenerateHeader. Maintenance-mode state lives entirely in Settings and is reached
    /// through static members, so the static members share no fields with the instance.
    /// </summary>
    public class AlertManager
    {
        #region Constructor, Singleton and all that
        
        // Singleton implementation
        private static object ourInstanceLockObject = new object();
        /// <summary>
        /// Created lazily on the first read of Instance and kept for the rest of the process. The
        /// constructor is private, so this field is the only way to reach an instance.
        /// </summary>
        private static AlertManager ourInstance = null;
        /// <summary>
        /// Double-checked locking: the unlocked null test keeps reads cheap once the instance
        /// exists. The second test inside the lock stops two threads that both saw null from each
        /// building an AlertManager.
        /// </summary>
        public static AlertManager Instance
        {
            get
            {
                if (ourInstance == null)
                {
                    lock (ourInstanceLockObject)
                    {
                        if (ourInstance == null)
                        {
                            // Construction runs DNS lookups and reads settings, so the first
                            // caller of Instance pays for that work.
                            ourInstance = new AlertManager();
                        }
                    }
                }
                return ourInstance;
            }
        }
        
        
        // Logger instance
        private static Logger ourLogger = Logger.GetInstance();

        // server communication module
        private WebCaseGenerationManager myWCGServer = null;

        // internal Message Id
        private int myMessageId = 1;

        // client ID of this server
        private string myClientId = "0";

        // client type of this server
        private string myClientType = "";

        // host name of this server
        private string myClientName = "";

        // ip address of this server
        private string myClientIP = "";

        // constructor
        private AlertManager()
		{
            #region Set the host name and IP address parameters
            // Host lookup failures are contained here, so a machine without working name
            // resolution still gets an AlertManager. In that case myClientName and/or myClientIP
            // keep their empty defaults and go out empty in every request header.
            try
            {

                // set the computer name and hostname parameters
                myClientName = System.Net.Dns.GetHostEntry("").HostName;

                // get all IP addresses and set the ip address to the first one
                IPAddress[] ipAddresses = System.Net.Dns.GetHostAddresses(myClientName);
                if (ipAddresses != null && ipAddresses.Length > 0)
                {
                    myClientIP = ipAddresses[0].ToString();
                    // Scans in the order the OS returned the addresses and stops at the first
                    // InterNetwork (IPv4) entry.
                    foreach (IPAddress ip in ipAddresses)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            myClientIP = ip.ToString();
                            break;
                        }
                    }
                }
                else
                {
                    // Reached when the OS returns no addresses; the header will then carry an
                    // empty IP string.
                    ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error getting IP address, none retrieved from OS. Check connectivity.");
                }

                ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Retrieved ClientName: " + myClientName + "  and ClientIP: " + myClientIP);

            }
            catch (SocketException se)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error while getting host name and IP address: " + se.Message);
            }
            #endregion Host

            // initialize the web case generation server manager
            WebCaseGenerationType webCaseGenerationType;
            // A failure in this block is only logged, so any field assigned after the failing
            // statement keeps its default. myWCGServer stays null if the manager could not be
            // built, and myClientId stays "0".
            try
            {
                // A missing or unparsable WebCaseGenerationType setting falls back to the type
                // assigned on the next line instead of stopping construction.
                if (!Enum.TryParse(Setting.Settings.GetInstance().WebCaseGenerationType, out webCaseGenerationType))
                {
                    webCaseGenerationType = WebCaseGenerationType.ETorritix;
                    ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Couldn't determine which WCG type to use, defaulting to ETorritix.");
                }
                myWCGServer = new WebCaseGenerationManager(webCaseGenerationType);
                myClientType = Setting.Settings.GetInstance().ClientType;
                // An empty stored ID becomes "0", the value the request methods treat as "not yet
                // registered".
                myClientId = !string.IsNullOrEmpty(Setting.Settings.GetInstance().ID) ? Setting.Settings.GetInstance().ID : 0.ToString();
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error initializing AlertManager: " + e.Message);
            }
        }
        #endregion

        #region Web Case Generation

        // create the customer data for the default group
        public CustomerHeaderType GetDefaultCustomerData()
        {
            // Used for requests not tied to a device group. It returns null when the default group
            // has no primary contact, and callers pass that null straight into the request.
            return GetCustomerData(ApplicationConstants.DEFAULT_GROUP_ID);
        }

        // create the customer data based on the group ID
        private CustomerHeaderType GetCustomerData(long groupId)
        {
            // get the persistance manager instance
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            // Contacts and the address are looked up for the requested group first. The fallback
            // below replaces all three with default-group values together, so a group that has a
            // shipping address but no primary contact ends up with the default group's address.
            ContactInformation primaryContact = null;
            ContactInformation secondaryContact = null;
            ShippingAddressDetails shippingAddress = null;

            //Get the default contact & shipping address
            primaryContact = persistenceManager.GetDefaultContact(UserType.PRIMARY, groupId);
            secondaryContact = persistenceManager.GetDefaultContact(UserType.SECONDARY, groupId);
            shippingAddress = persistenceManager.GetDefaultAddress(groupId);


            //If still null, look for default group
            if (primaryContact == null &&
                (groupId != ApplicationConstants.DEFAULT_GROUP_ID))
            {
                // The fallback runs only for a non-default group that lacks a primary contact. For
                // the default group itself, a missing contact leads straight to the null return at
                // the end.
                primaryContact = persistenceManager.GetDefaultContact(UserType.PRIMARY, ApplicationConstants.DEFAULT_GROUP_ID);
                secondaryContact = persistenceManager.GetDefaultContact(UserType.SECONDARY, ApplicationConstants.DEFAULT_GROUP_ID);
                shippingAddress = persistenceManager.GetDefaultAddress(ApplicationConstants.DEFAULT_GROUP_ID);
            }

            // A primary contact is required. Without one, no customer block is built and the
            // method logs a warning and returns null.
            if (primaryContact != null)
            {
                // instantiate the return data
                CustomerHeaderType customerData = new CustomerHeaderType
                    {
                        CompanyName = ApplicationSettings.CompanyName,
                        CountryCodeISO = ApplicationSettings.Country,
                        EmailOptIn = ApplicationSettings.SendEmail,
                        ReportingOptIn = ApplicationSettings.ReportingOptIn,
                        PrimaryContact = new ContactType
                        {
                            FirstName = primaryContact.FirstName,
                            LastName = primaryContact.LastName,
                            EmailAddress = primaryContact.EmailAddress,
                            PhoneNumber1 = primaryContact.PhoneNumber,
                            PhoneNumber2 = primaryContact.AlternatePhoneNumber,
                            Country = ApplicationSettings.Country,
                            PreferLanguage = ApplicationSettings.PreferredLanguage,
                            PreferContactMethod = primaryContact.PreferredContactMethod,
                            PreferContactTimeframe = primaryContact.PreferredContactTimeFrame,
                            TimeZone = !string.IsNullOrEmpty(primaryContact.PreferredContactTimeZone) ? ExtractTimeZone(primaryContact.PreferredContactTimeZone.ToUpper()) : primaryContact.PreferredContactTimeZone // we only take the shortened display value in the form of {+|-|##}##:##
                        }
                    };

                //Check if Secondary Info has been provided.
                //If provided set the Secondary Info Object
                if (secondaryContact != null && !string.IsNullOrWhiteSpace(secondaryContact.FirstName))
                {
                    // A secondary contact is attached only when it exists and has a non-blank
                    // first name, so a stored record with an empty name counts as no secondary
                    // contact.
                    ContactType secondaryContactInfo = new ContactType
                    {
                        FirstName = secondaryContact.FirstName,
                        LastName = secondaryContact.LastName,
                        EmailAddress = secondaryContact.EmailAddress,
                        PhoneNumber1 = secondaryContact.PhoneNumber,
                        PhoneNumber2 = secondaryContact.AlternatePhoneNumber,
                        Country = ApplicationSettings.Country,
                        PreferLanguage = ApplicationSettings.PreferredLanguage,
                        PreferContactMethod = secondaryContact.PreferredContactMethod,
                        PreferContactTimeframe = secondaryContact.PreferredContactTimeFrame,
                        TimeZone = !string.IsNullOrEmpty(secondaryContact.PreferredContactTimeZone) ? ExtractTimeZone(secondaryContact.PreferredContactTimeZone.ToUpper()) : secondaryContact.PreferredContactTimeZone // we only take the shortened display value in the form of {+|-|##}##:##
                    };

                    customerData.SecondaryContact = secondaryContactInfo;
                }


                //If Shipping Adddress is also provided then set that too...
                if (shippingAddress != null)
                {
                    // Address fields are copied one to one. The country here comes from the stored
                    // address, not from ApplicationSettings as it does for the contacts.
                    AddressType shippingAddressInfo = new AddressType
                    {
                        AddressLine1 = shippingAddress.Address1,
                        AddressLine2 = shippingAddress.Address2,
                        AddressLine3 = shippingAddress.Address3,
                        City = shippingAddress.City,
                        Country = shippingAddress.Country,
                        State = shippingAddress.State,
                        Zip = shippingAddress.Zip
                    };

                    customerData.ShippingContact = shippingAddressInfo;
                }


                //return customer data object
                return customerData;
            }
            // Reached when neither the requested group nor the default group has a primary
            // contact.
            ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Contact information not yet provided");
            
            return null;
        }


        // create the customer data with updated contact information
        private CustomerHeaderType GetCustomerData(CustomerHeaderType customerInfo)
        {
            // instantiate the return data
            CustomerHeaderType customerData = new CustomerHeaderType
            {
                CompanyName = customerInfo.CompanyName,
                CountryCodeISO = ApplicationSettings.Country,
                EmailOptIn = ApplicationSettings.SendEmail,
                ReportingOptIn = ApplicationSettings.ReportingOptIn,
                PrimaryContact = new ContactType
                {
                    FirstName = customerInfo.PrimaryContact.FirstName,
                    LastName = customerInfo.PrimaryContact.LastName,
                    EmailAddress = customerInfo.PrimaryContact.EmailAddress,
                    PhoneNumber1 = customerInfo.PrimaryContact.PhoneNumber1,
                    PhoneNumber2 = customerInfo.PrimaryContact.PhoneNumber2,
                    Country = ApplicationSettings.Country,
                    PreferLanguage = ApplicationSettings.PreferredLanguage,
                    PreferContactMethod = customerInfo.PrimaryContact.PreferContactMethod,
                    PreferContactTimeframe = customerInfo.PrimaryContact.PreferContactTimeframe,
                    TimeZone = !string.IsNullOrEmpty(customerInfo.PrimaryContact.TimeZone) ? ExtractTimeZone(customerInfo.PrimaryContact.TimeZone.ToUpper()) : customerInfo.PrimaryContact.TimeZone // we only take the shortened display value in the form of {+|-|##}##:##
                }
            };

            //Check if Secondary Info has been provided.
            //If provided set the Secondary Info Object
            if (customerInfo.SecondaryContact != null && !string.IsNullOrWhiteSpace(customerInfo.SecondaryContact.FirstName))
            {
                // In this overload, CompanyName comes from customerInfo, but country, language and
                // both opt-in flags come from ApplicationSettings and override anything the caller
                // supplied. PrimaryContact must be non-null because it was dereferenced
                // unconditionally when the header was built. The secondary contact follows the
                // same non-blank first name rule as the stored-data overload.
                ContactType secondaryContact = new ContactType
                {
                    FirstName = customerInfo.SecondaryContact.FirstName,
                    LastName = customerInfo.SecondaryContact.LastName,
                    EmailAddress = customerInfo.SecondaryContact.EmailAddress,
                    PhoneNumber1 = customerInfo.SecondaryContact.PhoneNumber1,
                    PhoneNumber2 = customerInfo.SecondaryContact.PhoneNumber2,
                    Country = ApplicationSettings.Country,
                    PreferLanguage = ApplicationSettings.PreferredLanguage,
                    PreferContactMethod = customerInfo.SecondaryContact.PreferContactMethod,
                    PreferContactTimeframe = customerInfo.SecondaryContact.PreferContactTimeframe,
                    TimeZone = !string.IsNullOrEmpty(customerInfo.SecondaryContact.TimeZone) ? ExtractTimeZone(customerInfo.SecondaryContact.TimeZone.ToUpper()) : customerInfo.SecondaryContact.TimeZone // we only take the shortened display value in the form of {+|-|##}##:##
                };

                customerData.SecondaryContact = secondaryContact;
            }


            //If Shipping Adddress is also provided then set that too...
            if (customerInfo.ShippingContact != null)
            {
                // A new AddressType is built instead of reusing customerInfo.ShippingContact, so
                // the returned object shares no address instance with the caller's object.
                AddressType shippingAddress = new AddressType
                {
                    AddressLine1 = customerInfo.ShippingContact.AddressLine1,
                    AddressLine2 = customerInfo.ShippingContact.AddressLine2,
                    AddressLine3 = customerInfo.ShippingContact.AddressLine3,
                    City = customerInfo.ShippingContact.City,
                    Country = customerInfo.ShippingContact.Country,
                    State = customerInfo.ShippingContact.State,
                    Zip = customerInfo.ShippingContact.Zip
                };

                customerData.ShippingContact = shippingAddress;
            }

            //return customer data object
            return customerData;
        }

        // extract timezone offset
        private string ExtractTimeZone(string timezoneDisplayName)
        {
            // Special case, UTC time is the base, which we will add zeroes afterwards
            if (timezoneDisplayName.StartsWith("(UTC)"))
            {
                // Each caller in this class upper-cases the display name first, so "(utc) ..."
                // also lands here. The regex below cannot match this form because no digits follow
                // UTC directly.
                return "+00:00";
            }

            // Normal case:
            //
            // we only need numbers and delimmiters( {+|-|#}{1} and {:|,}{1} ) from the timezone display value: 
            // -- +|-|#* (0..1)    // sign representation
            // -- [0-9]{1,2} (1..2) // hour digits
            // -- :|, (1, literal) // delimiter of our choosing
            // -- [0-9]{1,2} (1..2) // minute digits
            Regex regex = new Regex(@"(UTC)[-|+|#]?[0-9]{1,2}:[0-9]{1,2}");

            // The (UTC) in the pattern is a regex group, not literal parentheses. So in
            // "(UTC-05:00) EASTERN TIME (US & CANADA)" it matches the substring "UTC-05:00", and
            // only the first match is used.
            if (regex.IsMatch(timezoneDisplayName))
            {
                // Example: "(UTC-05:00) EASTERN TIME" matches "UTC-05:00", and removing "UTC"
                // leaves "-05:00". "(UTC+5:30)" gives "+5:30", because digits are not padded.
                string timezone = regex.Match(timezoneDisplayName).Value.Replace("UTC", "").Trim();

                // if we see #, replace it with +
                if (timezone.StartsWith("#"))
                {
                    // Example: a match of "UTC#09:00" becomes "#09:00" after the strip and then
                    // "+09:00".
                    timezone = timezone.Replace("#", "+");
                }
                return timezone;
            }

            // A name with no recognisable offset produces an empty string, not null, and that
            // empty string becomes the contact's TimeZone.
            return "";
        }

        // set up the source header
        private SourceHeaderType GenerateHeader()
        {
            // create the source header
            SourceHeaderType sourceHeader = new SourceHeaderType
            {
                ClientId = myClientId,
                ClientType = myClientType,
                ClientHostName = myClientName,
                ClientIPAddress = myClientIP,
                RequestId = (System.Threading.Interlocked.Increment(ref myMessageId) - 1).ToString(),
                ClientVersion = Setting.Settings.GetInstance().Version
            };

            // Interlocked.Increment returns the new value, so subtracting one gives the value
            // before this call. The first header gets RequestId "1", the next "2", and concurrent
            // callers each get a distinct number. Client ID, host name and IP are read at call
            // time, so a registration that changes myClientId affects only headers generated
            // afterwards. Callers that replace RequestId with a fixed string still use up a
            // number.
            return sourceHeader;
        }

        // Register the client ID with the server
        public bool RegisterWithServer()
        {
            // The result is true only when the server answers with code 0. A missing header, a
            // non-zero code or any exception gives false.
            bool isCommunicationActive = false;

            //generate the source header
            SourceHeaderType sourceHeader = GenerateHeader();
            // set the parameters
            sourceHeader.ClientId = 0.ToString();

            //set the request
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "REGISTER_CLIENT"
            };

            // The header's ClientId was forced to "0" above, so the server receives an
            // unregistered identity even when Settings already holds an ID.
            ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Trying to register with server...");

            try
            {
                // post the request
                CaseResponseDataType[] caseResponseDataArray = null;
                // The customer block comes from the default group and is null when no primary
                // contact is stored. Registration does not read the returned case array.
                ResponseHeaderType returnHeader = myWCGServer.AlertOperation(sourceHeader, GetDefaultCustomerData(), null, operation, out caseResponseDataArray);
                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    // Code 0 means registered. The returned ID is stored in Settings and mirrored
                    // into myClientId before RegisterForCloudUI runs, so the Cloud UI request
                    // header carries the new ID instead of "0".
                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Registered with server, my client ID is: " + returnHeader.SourceHeader.ClientId);
                        Setting.Settings.GetInstance().ID = returnHeader.SourceHeader.ClientId.ToString();
                        // An empty returned ID maps back to "0", so later calls still treat this
                        // client as unregistered and will try to register again.
                        myClientId = !string.IsNullOrEmpty(Setting.Settings.GetInstance().ID) ? Setting.Settings.GetInstance().ID : 0.ToString();

                        // Call register for cloudui flow for OM03
                        RegisterForCloudUI();
                        
                        isCommunicationActive = true;
                    }
                    else
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Could not register with the server, code: " + returnHeader.ReturnMessaging.Code + " message:" + returnHeader.ReturnMessaging.Message);
                        isCommunicationActive = false;
                    }
                }
                else
                {
                    // Reached when the server returned no header or no return messaging; the
                    // result stays false.
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not register with the server, no ID returned!");
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error registering with server: " + e.Message + e.InnerException);
                isCommunicationActive = false;
            }

            return isCommunicationActive;
        }


        /// <summary>
        /// Re-registers using the client ID already in Settings instead of "0". It sends the stored
        /// default-group primary contact's phone number and email as PrevPhoneNumber and
        /// PrevEmailAddress properties. On code 0 the server's returned ID replaces the stored one.
        /// Unlike RegisterWithServer, it does not follow up with Cloud UI registration. Any
        /// exception, including one caused by a missing stored contact, is logged and returns
        /// false.
        /// </summary>
        public bool GetNewClientID()
        {
            bool newId = false;

            try
            {
                //Generate Source Header
                SourceHeaderType sourceHeader = GenerateHeader();
                // Overrides the header's ClientId with the raw Settings value, which can be empty,
                // whereas myClientId would hold "0" in that case.
                sourceHeader.ClientId = Setting.Settings.GetInstance().ID;

                //Get OM02 Email & Phone from DB
                PersistenceManager persistenceManager = PersistenceManager.GetInstance();
                ContactInformation currentContactInfo = persistenceManager.GetDefaultContact(UserType.PRIMARY, ApplicationConstants.DEFAULT_GROUP_ID);

                //Set Custom Properties
                List<PropertyType> customProperties = new List<PropertyType>();
                customProperties.Add(new PropertyType()
                {
                    Name = "PrevPhoneNumber",
                    Value = currentContactInfo.PhoneNumber
                });
                customProperties.Add(new PropertyType()
                {
                    Name = "PrevEmailAddress",
                    Value = currentContactInfo.EmailAddress
                });

                //set the request
                WebCaseOperationType operation = new WebCaseOperationType
                {
                    Operation = "REGISTER_CLIENT",
                    Properties = customProperties.ToArray()
                };

                ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Trying to register with server...");

                // post the request
                CaseResponseDataType[] caseResponseDataArray = null;
                ResponseHeaderType returnHeader = myWCGServer.AlertOperation(sourceHeader, GetDefaultCustomerData(), null, operation, out caseResponseDataArray);
                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Registered with server, my client ID is: " + returnHeader.SourceHeader.ClientId);
                        // Both the setting and the in-memory ID are updated, so later headers from
                        // this instance use the new ID.
                        Setting.Settings.GetInstance().ID = returnHeader.SourceHeader.ClientId.ToString();
                        myClientId = !string.IsNullOrEmpty(Setting.Settings.GetInstance().ID) ? Setting.Settings.GetInstance().ID : 0.ToString();

                        newId = true;
                    }
                    else
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Could not register with the server, code: " + returnHeader.ReturnMessaging.Code + " message:" + returnHeader.ReturnMessaging.Message);
                        newId = false;
                    }
                }
                else
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not register with the server, no ID returned!");
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error registering with server: " + e.Message + e.InnerException);
                newId = false;
            }

            return newId;

        }

        /// <summary>
        /// Sends a deregistration carrying the caller's reason. rating must be a RatingType member
        /// name (case-sensitive) or a numeric string; otherwise Enum.Parse throws, the catch logs
        /// it, and the method returns false without contacting the server. Success only changes the
        /// return value: the stored client ID and myClientId are left as they are.
        /// </summary>
        public bool DeregisterClientId(string message, string rating)
        {
            bool isDeregistered = false;

            try
            {
                //Generate Source Header

                SourceHeaderType sourceHeader = GenerateHeader();
                //Update the Request Id to be specific for deregistration
                sourceHeader.RequestId = "deregister_request";

                ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Trying to deregister with server ...");

                // The RequestId was replaced above with a fixed string, so every deregistration
                // carries the same request identifier and the counter value drawn by
                // GenerateHeader goes unused.
                ReasonType reason = new ReasonType
                {
                    Message = message,
                    Rating = (RatingType)Enum.Parse(typeof(RatingType), rating.ToString() )
                };

                // post the request
                ResponseHeaderType returnHeader = myWCGServer.DeregisterClientId(sourceHeader, GetDefaultCustomerData(), reason);

                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Deregistered with server, my client ID was: " + returnHeader.SourceHeader.ClientId);
                        isDeregistered = true;
                    }
                    else
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Could not deregister with the server, code: " + returnHeader.ReturnMessaging.Code + " message:" + returnHeader.ReturnMessaging.Message);
                        isDeregistered = false;
                    }
                }
                else
                {
                    // A null header or null messaging leaves the result false and the local client
                    // ID untouched.
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not deregister with the server, client ID retained!");
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error deregistering with server : " + e.Message + e.InnerException);
            }

            return isDeregistered;

        }

        /// <summary>
        /// Pushes edited contact data in one REGISTER_CLIENT request. PrevPhoneNumber and
        /// PrevEmailAddress carry the default-group values read from the store at call time, while
        /// the customer block is built from customerInfo, so the server receives both sets of
        /// details. Returns the server's ReturnMessaging for the caller to inspect, or null when
        /// nothing is stored, when the reply lacks messaging, or on any exception.
        /// </summary>
        public ReturnMessagingType SendContactInfoToServer(CustomerHeaderType customerInfo)
        {
            Settings settings = Setting.Settings.GetInstance();
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            ContactInformation primaryContact;
            primaryContact = persistenceManager.GetDefaultContact(UserType.PRIMARY, ApplicationConstants.DEFAULT_GROUP_ID);

            ReturnMessagingType processReturnMsg = null;

            //Null if no contact info is available
            if (primaryContact == null)
            {
                // Without a stored primary contact there is no previous phone or email to report,
                // so nothing is sent.
                return null;
            }

            //generate the source header
            SourceHeaderType sourceHeader = GenerateHeader();
            // set the parameters
            myClientId = !string.IsNullOrEmpty(settings.ID) ? settings.ID : 0.ToString();
            // myClientId is refreshed from Settings first, so an ID written there by other code is
            // picked up before the header goes out.
            sourceHeader.ClientId = myClientId;

            //Set Custom Properties
            List<PropertyType> customProperties = new List<PropertyType>();
            customProperties.Add(new PropertyType()
            {
                Name = "PrevPhoneNumber",
                Value = primaryContact.PhoneNumber
            });
            customProperties.Add(new PropertyType()
            {
                Name = "PrevEmailAddress",
                Value = primaryContact.EmailAddress
            });

            //set the request
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "REGISTER_CLIENT",
                Properties = customProperties.ToArray()
            };

            ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Sending the updated contact info to server...");

            try
            {
                CaseResponseDataType[] caseResponseDataArray = null;

                //Map saved contact to persisted contact
                CustomerHeaderType customerData = GetCustomerData(customerInfo);
                // customerInfo is mapped through the copying overload, which throws for a null
                // customerInfo or a null PrimaryContact. That exception lands in the catch below
                // and the method returns null.
                ResponseHeaderType returnHeader = myWCGServer.AlertOperation(sourceHeader, customerData, null, operation, out caseResponseDataArray);
                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    processReturnMsg = returnHeader.ReturnMessaging;
                }
                else
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not send the updated contact info to the server!");
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error sending the updated contact info to the server: " + e.Message + e.InnerException);
            }

            return processReturnMsg;
        }

        /// <summary>
        /// Sends the same request as SendContactInfoToServer, but the customer block is rebuilt
        /// from stored default-group data instead of caller input. The outcome is only logged,
        /// never returned.
        /// </summary>
        public void SendContactInfoToServerDuringUpgrade()
        {
            Settings settings = Setting.Settings.GetInstance();
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();
            ContactInformation primaryContact;
            primaryContact = persistenceManager.GetDefaultContact(UserType.PRIMARY, ApplicationConstants.DEFAULT_GROUP_ID);
            //Null if no contact info is available
            if (primaryContact == null)
            {
                return;
            }

            //generate the source header
            SourceHeaderType sourceHeader = GenerateHeader();
            // set the parameters
            myClientId = !string.IsNullOrEmpty(settings.ID) ? settings.ID : 0.ToString();
            sourceHeader.ClientId = myClientId;

            //Set Custom Properties
            List<PropertyType> customProperties = new List<PropertyType>();
            customProperties.Add(new PropertyType()
            {
                Name = "PrevPhoneNumber",
                Value = primaryContact.PhoneNumber
            });
            customProperties.Add(new PropertyType()
            {
                Name = "PrevEmailAddress",
                Value = primaryContact.EmailAddress
            });

            //set the request
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "REGISTER_CLIENT",
                Properties = customProperties.ToArray()
            };

            ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Sending the updated contact info to server...");

            try
            {
                CaseResponseDataType[] caseResponseDataArray = null;

                //Map saved contact to persisted contact
                CustomerHeaderType customerData = GetDefaultCustomerData();
                // Only a missing header or missing messaging is logged here; a non-zero return
                // code is not inspected.
                ResponseHeaderType returnHeader = myWCGServer.AlertOperation(sourceHeader, customerData, null, operation, out caseResponseDataArray);
                // handle the return
                if (returnHeader == null || returnHeader.ReturnMessaging == null)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Could not send the updated contact info to the server!");
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error sending the updated contact info to the server: " + e.Message + e.InnerException);
            }

        }

        /// <summary>
        /// Registers first while myClientId is still "0", then sends a TEST_SERVICE operation.
        /// Returns true only for return code 0. A registration failure, a null header or any
        /// exception returns false.
        /// </summary>
        public bool TestCommunications()
        {
            bool testSuccessful = false;

            // see if we are registered, if not then try an register
            if (myClientId.Equals("0"))
            {
                //Register with Server
                if (!RegisterWithServer())
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Failed to send Test. Couldn't register with server");
                    return testSuccessful;
                }
            }

            // The header is generated after any registration above, so it carries the newly
            // assigned client ID instead of "0".
            SourceHeaderType sourceHeader = GenerateHeader();
            ResponseHeaderType returnHeader;
            CaseResponseDataType[] caseResponseDataArray = null;

            // test message type
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "TEST_SERVICE"
            };

            try
            {
                returnHeader = myWCGServer.AlertOperation(sourceHeader, GetDefaultCustomerData(), null, operation, out caseResponseDataArray);

                if (returnHeader != null)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Return code: " + returnHeader.ReturnMessaging.Code +
                                               "  Return Message: " + returnHeader.ReturnMessaging.Message);
                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        testSuccessful = true;
                    }
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error: " + e.Message);
                return testSuccessful;
            }

            return testSuccessful;
        }

        #endregion

        #region Service Tag

        /// <summary>
        /// Looks up service tags for switch serial numbers. Each serial goes out as one
        /// SERIAL_NUMBER property, and on code 0 the reply message is parsed into
        /// serialServiceTagMap. The out map is null only when registration fails; otherwise it is
        /// non-null and stays empty unless parsing ran.
        /// </summary>
        public bool GetServiceTag(List<SwitchDeviceSerialNumber> phomeAssets, out Dictionary<String, String> serialServiceTagMap)
        {
            bool testSuccessful = false;
            serialServiceTagMap = new Dictionary<string,string>();

            // see if we are registered, if not then try an register
            if (myClientId.Equals("0"))
            {
                //Register with Server
                if (!RegisterWithServer())
                {
                    serialServiceTagMap = null;
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Failed to send Test. Couldn't register with server");
                    return testSuccessful;
                }
            }
            List<PropertyType> customProperties = new List<PropertyType>();
            // An empty phomeAssets list still sends the request, with an empty property array.
            foreach (SwitchDeviceSerialNumber deviceInfo in phomeAssets)
            {
                customProperties.Add(new PropertyType()
                {
                    Name = "SERIAL_NUMBER",
                    Value = deviceInfo.SwitchSerialNumber.ToString()
                });
            }

            SourceHeaderType sourceHeader = GenerateHeader();
            ResponseHeaderType returnHeader;
            CaseResponseDataType[] caseResponseDataArray = null;

            // test message type
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "SERVICE_TAG_LOOKUP",
                Properties = customProperties != null ? customProperties.ToArray() : null
            };

            try
            {
                returnHeader = myWCGServer.AlertOperation(sourceHeader, GetDefaultCustomerData(), null, operation, out caseResponseDataArray);

                if (returnHeader != null)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Return code: " + returnHeader.ReturnMessaging.Code +
                                               "  Return Message: " + returnHeader.ReturnMessaging.Message);
                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        //Generate map
                        string[] serviceTagStringArray = returnHeader.ReturnMessaging.Message.Split(new char[] {'|'});
                        // The message is read as pairs joined by '|', each written serial:tag; for
                        // example "SN1:TAG1|SN2:TAG2" yields SN1→TAG1 and SN2→TAG2. Text after a
                        // second colon is dropped. A pair with no colon, including the single
                        // empty pair an empty message splits into, throws
                        // IndexOutOfRangeException. A repeated serial throws ArgumentException
                        // from Dictionary.Add. Both exceptions are caught below and return false,
                        // leaving the pairs already added in the map.
                        foreach (var serviceTagString in serviceTagStringArray)
                        {
                            var keyValue = serviceTagString.Split(':');
                            serialServiceTagMap.Add(keyValue[0], keyValue[1]);
                        }
                        testSuccessful = true;
                    }  
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.WARN, "Error while getting the service tag from serial number: " + e.Message);
                return testSuccessful;
            }

            return testSuccessful;
        }

        #endregion

        #region Event Storm

        /// <summary>
        /// Decides what the caller should do about maintenance mode for a batch of alerts and which
        /// alerts to forward; it writes no Settings value itself, so switching modes is left to the
        /// caller. sendAlerts is null when nothing may be sent, an empty list when no alert
        /// qualifies, or the very same list instance as omeAlerts when no storm is found.
        /// </summary>
        public static MaintenanceModeAction DetermineMaintenanceModeAction(List<PhoneHomeAlertsResult> omeAlerts, out List<PhoneHomeAlertsResult> sendAlerts)
        {
            
            MaintenanceModeAction action = MaintenanceModeAction.DoNothing;
            sendAlerts = null; //No alerts to send if the list object is null

            //Already in maintenance mode?
            if (InMaintenanceMode)
            {
                // ShouldExitEventStormMaintenanceMode is false for manually set maintenance mode.
                // So manual mode always ends in DoNothing with nothing to send, however much time
                // passes.
                if (ShouldExitEventStormMaintenanceMode()) //Exit maintenance mode after timeout is complete
                {
                    action = MaintenanceModeAction.ExitMaintenanceMode;
                    // Only alerts timestamped after the configured end of the storm window are
                    // forwarded; alerts received during the window are dropped.
                    sendAlerts = GetAlertsAfterMaintenanceModeEnd(omeAlerts);

                    // The forwarded alerts are checked against the storm threshold again, so a
                    // burst right after the window can close and reopen maintenance mode in a
                    // single decision.
                    PhoneHomeAlertsResult eventStormEndedByNewEventStorm = PassedEventStormThreshold(sendAlerts);
                    if (eventStormEndedByNewEventStorm != null)
                    {
                        //another event storm may trigger while we are in maintenance mode
                        action = MaintenanceModeAction.ExitThenEnterMaintenanceMode;
                        // Example: after-window alerts A1, A2 and A3, where A3 reaches the
                        // threshold, yield ExitThenEnterMaintenanceMode with A1 and A2 to send.
                        sendAlerts = GetAlertsBeforeEventStorm(sendAlerts, eventStormEndedByNewEventStorm);
                    }
                }
                else
                {
                    // DECISION: do we want to send these alerts along at the end of our maintenance mode period???
                    sendAlerts = null;
                    // Still inside the timed window, or in manual mode: nothing is forwarded.
                    return MaintenanceModeAction.DoNothing;
                }
            }
            else
            {
                PhoneHomeAlertsResult alertPassedEventStormThreshold = PassedEventStormThreshold(omeAlerts);
                if(alertPassedEventStormThreshold != null)
                {
                    // Example: if the third alert of the batch brings the window count up to
                    // EventStormEventCount, the first two alerts are returned with
                    // EnterMaintenanceMode and the rest are held back.
                    action = MaintenanceModeAction.EnterMaintenanceMode;
                    sendAlerts = GetAlertsBeforeEventStorm(omeAlerts, alertPassedEventStormThreshold);
                }
                else
                {
                    //not entering maintenance mode, send all alerts.
                    sendAlerts = omeAlerts;
                }
            }

            return action;
        }

        /// <summary>
        /// Walks the alerts in list order and appends each dated alert's time to the history loaded
        /// from persistence. It returns the first alert at which the number of history entries at
        /// or after (alert time minus EventStormTimeSpanMinutes) reaches EventStormEventCount; null
        /// means no storm. Alerts without a DateTime are skipped and add nothing to the count.
        /// </summary>
        private static PhoneHomeAlertsResult PassedEventStormThreshold(List<PhoneHomeAlertsResult> omeAlerts)
        {
            PhoneHomeAlertsResult eventTriggered = null;
            //are too many alerts being received?
            List<AlertHistory> alertHistory = PersistenceManager.GetInstance().Get<AlertHistory>();

            int timeSpanOfHistory = Settings.GetInstance().EventStormTimeSpanMinutes;

            foreach (var alert in omeAlerts)
            {
                if (alert.DateTime != null)
                {
                    // Adding before counting puts the current alert in its own window, and earlier
                    // alerts of the same batch stay in the list and count toward later ones.
                    alertHistory.Add(new AlertHistory() { FireTime = alert.DateTime.Value });
                    
                    // Look at alert history before this alert
                    DateTime mmStartWindow = alert.DateTime.Value.AddMinutes(-1 * timeSpanOfHistory);
                    // The window has no upper bound, so history entries later than the current
                    // alert also count. Example: with a 10-minute span, a count of 5, and stored
                    // entries at 11:52, 11:55, 11:58 and 11:59, an alert at 12:00 gives five
                    // entries from 11:50 on (itself included) and triggers. Had 11:52 been 11:49,
                    // the count would be four.
                    List<AlertHistory> alertsInsideTimeSpanWindow = new List<AlertHistory>(alertHistory.Where(historicalAlert => mmStartWindow <= historicalAlert.FireTime));


                    //            Event Policy name: Event Storm
                    //            Event Policy Description: Enter device maintenance mode.
                    //            Event count: N Events
                    //            Time span: N Minutes

                    // React to new alert
                    int eventCountTrigger = Settings.GetInstance().EventStormEventCount;

                    // A configured count of zero or less triggers on the first dated alert,
                    // because the window always holds at least that alert.
                    if (alertsInsideTimeSpanWindow.Count >= eventCountTrigger)
                    {
                        eventTriggered = alert;
                        Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.WARN, "Determined we are seeing an Event Storm due to " + alertsInsideTimeSpanWindow.Count + " events withinin " + timeSpanOfHistory + " minutes (policy is " + eventCountTrigger + " events.");
                        // Stops at the first trigger; later alerts in the batch are neither added
                        // to the history list nor examined.
                        break;
                    }
                }
            }

            return eventTriggered;
        }

        /// <summary>
        /// Returns alerts strictly later than the storm start time plus
        /// MaintenanceModeLengthMinutes; undated alerts are excluded. If the stored start time does
        /// not parse, the result is an empty list, so nothing is forwarded.
        /// </summary>
        private static List<PhoneHomeAlertsResult> GetAlertsAfterMaintenanceModeEnd(List<PhoneHomeAlertsResult> omeAlerts)
        {
            List<PhoneHomeAlertsResult> alertsAfterMMEnd = new List<PhoneHomeAlertsResult>();

            /*
             * Alert we send after coming out of maintenance mode
             *  maintenance mode start time + configured length is when mm ends
             *  for each alert received after that time, send it.
             */

            DateTime mmStartTime;
            if (DateTime.TryParse(Settings.GetInstance().MaintenanceModeStartTime, out mmStartTime))
            {
                int mmEndTimeMinutes = Settings.GetInstance().MaintenanceModeLengthMinutes;
                DateTime mmEndTime = mmStartTime.AddMinutes(mmEndTimeMinutes);

                // DECISION: should we only send alerts that we didnt recieve during maintenance mode window (mmStartTime + endtime) ??
                foreach (PhoneHomeAlertsResult alert in omeAlerts)
                {
                    if (null != alert.DateTime)
                    {
                        // Example: a start of 10:00 with a 30-minute length gives an end of 10:30.
                        // An alert at 10:30 is dropped and one at 10:31 is kept.
                        if (mmEndTime < alert.DateTime.Value)
                        {
                            alertsAfterMMEnd.Add(alert);
                        }
                    }
                }

                if (alertsAfterMMEnd.Count > 0)
                {
                    Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.WARN, "Only sending the " + alertsAfterMMEnd.Count + " alert(s) received after maintenance mode ended."); 
                }
            }

            return alertsAfterMMEnd;
        }

        /// <summary>
        /// Returns the prefix of omeAlerts up to, but not including, the first alert whose AlertId
        /// equals mmAlert's. The order is list order, not time order. If no alert matches, the
        /// whole list is returned.
        /// </summary>
        private static List<PhoneHomeAlertsResult> GetAlertsBeforeEventStorm(List<PhoneHomeAlertsResult> omeAlerts, PhoneHomeAlertsResult mmAlert)
        {
            List<PhoneHomeAlertsResult> alertsBeforeEStorm = new List<PhoneHomeAlertsResult>();

            foreach (PhoneHomeAlertsResult alert in omeAlerts)
            {
                // The comparison uses AlertId only, so an earlier alert that shares the trigger's
                // ID cuts the list at that earlier point.
                if (alert.AlertId == mmAlert.AlertId)
                {
                    break; // We have reached the alert that triggered maintenance mode
                }
                alertsBeforeEStorm.Add(alert);
            }

            if (alertsBeforeEStorm.Count > 0)
            {
                Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.WARN, "Sending the " + alertsBeforeEStorm.Count + " alert(s) received before event storm triggered.");
            }
            return alertsBeforeEStorm;
        }

        /// <summary>
        /// Sends alerts as ALERTS operations, one request per device group so each batch carries
        /// that group's customer data, and collects every case response into cases. Returns true
        /// when at least one group's reply has code 0 or 2; a group that fails afterwards does not
        /// reset it.
        /// </summary>
        public bool ProcessAlerts(List<AlertDataType> alertData, out List<CaseResponseDataType> cases)
        {
            bool processSuccessful = false;
            cases = new List<CaseResponseDataType>();

            // Is maintenance mode enabled?
            if (InMaintenanceMode)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Not sending " + alertData.Count + " alerts to server. Currently in Maintenance Mode.");
                // In either kind of maintenance mode the alerts are dropped, not queued, and true
                // is reported with an empty cases list.
                return true;
            }

            // see if we are registered, if not then try an register
            if (myClientId.Equals("0"))
            {
                //Register with Server
                if (!RegisterWithServer())
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Failed to process alerts. Couldn't register with server");
                    return processSuccessful;
                }
            }

            SourceHeaderType sourceHeader = GenerateHeader();
            ResponseHeaderType returnHeader = null;


            //set the request
            WebCaseOperationType operation = new WebCaseOperationType
            {
                Operation = "ALERTS"
            };

            try
            {
                CaseResponseDataType[] caseResponseDataArray = null;

                // Keyed by group ID. A service tag with no group is filed under the default group,
                // so alerts for unknown tags use the default contact data.
                Dictionary<long, List<AlertDataType>> alertsPerGroup = new Dictionary<long, List<AlertDataType>>();

                //Group the save list into a dictionary with a groupId key
                foreach (AlertDataType alert in alertData)
                {
                    // Get the group for the service tag figured out.
                    // if null go with default group ID
                    GroupInformation groupInfo = PersistenceManager.GetInstance().GetGroupForServiceTag(alert.ServiceTag);

                    long groupId = ApplicationConstants.DEFAULT_GROUP_ID;
                    if (groupInfo != null)
                    {
                        groupId = groupInfo.GroupId;
                    }

                    //check if group id exists in the dictionary
                    if (!alertsPerGroup.ContainsKey(groupId))
                    {
                        alertsPerGroup.Add(groupId, new List<AlertDataType>() { alert });
                    }
                    else
                    {
                        alertsPerGroup[groupId].Add(alert);
                    }
                }

                //post the request
                //for each group ID join with saved customer data

                foreach (var groupAlertsList in alertsPerGroup)
                {
                    // All groups share one sourceHeader, so their requests carry the same
                    // RequestId.
                    returnHeader = null;

                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Sending " + alertData.Count + " alerts to server for Group " + groupAlertsList.Key);
                    // GetCustomerData may fall back to the default group's contacts, or return
                    // null when neither group has a primary contact; in that case the request goes
                    // out without customer data.
                    returnHeader = myWCGServer.AlertOperation(sourceHeader, GetCustomerData(groupAlertsList.Key), groupAlertsList.Value.ToArray(), operation, out caseResponseDataArray);
                    
                    // Case responses are kept even when the return code is not a success code.
                    if (caseResponseDataArray != null)
                    {
                        cases.AddRange(caseResponseDataArray);
                    }
                    // handle the return
                    if (returnHeader != null)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Return code: " + returnHeader.ReturnMessaging.Code +
                                                   "  Return Message: " + returnHeader.ReturnMessaging.Message);
                        // Here code 2 counts as success alongside 0; the other methods in this
                        // class accept only 0.
                        if (returnHeader.ReturnMessaging.Code == 0 || returnHeader.ReturnMessaging.Code == 2)
                        {
                            processSuccessful = true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error: " + e.Message);
                // An exception part way through the groups returns false even if earlier groups
                // succeeded, while cases keeps the responses already added.
                return processSuccessful;
            }

            return processSuccessful;
        }

        #endregion Event Storm

        #region Case

        /// <summary>
        /// Queries cases for the given service tags and flattens the reply into RawCaseData. A null
        /// or empty tag list returns true without contacting the server. An exception from the
        /// query is logged and returns false, but a reply with a non-zero code throws
        /// CaseServiceException out of this method to the caller.
        /// </summary>
        public bool GetCases(List<string> serviceTags, out List<RawCaseData> cases)
        {
            bool processSuccessful = false;
            cases = new List<RawCaseData>();

            // Short-circuit evaluation: registration is attempted only while the ID is still "0".
            if (myClientId.Equals("0") && !RegisterWithServer())
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Failed to get requested cases. Couldn't register with server");
                return processSuccessful;
            }

            Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Trying to query Torritix Integrated Support server for cases...");
            
            if (serviceTags != null && serviceTags.Count > 0)
            {
                SourceHeaderType sourceHeader = GenerateHeader();
                CaseResponseDataType[] caseResponseDataArray = null;
                ResponseHeaderType returnHeader = null;

                try
                {
                    //Get case information from the WCG Case Query Service
                    returnHeader = myWCGServer.QueryCaseOperation(sourceHeader, serviceTags.ToArray(), out caseResponseDataArray);

                }
                catch (Exception e)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Error querying Torritix Integrated Support server for cases: " + e.Message);
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, e.StackTrace);
                    // Only exceptions from the query call end here with false; the
                    // CaseServiceException below is thrown outside this try and is not caught.
                    return processSuccessful;
                }

                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Response Code: " + returnHeader.ReturnMessaging.Code +
                                                " Message: " + returnHeader.ReturnMessaging.Message);

                    if(returnHeader.ReturnMessaging.Code == 0)
                    {
                        processSuccessful = true;
                    }
                    else
                    {
                        throw new CaseServiceException("Code: " + returnHeader.ReturnMessaging.Code + ". Message: " + returnHeader.ReturnMessaging.Message);
                    }
                }

                // Conversion runs whenever case data came back, even if the header was missing, in
                // which case the method still returns false.
                if (caseResponseDataArray != null && caseResponseDataArray.Length > 0)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Retrieved case info for " + caseResponseDataArray.Length + " service tags.");
              
                    cases = CaseResponseDataTypeToRawCaseData(new List<CaseResponseDataType>(caseResponseDataArray));
                }
                else if (returnHeader != null && returnHeader.ReturnMessaging != null)
                { 
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Retrieved no case info.");
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, returnHeader.ReturnMessaging.Code + ": " + returnHeader.ReturnMessaging.Message );
                }
            }
            else
            {
                processSuccessful = true;
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "Not querying server because no WCG assets supplied.");
            }

            return processSuccessful;
        }

        // The inverse
        public List<RawCaseData> CaseResponseDataTypeToRawCaseData(List<CaseResponseDataType> caseResponseData)
        {
            // Produces one entry per case, each carrying its service tag's warranty and case
            // status, plus one placeholder per service tag whose CaseInfos is null. Example: tag A
            // with two cases and tag B with null CaseInfos yields three entries. A non-null but
            // empty CaseInfos array yields no entry for that tag.
            List<RawCaseData> rawCaseData = new List<RawCaseData>();

            // Get warranty status and case status
            foreach (CaseResponseDataType caseResponseDataType in caseResponseData)
            {
                if (caseResponseDataType.CaseInfos != null)
                {
                    // Get case infos
                    foreach (CaseInfoType caseInfo in caseResponseDataType.CaseInfos)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.DEBUG, "AssetTag: " + caseInfo.ServiceTag + "  CaseId: " + caseInfo.CaseId + "  Status: " + caseInfo.Status);
                        rawCaseData.Add(new RawCaseData() { CaseInfo = caseInfo, WarrantyStatus = caseResponseDataType.WarrantyStatus, CaseStatus = caseResponseDataType.CaseStatus });
                    }
                }
                else
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, "No case info for service tag: " + caseResponseDataType.ServiceTag + ". Warranty: " + caseResponseDataType.WarrantyStatus.ToString() + ". Case: " + caseResponseDataType.CaseStatus.ToString()); 

                    // This case of no case infos
                    rawCaseData.Add(new RawCaseData() { CaseInfo = new CaseInfoType() { ServiceTag = caseResponseDataType.ServiceTag }, CaseStatus = caseResponseDataType.CaseStatus, WarrantyStatus = caseResponseDataType.WarrantyStatus });
                }
            }

            return rawCaseData;
        }

        /// <summary>
        /// Sends a caller-chosen operation against one case, with customer data from the device
        /// group of serviceTag, or the default group when the tag is unassigned. Returns true only
        /// for return code 0. A registration failure, a null header or any exception gives false.
        /// </summary>
        public bool UpdateCaseWithDiagnosticInfo(string serviceTag, string caseId, string operation, string status, string message, List<PropertyType> properties = null)
        {
            bool processSuccessful = false;

            // see if we are registered, if not then try an register
            if (myClientId.Equals("0"))
            {
                //Register with Server
                if (!RegisterWithServer())
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Failed to update case. Couldn't register with server");
                    return false;
                }
            }

            SourceHeaderType sourceHeader = GenerateHeader();
            // The Timestamp set below is local time formatted with the current culture's default
            // DateTime pattern.
            CaseResponseDataType[] caseResponseDataArray = null;

            //set the request
            WebCaseOperationType webCaseOperation = new WebCaseOperationType
            {
                ServiceTag = serviceTag,
                CaseNumber = caseId,
                Message = message,
                Operation = operation,
                Timestamp = DateTime.Now.ToString(),
                Status = status,
                Properties = properties != null ? properties.ToArray() : null
            };

            try
            {
                // Get the group for the service tag figured out.
                // if null go with default group ID
                GroupInformation groupInfo = PersistenceManager.GetInstance().GetGroupForServiceTag(serviceTag);

                long groupId = ApplicationConstants.DEFAULT_GROUP_ID;
                if (groupInfo != null)
                {
                    groupId = groupInfo.GroupId;
                }

                ResponseHeaderType returnHeader = myWCGServer.AlertOperation(sourceHeader, GetCustomerData(groupId), null, webCaseOperation, out caseResponseDataArray);

                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging.Code == 0)
                {
                    Logger.GetInstance().LogEvent(GetType().Name, LogLevel.TRACE, returnHeader.ReturnMessaging.Code + ": " + returnHeader.ReturnMessaging.Message);
                    processSuccessful = true;
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.WARN, "Error: " + e.Message);
                processSuccessful = false;
            }

            return processSuccessful;
        }

        #endregion

        #region Cloud UI
        /// <summary>
        /// RegisterWithServer calls this after a successful registration. It requests Cloud UI
        /// details, then updates the stored API key and the CloudUITabs table from the reply.
        /// Nothing is returned; every failure is only logged.
        /// </summary>
        public void RegisterForCloudUI()
        {
            //Get the Persistence manager
            PersistenceManager persistenceManager = PersistenceManager.GetInstance();

            //generate the source header
            SourceHeaderType sourceHeader = GenerateHeader();

            sourceHeader.RequestId = "register_cloudui_request"; // Update the request id for cloud ui.

            ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Trying to register with server for Cloud UI...");

            try
            {
                RegistrationDetailsType regDetails = null;

                // post the request
                ResponseHeaderType returnHeader = myWCGServer.RegisterForCloudUI(sourceHeader, GetDefaultCustomerData(), out regDetails);

                // UILanguage is converted to a numeric culture identifier. A non-numeric or
                // unknown value throws here, before the reply is examined, and the catch then
                // skips all key and tab updates.
                CultureInfo culture = new CultureInfo(Convert.ToInt32(Settings.GetInstance().UILanguage));

                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Response Code : " + returnHeader.ReturnMessaging.Code + "  Response Message : " + returnHeader.ReturnMessaging.Message);

                    // The raw return code is kept in ApplicationSettings whatever its value,
                    // including failure codes.
                    ApplicationSettings.CloudRegistrationResposeCode = Convert.ToString(returnHeader.ReturnMessaging.Code);

                    // Key handling: code 0 stores a non-empty returned key and keeps the old key
                    // if the returned one is empty; code 8 keeps the existing key; any other code
                    // clears it.
                    if (returnHeader.ReturnMessaging.Code == 0)
                    { 
                        if (!string.IsNullOrEmpty(regDetails.APIKey))
                        {
                            Settings.GetInstance().CloudAPIKey = regDetails.APIKey;
                        }
                    }
                    else if (returnHeader.ReturnMessaging.Code != 8) // 8 means the value did not change
                    {
                        Settings.GetInstance().CloudAPIKey = string.Empty;
                    }

                    // Tabs are cleared for every code except 8, so a failed registration also
                    // empties the tab table.
                    if (returnHeader.ReturnMessaging.Code != 8)
                        persistenceManager.Truncate("CloudUITabs");

                    //Save the tab data to the DB if the feature list is provided in the response.
                    if (regDetails.CloudUIFeatureList != null)
                    {
                        /* Truncating the table if the response code is not 8 as 8 means value didn't changed and server did not send the Tab
                         * details. Also we are truncated the table only here and NOT while updating in the db so that
                         * if there is an exception while updating we wont break down the consumption of the tabs by the cloud UI
                        */
                        persistenceManager.Truncate("CloudUITabs");

                        // Example: culture identifier 1033 gives the name "en-US". Only a
                        // DisplayNameList entry whose Locale is exactly "en-US" supplies the
                        // display name; otherwise it stays null.
                        string displayCulture = culture.Name;

                        //Insert/Update the display names for each tabs.
                        foreach (CloudUIFeatureType tabData in regDetails.CloudUIFeatureList)
                        {
                            string tabDisplayName = null;
                            //Get Tab display value based on the culture.
                            int cultureTabDisplayIdx;
                            // Takes the first exact locale match in list order; no fallback to a
                            // neutral culture such as "en" is attempted.
                            for (cultureTabDisplayIdx = 0; cultureTabDisplayIdx < tabData.DisplayNameList.Length; cultureTabDisplayIdx++)
                            {
                                //Get display value for correct UI Language
                                if (tabData.DisplayNameList[cultureTabDisplayIdx].Locale == displayCulture)
                                {
                                    tabDisplayName = tabData.DisplayNameList[cultureTabDisplayIdx].Value;
                                    break;
                                }
                            }

                            // A tab is stored when it has either a display name or a URL. With
                            // both empty it is only logged.
                            if (!string.IsNullOrEmpty(tabDisplayName) || !string.IsNullOrEmpty(tabData.URL))
                            {
                                // Encrypt URL - To prevent users from modifying the URL via DB and compromising application security.
                                var encryptedUrl = PHomeEncryption.getInstance(Settings.DATA01, null).GetEncryptedString(tabData.URL);

                                persistenceManager.Update<CloudUITabs>(new CloudUITabs()
                                {
                                    TabName = tabData.Name,
                                    TabDisplayName = tabDisplayName,
                                    TabUrl = encryptedUrl,
                                    TabOrder = tabData.Order,
                                });
                            }
                            else
                            {
                                ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Cloud Tab Value is null or empty. TabDisplayName : " + tabDisplayName + "TabUrl : " + tabData.URL);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error registering with server for Cloud UI: " + e.Message + e.InnerException);
            }
        }

        // Uploads devices to the ETorritix API server (OM04)
        public bool DeviceUpload(List<DeviceRequestDataType> devicesToUpload, out List<DeviceResponseDataType> deviceUploadStatus)
        {
            // Returns true only for return code 0. Per-device results are copied into
            // deviceUploadStatus whenever the server returned them, independent of the overall
            // code.
            bool uploadSuccessful = false;

            //generate the source header
            SourceHeaderType sourceHeader = GenerateHeader();
            deviceUploadStatus = new List<DeviceResponseDataType>();

            DeviceResponseDataType[] deviceResponseDataArray = null;
            string RecordsUploaded = String.Empty;

            sourceHeader.RequestId = "device_upload_request"; // Update the request id for device upload.

            ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Trying to upload the devices to server...");

            // A null devicesToUpload throws inside this try and only produces a log entry and a
            // false result.
            try
            {
                // post the request
                ResponseHeaderType returnHeader = myWCGServer.DeviceUpload(sourceHeader, GetDefaultCustomerData(), devicesToUpload.ToArray(), out deviceResponseDataArray, out RecordsUploaded);

                // handle the return
                if (returnHeader != null && returnHeader.ReturnMessaging != null)
                {
                    ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Response Code : " + returnHeader.ReturnMessaging.Code + "  Response Message : " + returnHeader.ReturnMessaging.Message);

                    if (returnHeader.ReturnMessaging.Code == 0)
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, RecordsUploaded + " devices got uploaded successfully to the server for client ID : " + Settings.GetInstance().ID);
                        uploadSuccessful = true;
                    }
                }
            }
            catch (Exception e)
            {
                ourLogger.LogEvent(GetType().Name, LogLevel.ERROR, "Error registering while uploading devices to server: " + e.Message + e.InnerException);
            }

            // deviceUploadStatus was created before the call, so callers always get a list, which
            // is empty when no per-device data came back.
            if (deviceResponseDataArray != null)
            {
                deviceUploadStatus.AddRange(deviceResponseDataArray);

                foreach (DeviceResponseDataType uploadResponse in deviceUploadStatus)
                {
                    // Per-device success is the string "0"; any other status is logged with its
                    // service tag and message.
                    if (!(uploadResponse.StatusCode.Equals("0")))
                    {
                        ourLogger.LogEvent(GetType().Name, LogLevel.TRACE, "Device failed to upload - Service tag: " + uploadResponse.ServiceTag + "Response Code : " + uploadResponse.StatusCode + "  Response Message : " + uploadResponse.StatusMessage);
                    }
                }
            }

            return uploadSuccessful;

        }

        #endregion Cloud UI

        /// <summary>
        /// Maintenance mode is a single Settings flag, and a parsable MaintenanceModeStartTime is
        /// what marks it as event-storm driven. Manual mode therefore means the flag is set and the
        /// start time is empty or unparsable.
        /// </summary>
        public static bool InManualMaintenanceMode
        {
            get
            {
                bool isMMSet = Settings.GetInstance().MaintenanceMode;

                DateTime dtStartTime;
                bool isEventStorm = false;

                if (DateTime.TryParse(Settings.GetInstance().MaintenanceModeStartTime, out dtStartTime))
                {
                    isEventStorm = true;
                }

                return isMMSet && (!isEventStorm);
            }

            set
            {
                Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.TRACE, "User set maintenance mode to " + value);
                Settings.GetInstance().MaintenanceMode = value;
                // Clearing the start time keeps a manually set mode from being read as an event
                // storm, and so from timing out on its own.
                Settings.GetInstance().MaintenanceModeStartTime = "";
            }
        }

        /// <summary>
        /// True only when the flag is set and the start time parses; a leftover start time with the
        /// flag off reads as false.
        /// </summary>
        public static bool InEventStormMaintenanceMode
        {
            get
            {
                bool isMMSet = Settings.GetInstance().MaintenanceMode;

                DateTime dtStartTime;
                bool isEventStorm = false;

                if (DateTime.TryParse(Settings.GetInstance().MaintenanceModeStartTime, out dtStartTime))
                {
                    isEventStorm = true;
                }

                return isMMSet? isEventStorm : false;
            }
            set
            {
                Settings.GetInstance().MaintenanceMode = value;
                if (value == true)
                {
                    // Event storm triggered maintenance mode
                    Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.TRACE, "Event Storm triggered maintenance mode.");
                    // Stored in the current culture's default format and read back with
                    // DateTime.TryParse, which uses the current culture. The storm window length
                    // is measured from this moment.
                    Settings.GetInstance().MaintenanceModeStartTime = DateTime.Now.ToString();
                }
                else
                {
                    // Event Storm coming out of maintenance mode
                    Logger.GetInstance().LogEvent(typeof(AlertManager).Name, LogLevel.TRACE, "Coming out of event storm maintenance mode. StartTime: " + Settings.GetInstance().MaintenanceModeStartTime + "  Configured Duration (minutes): " + Settings.GetInstance().MaintenanceModeLengthMinutes.ToString());
                    // Clearing the start time means a later manual mode is read as manual, not as
                    // a storm.
                    Settings.GetInstance().MaintenanceModeStartTime = "";
                }
            }
        }

        /// <summary>
        /// Returns true only for event-storm mode whose start plus MaintenanceModeLengthMinutes is
        /// already in the past; manual mode never times out here. Example: a start of 14:00 with a
        /// 60-minute length returns false at exactly 15:00:00 and true just after.
        /// </summary>
        public static bool ShouldExitEventStormMaintenanceMode()
        {
            bool MMtimeoutOver = false;
            if (InEventStormMaintenanceMode)
            {
                //Check time
                DateTime nowTime = DateTime.Now;

                DateTime mmStartTime;
                if (DateTime.TryParse(Settings.GetInstance().MaintenanceModeStartTime, out mmStartTime))
                {
                    int mmEndTimeMinutes = Settings.GetInstance().MaintenanceModeLengthMinutes;
                    DateTime mmEndTime = mmStartTime.AddMinutes(mmEndTimeMinutes);

                    if (mmEndTime < nowTime)
                    {
                        MMtimeoutOver = true;
                    }
                }
            }
            return MMtimeoutOver;
        }

        /// <summary>
        /// Reads only the flag, so it covers both manual and event-storm mode; ProcessAlerts and
        /// DetermineMaintenanceModeAction rely on it.
        /// </summary>
        public static bool InMaintenanceMode
        {
            get
            {
                return Settings.GetInstance().MaintenanceMode;
            }
        }

        /// <summary>
        /// One flattened row per case, or a placeholder row carrying only the service tag when the
        /// server returned no cases for that tag, as built by CaseResponseDataTypeToRawCaseData.
        /// </summary>
        public class RawCaseData
        {
            public CaseInfoType CaseInfo { get; set; }
            public WarrantyStatusType WarrantyStatus { get; set; }
            public CaseStatusType CaseStatus { get; set; }
        }
    }
}
