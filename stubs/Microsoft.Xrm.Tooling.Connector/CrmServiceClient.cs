// Stand-in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient (the real package cannot be restored here,
// and its OAuth sign-in needs Microsoft's sign-in service). Only what the library calls: it sends WhoAmI and
// RetrieveMultiple(FetchExpression) as SOAP over HTTP, with the connection string's user name and password
// (HTTP Basic), to the Organization.svc URL of the connection string (stubs/CrmServer serves it).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServicesNs = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        private const string ContractsNs = "http://schemas.microsoft.com/xrm/2011/Contracts";
        private static readonly Type[] KnownTypes = { typeof(OptionSetValue), typeof(EntityReference), typeof(AliasedValue), typeof(Guid), typeof(Money) };
        private readonly string _url;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// Only the Url, Username and Password keys are read, and nothing connects here, unlike the
        /// real client, which reads keys such as AuthType and signs in when it is constructed.
        /// </summary>
        public CrmServiceClient(string connectionString)
        {
            foreach (var part in connectionString.Split(';'))
            {
                var pos = part.IndexOf('=');
                if (pos < 0) continue;
                var value = part.Substring(pos + 1).Trim();
                switch (part.Substring(0, pos).Trim().ToLowerInvariant())
                {
                    case "url": _url = value; break;
                    case "username": _userName = value; break;
                    case "password": _password = value; break;
                }
            }
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only RequestName goes into the body, so the request's parameters are dropped, unlike
            // the SDK, which sends the whole request.
            var body = new XElement(XName.Get("Execute", ServicesNs), new XElement(XName.Get("request", ServicesNs), new XElement(XName.Get("RequestName", ContractsNs), request.RequestName)));
            var result = Post("Execute", body).Descendants(XName.Get("ExecuteResult", ServicesNs)).First();
            return (OrganizationResponse)new DataContractSerializer(typeof(OrganizationResponse), "ExecuteResult", ServicesNs, KnownTypes).ReadObject(result.CreateReader());
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var fetch = query as FetchExpression;
            // Only FetchExpression is accepted here; the real client also runs QueryExpression and
            // QueryByAttribute.
            if (fetch == null) throw new NotSupportedException("Nur FetchExpression wird unterstützt");
            var body = new XElement(XName.Get("RetrieveMultiple", ServicesNs), new XElement(XName.Get("query", ServicesNs), new XElement(XName.Get("Query", ContractsNs), fetch.Query)));
            var result = Post("RetrieveMultiple", body).Descendants(XName.Get("RetrieveMultipleResult", ServicesNs)).First();
            return (EntityCollection)new DataContractSerializer(typeof(EntityCollection), "RetrieveMultipleResult", ServicesNs, KnownTypes).ReadObject(result.CreateReader());
        }

        private XDocument Post(string action, XElement body)
        {
            var req = (HttpWebRequest)WebRequest.Create(_url);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            req.Headers.Add("SOAPAction", ServicesNs + "/IOrganizationService/" + action);
            req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_userName + ":" + _password)));
            var envelope = new XDocument(new XElement(XName.Get("Envelope", SoapNs), new XElement(XName.Get("Body", SoapNs), body)));
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (var stream = req.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = req.GetResponse())
                {
                    return XDocument.Load(response.GetResponseStream());
                }
            }
            catch (WebException ex) when (ex.Response != null && ex.Response.ContentType != null && ex.Response.ContentType.StartsWith("text/xml"))
            {
                XElement fault;
                using (var response = ex.Response)
                {
                    fault = XDocument.Load(response.GetResponseStream()).Descendants(XName.Get("Fault", SoapNs)).FirstOrDefault();
                }
                if (fault == null) throw;
                throw new FaultException((string)fault.Element("faultstring"));
            }
        }
    }
}
