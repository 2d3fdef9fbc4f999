// Stand-in for the remote support-case server, which can't be had here. It does the server's work
// on the requests it gets: it registers clients, opens, updates and reports cases, looks up
// service tags in assets.csv, hands out cloud UI keys and tabs from cloudui.csv and stores devices.
// State is kept in memory. One server serves both routes: it reads the SOAP body by element local
// names and answers in the request's namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace WebCaseServer
{
    public class CaseServer
    {
        public const string ETorritixNamespace = "http://torritix.com/services/etorritix/WebCaseService";
        private static XNamespace ourSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        public class Client
        {
            public XElement Customer;
            public string ClientInfo;
            public Dictionary<string, XElement> Devices = new Dictionary<string, XElement>();
        }

        public class Case
        {
            public string CaseId, ServiceTag, Title, Severity, Status, SubStatus, CreatedOn, LastUpdatedOn, ClosedOn, Message;
        }

        // registered clients by ID, the reasons of those that left, and the cases by service tag
        public Dictionary<string, Client> Clients = new Dictionary<string, Client>();
        public Dictionary<string, XElement> Deregistered = new Dictionary<string, XElement>();
        public Dictionary<string, List<Case>> Cases = new Dictionary<string, List<Case>>();

        private HttpListener myListener = new HttpListener();
        private object myLock = new object();
        private int myNextClientId = 1001;
        private int myNextCaseId = 500001;

        // assets.csv: serial number, service tag, warranty status
        private List<string[]> myAssets;
        // cloudui.csv: tab name, order, URL, locale, display name
        private List<string[]> myCloudUI;

        public CaseServer(string url)
        {
            myAssets = ReadCsv("assets.csv");
            myCloudUI = ReadCsv("cloudui.csv");
            myListener.Prefixes.Add(url);
        }

        public void Start()
        {
            myListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            myListener.Close();
        }

        private static List<string[]> ReadCsv(string name)
        {
            return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, name)).Skip(1)
                       .Where(line => line.Trim().Length > 0).Select(line => line.Split(',')).ToList();
        }

        private void Listen()
        {
            while (myListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = myListener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                XElement request = XDocument.Load(context.Request.InputStream).Root.Element(ourSoap + "Body").Elements().First();
                if (request.Name.NamespaceName == ETorritixNamespace && string.IsNullOrEmpty(context.Request.Headers["apikey"]))
                {
                    Console.WriteLine(request.Name.LocalName + ": refused, no apikey");
                    context.Response.StatusCode = 401;
                    return;
                }

                XElement reply;
                lock (myLock)
                {
                    reply = Dispatch(request);
                }
                Console.WriteLine(request.Name.LocalName + " (" + request.Name.NamespaceName + "): " + reply.Descendants().First(e => e.Name.LocalName == "Code").Value);

                context.Response.ContentType = "text/xml; charset=utf-8";
                new XDocument(new XElement(ourSoap + "Envelope", new XElement(ourSoap + "Body", reply))).Save(context.Response.OutputStream);
            }
            catch (Exception e)
            {
                Console.WriteLine("Bad request: " + e.Message);
                context.Response.StatusCode = 400;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private XElement Dispatch(XElement request)
        {
            string clientId = Value(Child(request, "SourceHeader"), "ClientId");
            string operation = request.Name.LocalName;
            if (operation == "AlertOperation" && Value(Child(request, "WebCaseOperation"), "Operation") == "REGISTER_CLIENT")
            {
                return RegisterClient(request, clientId);
            }
            if (clientId == null || !Clients.ContainsKey(clientId))
            {
                return Reply(request, 1, "Unknown client " + clientId + ".", null);
            }

            Client client = Clients[clientId];
            switch (operation)
            {
                case "AlertOperation":
                    return AlertOperation(request);
                case "QueryCaseOperation":
                    return Reply(request, 0, "Cases found.", null, Out(request, "Responses", Items(request, "ServiceTags").Select(tag => CaseResponse(request, tag.Value))));
                case "RegisterForCloudUI":
                    return RegisterForCloudUI(request, client);
                case "DeRegisterOperation":
                    Clients.Remove(clientId);
                    Deregistered[clientId] = Child(request, "Reason");
                    return Reply(request, 0, "Client " + clientId + " deregistered.", null);
                case "DeviceOperation":
                    return DeviceOperation(request, client);
                default:
                    throw new InvalidOperationException("Unknown operation " + operation);
            }
        }

        // a new ID for ID 0 or an unknown one; a known ID keeps it. The customer data is stored.
        private XElement RegisterClient(XElement request, string clientId)
        {
            XElement customer = Child(request, "CustomerHeader");
            if (Child(customer, "PrimaryContact") == null)
            {
                return Reply(request, 3, "A primary contact is needed to register.", null);
            }
            if (clientId == null || !Clients.ContainsKey(clientId))
            {
                clientId = (myNextClientId++).ToString();
                Clients[clientId] = new Client();
            }
            Clients[clientId].Customer = customer;
            return Reply(request, 0, "Client registered.", clientId);
        }

        private XElement AlertOperation(XElement request)
        {
            XElement operation = Child(request, "WebCaseOperation");
            switch (Value(operation, "Operation"))
            {
                case "TEST_SERVICE":
                    return Reply(request, 0, "Test received.", null);

                case "SERVICE_TAG_LOOKUP":
                    List<string> pairs = new List<string>();
                    List<string> unknown = new List<string>();
                    foreach (XElement property in Items(operation, "Properties").Where(p => Value(p, "Name") == "SERIAL_NUMBER"))
                    {
                        string serial = Value(property, "Value");
                        string[] asset = myAssets.FirstOrDefault(a => a[0] == serial);
                        if (asset == null)
                        {
                            unknown.Add(serial);
                        }
                        else
                        {
                            pairs.Add(serial + ":" + asset[1]);
                        }
                    }
                    return unknown.Count > 0 ? Reply(request, 4, "Unknown serial number: " + string.Join(", ", unknown), null)
                                             : Reply(request, 0, string.Join("|", pairs), null);

                case "ALERTS":
                    List<string> touched = new List<string>();
                    int skipped = 0;
                    foreach (XElement alert in Items(request, "AlertData"))
                    {
                        string tag = Value(alert, "ServiceTag");
                        if (!myAssets.Any(a => a[1] == tag))
                        {
                            skipped++;
                            continue;
                        }
                        string now = DateTime.UtcNow.ToString("s");
                        List<Case> cases = CasesOf(tag);
                        Case open = cases.FirstOrDefault(c => c.Status != "Closed");
                        if (open == null)
                        {
                            open = new Case { CaseId = (myNextCaseId++).ToString(), ServiceTag = tag, Title = Value(alert, "Message"), Severity = Value(alert, "CaseSeverity"), Status = "Open", CreatedOn = now };
                            cases.Add(open);
                        }
                        open.LastUpdatedOn = now;
                        if (!touched.Contains(tag))
                        {
                            touched.Add(tag);
                        }
                    }
                    int code = touched.Count == 0 ? 5 : skipped > 0 ? 2 : 0;
                    string message = touched.Count == 0 ? "No alert had a known service tag." : skipped + " alert(s) skipped.";
                    return Reply(request, code, message, null, Out(request, "Responses", touched.Select(tag => CaseResponse(request, tag))));

                default:
                    // a case update: the case takes the status, message and time
                    string caseNumber = Value(operation, "CaseNumber");
                    Case update = CasesOf(Value(operation, "ServiceTag") ?? "").FirstOrDefault(c => c.CaseId == caseNumber);
                    if (update == null)
                    {
                        return Reply(request, 6, "Unknown case " + caseNumber + ".", null);
                    }
                    update.Status = Value(operation, "Status");
                    update.Message = Value(operation, "Message");
                    update.LastUpdatedOn = Value(operation, "Timestamp");
                    if (update.Status == "Closed")
                    {
                        update.ClosedOn = update.LastUpdatedOn;
                    }
                    return Reply(request, 0, "Case " + caseNumber + " updated.", null);
            }
        }

        // a new key and the tabs the first time or when the client info changed, else code 8
        private XElement RegisterForCloudUI(XElement request, Client client)
        {
            string clientInfo = string.Join("|", Child(request, "ClientInfo").Elements().Select(e => e.Name.LocalName + "=" + e.Value));
            if (clientInfo == client.ClientInfo)
            {
                return Reply(request, 8, "Cloud UI registration unchanged.", null, Out(request, "RegistrationDetails"));
            }
            client.ClientInfo = clientInfo;

            IEnumerable<XElement> features = myCloudUI.GroupBy(row => row[0]).Select(tab =>
                Out(request, "CloudUIFeatureType",
                    Out(request, "Name", tab.Key),
                    Out(request, "Order", tab.First()[1]),
                    Out(request, "URL", tab.First()[2]),
                    Out(request, "DisplayNameList", tab.Select(row =>
                        Out(request, "DisplayNameType", Out(request, "Locale", row[3]), Out(request, "Value", row[4]))))));
            return Reply(request, 0, "Registered for cloud UI.", null,
                Out(request, "RegistrationDetails", Out(request, "APIKey", Guid.NewGuid().ToString("N")), Out(request, "CloudUIFeatureList", features)));
        }

        // devices with a service tag are stored; the count is the client's stored devices
        private XElement DeviceOperation(XElement request, Client client)
        {
            List<XElement> responses = new List<XElement>();
            foreach (XElement device in Items(request, "Devices"))
            {
                string tag = Value(device, "ServiceTag");
                bool stored = !string.IsNullOrEmpty(tag);
                if (stored)
                {
                    client.Devices[tag] = device;
                }
                responses.Add(Out(request, "DeviceResponseDataType", Out(request, "ServiceTag", tag),
                    Out(request, "StatusCode", stored ? "0" : "1"), Out(request, "StatusMessage", stored ? "Stored." : "The service tag is missing.")));
            }
            int failed = responses.Count(r => Value(r, "StatusCode") != "0");
            int code = failed == 0 ? 0 : failed < responses.Count ? 2 : 7;
            return Reply(request, code, failed + " device(s) not stored.", null,
                Out(request, "TotalDeviceCount", client.Devices.Count), Out(request, "DeviceResponses", responses));
        }

        private List<Case> CasesOf(string tag)
        {
            if (!Cases.ContainsKey(tag))
            {
                Cases[tag] = new List<Case>();
            }
            return Cases[tag];
        }

        private XElement CaseResponse(XElement request, string tag)
        {
            List<Case> cases = CasesOf(tag);
            string[] asset = myAssets.FirstOrDefault(a => a[1] == tag);
            return Out(request, "CaseResponseDataType",
                Out(request, "ServiceTag", tag),
                Out(request, "CaseStatus", cases.Count == 0 ? "None" : cases.Any(c => c.Status != "Closed") ? "Open" : "Closed"),
                Out(request, "WarrantyStatus", asset != null ? asset[2] : "Unknown"),
                cases.Count == 0 ? null : Out(request, "CaseInfos", cases.Select(c => Out(request, "CaseInfoType",
                    new[] { ("CaseId", c.CaseId), ("ServiceTag", c.ServiceTag), ("Title", c.Title), ("Severity", c.Severity), ("Status", c.Status),
                            ("SubStatus", c.SubStatus), ("CreatedOn", c.CreatedOn), ("LastUpdatedOn", c.LastUpdatedOn), ("ClosedOn", c.ClosedOn) }
                        .Where(field => field.Item2 != null).Select(field => Out(request, field.Item1, field.Item2))))));
        }

        // <OpResponse><OpResult> with the request's source header (and a new client ID) and the code, then the out values
        private static XElement Reply(XElement request, int code, string message, string clientId, params object[] outValues)
        {
            XElement header = new XElement(Child(request, "SourceHeader"));
            if (clientId != null)
            {
                header.SetElementValue(request.Name.Namespace + "ClientId", clientId);
            }
            return Out(request, request.Name.LocalName + "Response",
                Out(request, request.Name.LocalName + "Result", header,
                    Out(request, "ReturnMessaging", Out(request, "Code", code), Out(request, "Message", message))),
                outValues);
        }

        // an element in the request's namespace
        private static XElement Out(XElement request, string name, params object[] content)
        {
            return new XElement(request.Name.Namespace + name, content);
        }

        private static XElement Child(XElement parent, string name)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        private static string Value(XElement parent, string name)
        {
            return Child(parent, name)?.Value;
        }

        private static IEnumerable<XElement> Items(XElement parent, string name)
        {
            return Child(parent, name)?.Elements() ?? Enumerable.Empty<XElement>();
        }
    }
}
