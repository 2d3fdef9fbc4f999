/*
 * Gives callers one set of case, alert, registration and device-upload operations that take and
 * return the ETorritix proxy types whichever WCF service sits behind them. The constructor fixes
 * the route from a WebCaseGenerationType and creates at most one client, and each public operation
 * switches on that same stored type. On the native route, private Convert helpers copy each
 * request into native proxy types field by field, the native client is called, and the reply
 * header and out data are copied back. On the ETorritix route, each call runs inside an
 * OperationContextScope that adds an apikey HTTP header from application settings, and the
 * arguments pass through unchanged. Any other type gives null results and makes no call.
 */
using Torritix.Services.Ph.Ome.Persistence;
using Torritix.Services.Ph.Ome.WebCaseGenerationNative;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WebCaseGenerationETorritix = Torritix.Services.Ph.Ome.WebCaseGenerationETorritix;

namespace Torritix.Services.PHome.ETorritixAPIManager
{
   /// <summary>
   /// Adapter that exposes one API shaped on the ETorritix service types and routes each call to
   /// either the native or the ETorritix WCF client, chosen once at construction. Callers always
   /// pass and receive ETorritix types; on the native route every request is converted to native
   /// types and every reply is converted back.
   /// </summary>
   public class WebCaseGenerationManager
    {
        /// <summary>
        /// Read from settings once in the constructor, so a later change to the PhoneHomeURL
        /// setting does not reach an instance that already exists.
        /// </summary>
        string myUrl;

        /// <summary>
        /// Route selector set once at construction; every public operation switches on it, and it
        /// must match the client the constructor created.
        /// </summary>
        WebCaseGenerationType myType;

        /// <summary>
        /// Set only when myType is Native; null otherwise.
        /// </summary>
        WebCaseGenerationClient myWebCaseGeneration;
        /// <summary>
        /// Set only when myType is ETorritix; null otherwise. Its InnerChannel backs the
        /// OperationContextScope used to attach the apikey header.
        /// </summary>
        WebCaseGenerationETorritix.WebCaseService_SOAP11HTTPS_client_InterfaceClient myWebCaseGenerationETorritix;

        /// <summary>
        /// The endpoint configuration name picks binding and behaviours from the app config, and
        /// the address is then replaced with the configured PhoneHome URL. For any type other than
        /// Native or ETorritix no client is created, and every operation then returns null with
        /// null out values.
        /// </summary>
        public WebCaseGenerationManager( WebCaseGenerationType type )
        {
            myType = type;

            // Read before logging so the log line shows the address the client will actually use.
            myUrl = Settings.GetInstance().PhoneHomeURL;

            Logger.GetInstance().LogEvent( this.GetType().Name, LogLevel.INFO, "Initializing " + myType.ToString() + " connection to server at: " + myUrl );
            switch ( myType )
            {
                case WebCaseGenerationType.Native:
                    // The string names an endpoint configuration that supplies binding and
                    // behaviours; the address from that configuration is overwritten on the next
                    // line.
                    myWebCaseGeneration = new WebCaseGenerationClient( "WebCaseGenerationNative" );
                    // Set right after creating the client, before any operation runs, so every
                    // call from this instance goes to the settings URL.
                    myWebCaseGeneration.Endpoint.Address = new EndpointAddress( myUrl );
                    break;
                case WebCaseGenerationType.ETorritix:
                    myWebCaseGenerationETorritix = new WebCaseGenerationETorritix.WebCaseService_SOAP11HTTPS_client_InterfaceClient( "WebCaseGenerationETorritix" );
                    myWebCaseGenerationETorritix.Endpoint.Address = new EndpointAddress( myUrl );
                    break;
                // Leaves both clients null; each operation then takes its own default branch
                // instead of touching a client.
                default:
                    break;
            }
        }



        /// <summary>
        /// Converts an ETorritix source header to the native form. ClientVersion is always taken
        /// from the local settings, never from the incoming header. Properties stays unset when the
        /// source array is null or empty, so an empty array arrives as null.
        /// </summary>
        SourceHeaderType ConvertSourceHeader(WebCaseGenerationETorritix.SourceHeaderType eTorritix)
        {
            // The incoming header is read directly, so a null SourceHeader passed to any
            // native-route operation throws NullReferenceException here.
            SourceHeaderType native = new SourceHeaderType()
            {
                ClientHostName = eTorritix.ClientHostName,
                ClientId = eTorritix.ClientId,
                ClientIPAddress = eTorritix.ClientIPAddress,
                ClientType = eTorritix.ClientType,
                RequestId = eTorritix.RequestId,
                ClientVersion = Settings.GetInstance().Version
            };

            if ( eTorritix.Properties != null && eTorritix.Properties.Length > 0 )
            {
                // Each entry gets a new PropertyType because the native and ETorritix property
                // types are separate generated classes. Example: three source properties give a
                // native array of length three with the same Name/Value pairs in the same order.
                native.Properties = new PropertyType[eTorritix.Properties.Length];
                for ( int i = 0; i < eTorritix.Properties.Length; i++ )
                {
                    native.Properties[i] = new PropertyType()
                    {
                        Name = eTorritix.Properties[i].Name,
                        Value = eTorritix.Properties[i].Value
                    };
                }
            }

            return native;
        }

        /// <summary>
        /// Reverse mapping, used only for the source header inside a reply through
        /// ConvertResponseHeader. It also sets ClientVersion from local settings, so callers see
        /// the local version rather than the one the server echoed. Null or empty Properties leave
        /// the result's Properties null.
        /// </summary>
        WebCaseGenerationETorritix.SourceHeaderType ConvertSourceHeader( SourceHeaderType native )
        {
            WebCaseGenerationETorritix.SourceHeaderType eTorritix = new WebCaseGenerationETorritix.SourceHeaderType()
                {
                    ClientHostName = native.ClientHostName,
                    ClientId = native.ClientId,
                    ClientIPAddress = native.ClientIPAddress,
                    ClientType = native.ClientType,
                    RequestId = native.RequestId,
                    ClientVersion = Settings.GetInstance().Version
                };

            if ( native.Properties != null && native.Properties.Length > 0 )
            {
                eTorritix.Properties = new WebCaseGenerationETorritix.PropertyType[native.Properties.Length];
                for ( int i = 0; i < native.Properties.Length; i++ )
                {
                    eTorritix.Properties[i] = new WebCaseGenerationETorritix.PropertyType()
                        {
                            Name = native.Properties[i].Name,
                            Value = native.Properties[i].Value
                        };
                }
            }

            return eTorritix;
        }

        /// <summary>
        /// Copies Code and Message of a reply's return messaging; ConvertResponseHeader calls it
        /// for every native reply header.
        /// </summary>
        WebCaseGenerationETorritix.ReturnMessagingType ConvertReturnMessaging( ReturnMessagingType native )
        {
            WebCaseGenerationETorritix.ReturnMessagingType eTorritix = new WebCaseGenerationETorritix.ReturnMessagingType()
            {
                Code = native.Code,
                Message = native.Message
            };

            return eTorritix;
        }

        /// <summary>
        /// Maps the full customer header for the native AlertOperation route. PrimaryContact is
        /// required because its fields are read directly, while SecondaryContact and
        /// ShippingContact are optional.
        /// </summary>
        CustomerHeaderType ConvertCustomerHeader(WebCaseGenerationETorritix.CustomerHeaderType eTorritix)
        {
            CustomerHeaderType native = new CustomerHeaderType()
            {
                CompanyName = eTorritix.CompanyName,
                CountryCodeISO = eTorritix.CountryCodeISO,
                EmailOptIn = eTorritix.EmailOptIn,
                ReportingOptIn = eTorritix.ReportingOptIn,

                PrimaryContact = new ContactType()
                {
                    Country = eTorritix.PrimaryContact.Country,
                    EmailAddress = eTorritix.PrimaryContact.EmailAddress,
                    FaxNumber = eTorritix.PrimaryContact.FaxNumber,
                    FirstName = eTorritix.PrimaryContact.FirstName,
                    LastName = eTorritix.PrimaryContact.LastName,
                    PagerNumber = eTorritix.PrimaryContact.PagerNumber,
                    PhoneNumber1 = eTorritix.PrimaryContact.PhoneNumber1,
                    PhoneNumber2 = eTorritix.PrimaryContact.PhoneNumber2,
                    PreferContactMethod = eTorritix.PrimaryContact.PreferContactMethod,
                    PreferContactTimeframe = eTorritix.PrimaryContact.PreferContactTimeframe,
                    PreferLanguage = eTorritix.PrimaryContact.PreferLanguage,
                    TimeZone = eTorritix.PrimaryContact.TimeZone
                }
            };

            // When the secondary contact is absent, the native SecondaryContact keeps its default
            // null.
            if ( eTorritix.SecondaryContact != null )
            {
                native.SecondaryContact = new ContactType()
                    {
                        Country = eTorritix.SecondaryContact.Country,
                        EmailAddress = eTorritix.SecondaryContact.EmailAddress,
                        FaxNumber = eTorritix.SecondaryContact.FaxNumber,
                        FirstName = eTorritix.SecondaryContact.FirstName,
                        LastName = eTorritix.SecondaryContact.LastName,
                        PagerNumber = eTorritix.SecondaryContact.PagerNumber,
                        PhoneNumber1 = eTorritix.SecondaryContact.PhoneNumber1,
                        PhoneNumber2 = eTorritix.SecondaryContact.PhoneNumber2,
                        PreferContactMethod = eTorritix.SecondaryContact.PreferContactMethod,
                        PreferContactTimeframe = eTorritix.SecondaryContact.PreferContactTimeframe,
                        PreferLanguage = eTorritix.SecondaryContact.PreferLanguage,
                        TimeZone = eTorritix.SecondaryContact.TimeZone
                    };
            }

            // The ETorritix ShippingContact holds an address, so it maps to a native AddressType
            // with the same seven fields.
            if ( eTorritix.ShippingContact != null )
            {
                native.ShippingContact = new AddressType()
                    {
                       AddressLine1 = eTorritix.ShippingContact.AddressLine1,
                       AddressLine2 = eTorritix.ShippingContact.AddressLine2,
                       AddressLine3 = eTorritix.ShippingContact.AddressLine3,
                       City = eTorritix.ShippingContact.City,
                       Country = eTorritix.ShippingContact.Country,
                       State = eTorritix.ShippingContact.State,
                       Zip = eTorritix.ShippingContact.Zip
                    };
            }

            return native;
        }

        /// <summary>
        /// Deep-copies alert records together with each alert's own property list; null and empty
        /// input both give null. Example: two alerts, the first with two properties and the second
        /// with none, give a native array of length two where native[0].Properties has length two
        /// and native[1].Properties stays null.
        /// </summary>
        AlertDataType[] ConvertAlertData(WebCaseGenerationETorritix.AlertDataType[] eTorritix)
        {
            AlertDataType[] native = null;
            if( eTorritix != null && eTorritix.Length > 0 )
            {
                native = new AlertDataType[eTorritix.Length];
                for( int i = 0; i < eTorritix.Length; i++ )
                {
                    native[i] = new AlertDataType()
                        {
                            CaseSeverity = eTorritix[i].CaseSeverity,
                            DeviceIP = eTorritix[i].DeviceIP,
                            DeviceModel = eTorritix[i].DeviceModel,
                            DeviceName = eTorritix[i].DeviceName,
                            DeviceType = eTorritix[i].DeviceType,
                            DiagnosticsOptIn = eTorritix[i].DiagnosticsOptIn,
                            EventId = eTorritix[i].EventId,
                            EventSource = eTorritix[i].EventSource,
                            Message = eTorritix[i].Message,
                            OS = eTorritix[i].OS,
                            ServiceTag = eTorritix[i].ServiceTag,
                            Severity = eTorritix[i].Severity,
                            Timestamp = eTorritix[i].Timestamp,
                            TrapId = eTorritix[i].TrapId
                        };

                    // Each alert's properties are checked on their own, so an alert without
                    // properties does not change how the others are copied.
                    if ( eTorritix[i].Properties != null && eTorritix[i].Properties.Length > 0 )
                    {
                        native[i].Properties = new PropertyType[eTorritix[i].Properties.Length];
                        for ( int j = 0; j < eTorritix[i].Properties.Length; j++ )
                        {
                            native[i].Properties[j] = new PropertyType()
                            {
                                Name = eTorritix[i].Properties[j].Name,
                                Value = eTorritix[i].Properties[j].Value
                            };
                        }
                    }
                }
            }

            return native;
        }

        /// <summary>
        /// Copies the operation descriptor and its properties; its fields are read directly, so a
        /// null WebCaseOperation throws here.
        /// </summary>
        WebCaseOperationType ConvertWebCaseOperation(WebCaseGenerationETorritix.WebCaseOperationType eTorritix)
        {
            WebCaseOperationType native = new WebCaseOperationType()
            {
                CaseNumber = eTorritix.CaseNumber,
                Message = eTorritix.Message,
                Operation = eTorritix.Operation,
                ServiceTag = eTorritix.ServiceTag,
                Status = eTorritix.Status,
                Timestamp = eTorritix.Timestamp
            };

            // Null or empty properties leave native.Properties null, the same rule as the other
            // converters.
            if ( eTorritix.Properties != null && eTorritix.Properties.Length > 0 )
            {
                native.Properties = new PropertyType[eTorritix.Properties.Length];
                for ( int i = 0; i < eTorritix.Properties.Length; i++ )
                {
                    native.Properties[i] = new PropertyType()
                    {
                        Name = eTorritix.Properties[i].Name,
                        Value = eTorritix.Properties[i].Value
                    };
                }
            }

            return native;
        }

        /// <summary>
        /// Status enums are mapped by member name through ToString and Enum.Parse. A native value
        /// with no ETorritix member of the same name throws ArgumentException. Null and empty
        /// response arrays both come back as null.
        /// </summary>
        WebCaseGenerationETorritix.CaseResponseDataType[] ConvertCaseResponseData( CaseResponseDataType[] native )
        {
            // Starts as null so that a null or empty native reply returns null rather than an
            // empty array.
            WebCaseGenerationETorritix.CaseResponseDataType[] eTorritix = null;
            if ( native != null && native.Length > 0 )
            {
                eTorritix = new WebCaseGenerationETorritix.CaseResponseDataType[native.Length];
                for( int i = 0; i < native.Length; i++ )
                {
                    eTorritix[i] = new WebCaseGenerationETorritix.CaseResponseDataType()
                    {
                        CaseStatus = (WebCaseGenerationETorritix.CaseStatusType)Enum.Parse( typeof( WebCaseGenerationETorritix.CaseStatusType ), native[i].CaseStatus.ToString() ),
                        WarrantyStatus = (WebCaseGenerationETorritix.WarrantyStatusType)Enum.Parse( typeof( WebCaseGenerationETorritix.WarrantyStatusType ), native[i].WarrantyStatus.ToString() ),
                        ServiceTag = native[i].ServiceTag
                    };

                    // Case details are optional per response; a response without CaseInfos keeps a
                    // null CaseInfos array.
                    if ( native[i].CaseInfos != null && native[i].CaseInfos.Length > 0 )
                    {
                        eTorritix[i].CaseInfos = new WebCaseGenerationETorritix.CaseInfoType[native[i].CaseInfos.Length];
                        for( int j = 0; j < native[i].CaseInfos.Length; j++ )
                        {
                            // CaseInfo fields are assigned directly with no enum conversion, so
                            // their types line up between the two proxies.
                            eTorritix[i].CaseInfos[j] = new WebCaseGenerationETorritix.CaseInfoType()
                            {
                                CaseId = native[i].CaseInfos[j].CaseId,
                                ClosedOn = native[i].CaseInfos[j].ClosedOn,
                                CreatedOn = native[i].CaseInfos[j].CreatedOn,
                                LastUpdatedOn = native[i].CaseInfos[j].LastUpdatedOn,
                                ServiceTag = native[i].CaseInfos[j].ServiceTag,
                                Severity = native[i].CaseInfos[j].Severity,
                                Status = native[i].CaseInfos[j].Status,
                                SubStatus = native[i].CaseInfos[j].SubStatus,
                                Title = native[i].CaseInfos[j].Title
                            };
                        }
                    }
                }
            }

            return eTorritix;
        }

        /// <summary>
        /// Builds the caller-facing reply header from the two converters above. Both nested parts
        /// of the native header are read, so each must be present in the service reply.
        /// </summary>
        WebCaseGenerationETorritix.ResponseHeaderType ConvertResponseHeader( ResponseHeaderType native )
        {
            WebCaseGenerationETorritix.ResponseHeaderType eTorritix = new WebCaseGenerationETorritix.ResponseHeaderType()
            {
                SourceHeader = ConvertSourceHeader( native.SourceHeader ),
                ReturnMessaging = ConvertReturnMessaging( native.ReturnMessaging )
            };

            return eTorritix;
        }

        /// <summary>
        /// A null reason maps to null. The rating is mapped by name, so an ETorritix rating with no
        /// native member of that name throws.
        /// </summary>
        ReasonType ConvertReasonType(WebCaseGenerationETorritix.ReasonType eTorritix)
        {
            // Null default so that a missing reason passes through as null.
            ReasonType native = null;

            if( eTorritix != null )
            {
                native = new ReasonType()
                    {
                        Message = eTorritix.Message,
                        Rating = (RatingType)Enum.Parse( typeof( RatingType ), eTorritix.Rating.ToString() )
                    };
            }
            return native;
        }

        /// <summary>
        /// Sends alerts through the selected client. On the native route the out Responses are
        /// converted back to ETorritix types, and null or empty replies both become null.
        /// </summary>
        public WebCaseGenerationETorritix.ResponseHeaderType AlertOperation(WebCaseGenerationETorritix.SourceHeaderType SourceHeader,
                                                                                 WebCaseGenerationETorritix.CustomerHeaderType CustomerHeader,
                                                                                 WebCaseGenerationETorritix.AlertDataType[] AlertData,
                                                                                 WebCaseGenerationETorritix.WebCaseOperationType WebCaseOperation,
                                                                                 out WebCaseGenerationETorritix.CaseResponseDataType[] Responses)
        {
            // Every case either returns or throws, so nothing after the switch runs.
            switch( myType )
            {
                case WebCaseGenerationType.Native:
                    // All four request parts are converted before the network call, so a
                    // conversion error throws before anything is sent.
                    SourceHeaderType nSourceHeader = ConvertSourceHeader( SourceHeader );
                    CustomerHeaderType nCustomerHeader = ConvertCustomerHeader( CustomerHeader );
                    AlertDataType[] nAlertData = ConvertAlertData( AlertData );
                    WebCaseOperationType nWebCaseOperation = ConvertWebCaseOperation( WebCaseOperation );
                    // Out target that the native client call fills.
                    CaseResponseDataType[] nResponses = null;

                    // Exceptions from the WCF call are not caught here and propagate to the
                    // caller.
                    ResponseHeaderType nResponseHeader = myWebCaseGeneration.AlertOperation( nSourceHeader, nCustomerHeader, nAlertData, nWebCaseOperation, out nResponses );


                    // Responses are converted before the header. A response status with no
                    // ETorritix member of the same name throws here even when the header itself is
                    // fine.
                    Responses = ConvertCaseResponseData( nResponses );
                    WebCaseGenerationETorritix.ResponseHeaderType response = ConvertResponseHeader( nResponseHeader );
                    return response;

                case WebCaseGenerationType.ETorritix:
                    // The scope makes OperationContext.Current belong to this client's channel for
                    // the block, so the message property set below applies to the call made inside
                    // it. Disposing the scope restores the previous context.
                    using( OperationContextScope scope = new OperationContextScope( myWebCaseGenerationETorritix.InnerChannel ) )
                    {
                        // An HttpRequestMessageProperty stored under its Name key adds its headers
                        // to the outgoing HTTP request that carries the SOAP message.
                        HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                        // WebHeaderCollection.Add with a single "name:value" string splits at the
                        // colon, which gives a header named apikey. The key is kept as a
                        // SecureString in application settings and becomes a plain string only
                        // here, once per call.
                        httpRequestProperty.Headers.Add( "apikey:" + PluginExtension.ConvertSecureStringToString( ApplicationSettings.ETorritixAPIKey ) );
                        // Must be set before the client call below so that the header goes out
                        // with that call.
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        // The ETorritix types pass straight through, and the service reply fills
                        // Responses directly.
                        return myWebCaseGenerationETorritix.AlertOperation( SourceHeader, CustomerHeader, AlertData, WebCaseOperation, out Responses );
                    }
                // Responses must still be assigned on this path because it is an out parameter.
                default:
                    Responses = null;
                    return null;
            }


        }

        /// <summary>
        /// Looks up cases for a list of service tags. On the native route only the source header is
        /// converted: ServiceTags is a plain string array in both proxies and is passed as is.
        /// Replies are converted as in AlertOperation, so null or empty Responses come back as
        /// null.
        /// </summary>
        public WebCaseGenerationETorritix.ResponseHeaderType QueryCaseOperation(WebCaseGenerationETorritix.SourceHeaderType SourceHeader,
                                                                                    string[] ServiceTags,
                                                                                    out WebCaseGenerationETorritix.CaseResponseDataType[] Responses)
        {
            switch( myType )
            {
                case WebCaseGenerationType.Native:
                    SourceHeaderType nSourceHeader = ConvertSourceHeader( SourceHeader );
                    CaseResponseDataType[] nResponses = null;

                    ResponseHeaderType nResponseHeader = myWebCaseGeneration.QueryCaseOperation( nSourceHeader, ServiceTags, out nResponses );
                    Responses = ConvertCaseResponseData( nResponses );
                    WebCaseGenerationETorritix.ResponseHeaderType response = ConvertResponseHeader( nResponseHeader );
                    return response;

                case WebCaseGenerationType.ETorritix:
                    // The same per-call apikey header pattern as AlertOperation. The scope is
                    // opened again for each operation because the header lasts only as long as its
                    // scope.
                    using( OperationContextScope scope = new OperationContextScope( myWebCaseGenerationETorritix.InnerChannel ) )
                    {
                        HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add( "apikey:" + PluginExtension.ConvertSecureStringToString( ApplicationSettings.ETorritixAPIKey ) );
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        return myWebCaseGenerationETorritix.QueryCaseOperation( SourceHeader, ServiceTags, out Responses );
                    }
                default:
                    Responses = null;
                    return null;
            }
        }

        /// <summary>
        /// Registers the client and returns registration details through the out parameter. Neither
        /// route forwards the whole customer header. The service gets a ClientInfoType built from
        /// the source header's IP address and from the company name, primary email and first phone
        /// number. CustomerHeader.PrimaryContact must therefore be non-null on both routes.
        /// </summary>
        public WebCaseGenerationETorritix.ResponseHeaderType RegisterForCloudUI( WebCaseGenerationETorritix.SourceHeaderType SourceHeader,
                                                                              WebCaseGenerationETorritix.CustomerHeaderType CustomerHeader,
                                                                            out WebCaseGenerationETorritix.RegistrationDetailsType response )
        {
            switch( myType )
            {
                case WebCaseGenerationType.Native:
                    SourceHeaderType nSourceHeader = ConvertSourceHeader( SourceHeader );
                    RegistrationDetailsType nResponse = null;
                    // ClientInfo is assembled inline rather than through a converter; the same
                    // four-field pattern recurs in DeregisterClientId and DeviceUpload.
                    ClientInfoType nClientInfo = new ClientInfoType();

                    // Taken from the converted header, whose ClientIPAddress is a direct copy of
                    // the input, so both routes send the same value.
                    nClientInfo.ClientIPAddress = nSourceHeader.ClientIPAddress;
                    nClientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                    // Only PhoneNumber1 is sent; PhoneNumber2 and the other contact fields are not
                    // part of ClientInfo.
                    nClientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                    nClientInfo.CompanyName = CustomerHeader.CompanyName;

                    ResponseHeaderType nReturnvalue = myWebCaseGeneration.RegisterForCloudUI( nSourceHeader, nClientInfo, out nResponse );
                    // Registration details are converted before the reply header;
                    // ConvertToETorritixCloudResponse handles the feature lists.
                    response = ConvertToETorritixCloudResponse( nResponse );
                    WebCaseGenerationETorritix.ResponseHeaderType retValue = ConvertResponseHeader( nReturnvalue );
                    return retValue;

                case WebCaseGenerationType.ETorritix:
                    using( OperationContextScope scope = new OperationContextScope( myWebCaseGenerationETorritix.InnerChannel ) )
                    {
                        HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add( "apikey:" + PluginExtension.ConvertSecureStringToString( ApplicationSettings.ETorritixAPIKey ) );
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        // Built inside the scope, although only the service call below depends on
                        // it.
                        WebCaseGenerationETorritix.ClientInfoType clientInfo = new WebCaseGenerationETorritix.ClientInfoType();

                        clientInfo.ClientIPAddress = SourceHeader.ClientIPAddress;
                        clientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                        clientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                        clientInfo.CompanyName = CustomerHeader.CompanyName;

                        // The out response comes straight from the service with no conversion.
                        WebCaseGenerationETorritix.ResponseHeaderType returnvalue = myWebCaseGenerationETorritix.RegisterForCloudUI( SourceHeader, clientInfo, out response );
                        return returnvalue;
                    }
                default:
                    response = null;
                    return null;
            }
        }

        /// <summary>
        /// Deregisters the client, sending a ClientInfo built as in RegisterForCloudUI and an
        /// optional reason. The method has no out values, so the default branch only returns null.
        /// </summary>
        public WebCaseGenerationETorritix.ResponseHeaderType DeregisterClientId( WebCaseGenerationETorritix.SourceHeaderType SourceHeader, WebCaseGenerationETorritix.CustomerHeaderType CustomerHeader, WebCaseGenerationETorritix.ReasonType reasonType )
        {
            switch( myType )
            {
                case WebCaseGenerationType.Native:
                    SourceHeaderType nSourceHeader = ConvertSourceHeader( SourceHeader );
                    ClientInfoType nClientInfo = new ClientInfoType();
                    nClientInfo.ClientIPAddress = nSourceHeader.ClientIPAddress;
                    nClientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                    nClientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                    nClientInfo.CompanyName = CustomerHeader.CompanyName;
                    // A null reasonType becomes a null native reason; a non-null one has its
                    // Rating mapped by member name.
                    ReasonType nReasonType = ConvertReasonType( reasonType );
                    // The native proxy method is DeRegisterOperation; the ETorritix route calls a
                    // method of the same name.
                    ResponseHeaderType nReturnValue = myWebCaseGeneration.DeRegisterOperation( nSourceHeader, nClientInfo, nReasonType );
                    WebCaseGenerationETorritix.ResponseHeaderType response = ConvertResponseHeader( nReturnValue );
                    return response;

                case WebCaseGenerationType.ETorritix:
                    using( OperationContextScope scope = new OperationContextScope( myWebCaseGenerationETorritix.InnerChannel ) )
                    {
                        HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add( "apikey:" + PluginExtension.ConvertSecureStringToString( ApplicationSettings.ETorritixAPIKey ) );
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        WebCaseGenerationETorritix.ClientInfoType clientInfo = new WebCaseGenerationETorritix.ClientInfoType();

                        clientInfo.ClientIPAddress = SourceHeader.ClientIPAddress;
                        clientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                        clientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                        clientInfo.CompanyName = CustomerHeader.CompanyName;

                        // reasonType is passed unchanged, null included.
                        WebCaseGenerationETorritix.ResponseHeaderType returnvalue = myWebCaseGenerationETorritix.DeRegisterOperation( SourceHeader, clientInfo, reasonType );
                        return returnvalue;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Copies native registration details into the ETorritix type. An empty CloudUIFeatureList
        /// becomes an empty array here, and only a null list stays null, unlike the array
        /// converters above, which turn empty into null.
        /// </summary>
        private WebCaseGenerationETorritix.RegistrationDetailsType ConvertToETorritixCloudResponse( RegistrationDetailsType response )
        {
            WebCaseGenerationETorritix.RegistrationDetailsType returnvalue = new WebCaseGenerationETorritix.RegistrationDetailsType();

            returnvalue.Algorithm = response.Algorithm;
            returnvalue.APIKey = response.APIKey;
            returnvalue.ServerVersion = response.ServerVersion;
            returnvalue.Status = response.Status;

            // Example: a list of two features, each with three display names, gives two new
            // feature objects, each holding a three-element DisplayNameList in the same order.
            if( response.CloudUIFeatureList != null )
            {
                returnvalue.CloudUIFeatureList = new WebCaseGenerationETorritix.CloudUIFeatureType[response.CloudUIFeatureList.Length];
                for( int i = 0; i < response.CloudUIFeatureList.Length; i++ )
                {
                    returnvalue.CloudUIFeatureList[i] = new WebCaseGenerationETorritix.CloudUIFeatureType();
                    returnvalue.CloudUIFeatureList[i].Name = response.CloudUIFeatureList[i].Name;
                    returnvalue.CloudUIFeatureList[i].Order = response.CloudUIFeatureList[i].Order;
                    returnvalue.CloudUIFeatureList[i].URL = response.CloudUIFeatureList[i].URL;

                    // Each feature is expected to carry a DisplayNameList, because its Length
                    // sizes the new array; an empty list gives an empty array.
                    returnvalue.CloudUIFeatureList[i].DisplayNameList = new WebCaseGenerationETorritix.DisplayNameType[response.CloudUIFeatureList[i].DisplayNameList.Length];
                    for( int j = 0; j < response.CloudUIFeatureList[i].DisplayNameList.Length; j++ )
                    {
                        returnvalue.CloudUIFeatureList[i].DisplayNameList[j] = new WebCaseGenerationETorritix.DisplayNameType();
                        returnvalue.CloudUIFeatureList[i].DisplayNameList[j].Locale = response.CloudUIFeatureList[i].DisplayNameList[j].Locale;
                        returnvalue.CloudUIFeatureList[i].DisplayNameList[j].Value = response.CloudUIFeatureList[i].DisplayNameList[j].Value;
                    }
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Uploads device records and returns per-device results together with a device count. On
        /// the native route the request goes through ConvertDeviceUploadData and the results come
        /// back through ConvertUploadStatusResponseData. totalDeviceCount is a string in both
        /// proxies and is filled directly by the service call. ClientInfo is built as in
        /// RegisterForCloudUI.
        /// </summary>
        public WebCaseGenerationETorritix.ResponseHeaderType DeviceUpload( WebCaseGenerationETorritix.SourceHeaderType SourceHeader,
                                                                       WebCaseGenerationETorritix.CustomerHeaderType CustomerHeader,
                                                                       WebCaseGenerationETorritix.DeviceRequestDataType[] devicesToUpload,
                                                                       out WebCaseGenerationETorritix.DeviceResponseDataType[] devicesUploaded,
                                                                       out string totalDeviceCount )
        {
            switch( myType )
            {
                case WebCaseGenerationType.Native:

	                // Device data is converted first; a null or empty devicesToUpload reaches the
	                // native service as null.
	                DeviceRequestDataType[] nDevicesToUpload = ConvertDeviceUploadData( devicesToUpload );
	                DeviceResponseDataType[] nDevicesUploaded = null;
                    SourceHeaderType nSourceHeader = ConvertSourceHeader( SourceHeader );
                    ClientInfoType nClientInfo = new ClientInfoType();

                    nClientInfo.ClientIPAddress = nSourceHeader.ClientIPAddress;
                    nClientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                    nClientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                    nClientInfo.CompanyName = CustomerHeader.CompanyName;

                    // The native call takes the count out parameter before the device results, the
                    // reverse of this method's own order, and fills totalDeviceCount directly.
                    ResponseHeaderType nReturnvalue = myWebCaseGeneration.DeviceOperation( nSourceHeader, nClientInfo, nDevicesToUpload, out totalDeviceCount, out nDevicesUploaded );

                    // Null or empty device results come back as null.
                    devicesUploaded = ConvertUploadStatusResponseData( nDevicesUploaded );
                    WebCaseGenerationETorritix.ResponseHeaderType responseValue = ConvertResponseHeader( nReturnvalue );

                    return responseValue;

                case WebCaseGenerationType.ETorritix:
                    using( OperationContextScope scope = new OperationContextScope( myWebCaseGenerationETorritix.InnerChannel ) )
                    {
                        HttpRequestMessageProperty httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add( "apikey:" + PluginExtension.ConvertSecureStringToString( ApplicationSettings.ETorritixAPIKey ) );
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        WebCaseGenerationETorritix.ClientInfoType clientInfo = new WebCaseGenerationETorritix.ClientInfoType();

                        clientInfo.ClientIPAddress = SourceHeader.ClientIPAddress;
                        clientInfo.PrimaryEmailAddress = CustomerHeader.PrimaryContact.EmailAddress;
                        clientInfo.PrimaryPhoneNumber = CustomerHeader.PrimaryContact.PhoneNumber1;
                        clientInfo.CompanyName = CustomerHeader.CompanyName;

                        // Both out values are filled straight from the ETorritix reply.
                        WebCaseGenerationETorritix.ResponseHeaderType returnvalue = myWebCaseGenerationETorritix.DeviceOperation( SourceHeader, clientInfo, devicesToUpload, out totalDeviceCount, out devicesUploaded );
                        return returnvalue;
                    }
                default:
                    // Both out parameters must be assigned before returning on this path.
                    totalDeviceCount = null;
                    devicesUploaded = null;
                    return null;
            }
        }

        /// <summary>
        /// Deep-copies device records; each device's properties are copied the same way as alert
        /// properties, and null or empty input gives null.
        /// </summary>
        private DeviceRequestDataType[] ConvertDeviceUploadData( WebCaseGenerationETorritix.DeviceRequestDataType[] eTorritix )
        {
            DeviceRequestDataType[] native = null;
            if( eTorritix != null && eTorritix.Length > 0 )
            {
                native = new DeviceRequestDataType[eTorritix.Length];
                for( int i = 0; i < eTorritix.Length; i++ )
                {
                    // DiagnosticsOptInSpecified is copied along with DiagnosticsOptIn. In
                    // XmlSerializer-style proxies a Specified flag decides whether the optional
                    // value is written into the message, so the flag must travel with the value.
                    native[i] = new DeviceRequestDataType()
                    {
                        DeviceIP = eTorritix[i].DeviceIP,
                        DeviceModel = eTorritix[i].DeviceModel,
                        DeviceName = eTorritix[i].DeviceName,
                        DeviceType = eTorritix[i].DeviceType,
                        DiagnosticsOptIn = eTorritix[i].DiagnosticsOptIn,
                        DiagnosticsOptInSpecified = eTorritix[i].DiagnosticsOptInSpecified,
                        OS = eTorritix[i].OS,
                        ServiceTag = eTorritix[i].ServiceTag
                    };
                    // A device without properties keeps a null Properties array on the native
                    // side.
                    if( eTorritix[i].Properties != null && eTorritix[i].Properties.Length > 0 )
                    {
                        native[i].Properties = new PropertyType[eTorritix[i].Properties.Length];
                        for( int j = 0; j < eTorritix[i].Properties.Length; j++ )
                        {
                            native[i].Properties[j] = new PropertyType()
                            {
                                Name = eTorritix[i].Properties[j].Name,
                                Value = eTorritix[i].Properties[j].Value
                            };
                        }
                    }
                }
            }
            return native;
        }

        /// <summary>
        /// Copies the status code, status message and service tag of each device result; no
        /// properties are carried. Null and empty input both give null. Example: three native
        /// results give a three-element ETorritix array in the same order.
        /// </summary>
        private WebCaseGenerationETorritix.DeviceResponseDataType[] ConvertUploadStatusResponseData( DeviceResponseDataType[] native )
        {
            WebCaseGenerationETorritix.DeviceResponseDataType[] eTorritix = null;
            if( native != null && native.Length > 0 )
            {
                eTorritix = new WebCaseGenerationETorritix.DeviceResponseDataType[native.Length];
                for( int i = 0; i < native.Length; i++ )
                {
                    eTorritix[i] = new WebCaseGenerationETorritix.DeviceResponseDataType()
                    {
                        StatusCode = native[i].StatusCode,
                        StatusMessage = native[i].StatusMessage,
                        ServiceTag = native[i].ServiceTag
                    };
                }
            }
            return eTorritix;
        }
    }
}
