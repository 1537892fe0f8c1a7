// Stand-in for the Dynamics CRM server: answers every request under an organisation's web app URL with
// HTTP 200, and at <org>/XRMServices/2011/Organization.svc the SOAP requests WhoAmI and RetrieveMultiple,
// evaluating the FetchXML against the records of an XML data file (crmdata.xml beside this file).
// Sign-in: HTTP Basic with a systemuser's domainname and password from the data file. A request without an
// Authorization header stands for Windows' integrated sign-in: it is signed in as the Windows user named at the start.
// Start: mono CrmServer.exe http://localhost:5555/ crmdata.xml [Windows-Benutzer (domainname), z.B. tapiuser]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmServer
{
    public class Record
    {
        public string LogicalName;
        public Guid Id;
        public Dictionary<string, object> Attributes = new Dictionary<string, object>();

        public object Get(string attribute)
        {
            object value;
            if (attribute == LogicalName + "id") return Id;
            return Attributes.TryGetValue(attribute, out value) ? value : null;
        }
    }

    public static class Program
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServicesNs = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        private static readonly Type[] KnownTypes = { typeof(OptionSetValue), typeof(EntityReference), typeof(AliasedValue), typeof(Guid), typeof(Money) };
        private static Dictionary<string, List<Record>> _organisations;
        private static string _windowsUser;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Aufruf: CrmServer.exe <URL-Präfix, z.B. http://localhost:5555/> [Datendatei] [Windows-Benutzer]");
                return;
            }
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crmdata.xml");
            _organisations = Load(XDocument.Load(dataFile));
            _windowsUser = args.Length > 2 ? args[2] : null;
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("CRM-Stand-in hört auf " + args[0] + " - Organisationen: " + string.Join(", ", _organisations.Keys)
                + (_windowsUser != null ? " - Windows-Anmeldung als " + _windowsUser : ""));
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Fehler: " + ex);
                    Reply(context, 500, "text/plain", ex.Message);
                }
            }
        }

        public static Dictionary<string, List<Record>> Load(XDocument data)
        {
            var result = new Dictionary<string, List<Record>>(StringComparer.OrdinalIgnoreCase);
            foreach (var org in data.Root.Elements("organization"))
            {
                result[(string)org.Attribute("name")] = org.Elements("record").Select(r => new Record
                {
                    LogicalName = (string)r.Attribute("entity"),
                    Id = new Guid((string)r.Attribute("id")),
                    Attributes = r.Elements("attribute").ToDictionary(a => (string)a.Attribute("name"), ParseValue)
                }).ToList();
            }
            return result;
        }

        private static object ParseValue(XElement a)
        {
            switch ((string)a.Attribute("type") ?? "string")
            {
                case "int": return int.Parse(a.Value, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(a.Value);
                case "guid": return new Guid(a.Value);
                case "optionset": return new OptionSetValue(int.Parse(a.Value, CultureInfo.InvariantCulture));
                case "lookup": return new EntityReference((string)a.Attribute("entity"), new Guid(a.Value));
                default: return a.Value;
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
            List<Record> records;
            if (!_organisations.TryGetValue(path[0], out records))
            {
                Reply(context, 404, "text/plain", "Organisation nicht gefunden: " + path[0]);
                return;
            }
            if (!string.Join("/", path.Skip(1)).Equals("XRMServices/2011/Organization.svc", StringComparison.OrdinalIgnoreCase) || context.Request.HttpMethod != "POST")
            {
                Reply(context, 200, "text/html; charset=utf-8", "<html><body>CRM-Stand-in: " + WebUtility.HtmlEncode(context.Request.Url.ToString()) + "</body></html>");
                return;
            }
            // The user is found by HTTP Basic credentials checked against a password attribute in
            // the data file, unlike CRM's Organization.svc, which does not take Basic credentials.
            var user = SignIn(context.Request.Headers["Authorization"], records);
            if (user == null)
            {
                Fault(context, "Die Anmeldung ist fehlgeschlagen (FailedAuthentication)");
                return;
            }
            var body = XDocument.Load(context.Request.InputStream).Root.Element(XName.Get("Body", SoapNs)).Elements().First();
            switch (body.Name.LocalName)
            {
                case "Execute":
                    // Only RequestName is read from the request, and only WhoAmI is served; CRM
                    // reads the request's parameters and serves many other request names.
                    var requestName = body.Descendants().First(e => e.Name.LocalName == "RequestName").Value;
                    if (requestName != "WhoAmI")
                    {
                        Fault(context, "Nicht unterstützte Anforderung: " + requestName);
                        return;
                    }
                    var response = new OrganizationResponse { ResponseName = "WhoAmI" };
                    response.Results["UserId"] = user.Id;
                    // CRM's WhoAmI also returns BusinessUnitId, which this stub leaves out;
                    // OrganizationId is the Guid of the first organization record in the data, or
                    // Guid.Empty if there is none.
                    response.Results["OrganizationId"] = records.Where(r => r.LogicalName == "organization").Select(r => r.Id).FirstOrDefault();
                    Respond(context, "ExecuteResponse", "ExecuteResult", response, typeof(OrganizationResponse));
                    break;
                case "RetrieveMultiple":
                    var query = body.Descendants().First(e => e.Name.LocalName == "Query");
                    // The FetchXML is taken either as the Query element's first child or parsed
                    // from its text, so both forms are accepted here.
                    var fetch = query.HasElements ? query.Elements().First() : XElement.Parse(query.Value);
                    Console.WriteLine("Fetch: " + fetch.ToString(SaveOptions.DisableFormatting));
                    EntityCollection result;
                    try
                    {
                        result = Fetch.Evaluate(fetch, records, user.Id);
                    }
                    catch (NotSupportedException ex)
                    {
                        Fault(context, ex.Message);
                        return;
                    }
                    Respond(context, "RetrieveMultipleResponse", "RetrieveMultipleResult", result, typeof(EntityCollection));
                    break;
                default:
                    Fault(context, "Nicht unterstützte Aktion: " + body.Name.LocalName);
                    break;
            }
        }

        private static Record SignIn(string authorization, List<Record> records)
        {
            if (authorization == null && _windowsUser != null) return records.FirstOrDefault(r => IsUser(r, _windowsUser));
            if (authorization == null || !authorization.StartsWith("Basic ")) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return records.FirstOrDefault(r => pair.Length == 2 && IsUser(r, pair[0]) && (r.Get("password") as string) == pair[1]);
        }

        private static bool IsUser(Record record, string domainname)
        {
            return record.LogicalName == "systemuser" && string.Equals(record.Get("domainname") as string, domainname, StringComparison.OrdinalIgnoreCase);
        }

        private static void Respond(HttpListenerContext context, string responseName, string resultName, object value, Type type)
        {
            var result = new XDocument();
            using (var writer = result.CreateWriter())
            {
                new DataContractSerializer(type, resultName, ServicesNs, KnownTypes).WriteObject(writer, value);
            }
            var envelope = new XElement(XName.Get("Envelope", SoapNs), new XElement(XName.Get("Body", SoapNs), new XElement(XName.Get(responseName, ServicesNs), result.Root)));
            Reply(context, 200, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static void Fault(HttpListenerContext context, string reason)
        {
            Console.WriteLine("Fault: " + reason);
            var envelope = new XElement(XName.Get("Envelope", SoapNs), new XElement(XName.Get("Body", SoapNs),
                new XElement(XName.Get("Fault", SoapNs), new XElement("faultcode", "s:Sender"), new XElement("faultstring", reason))));
            Reply(context, 500, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
