/*
 * Client of the city's NFS-e web service, as wsdl.exe writes it: one SOAP document/literal
 * operation per service, each taking the header and the request XML and returning the reply XML.
 * The address comes from the program's .config under the key named after the class.
 */
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace QUAVIREX.NFSe.Business
{
    /// <summary>
    /// SOAP binding for the generated operations; NFSeWSProducao repeats it with the same name and
    /// namespace, so both classes speak the same contract.
    /// </summary>
    [WebServiceBinding(Name = "NfseSoap", Namespace = NFSeWSHomol.Ns)]
    public class NFSeWSHomol : SoapHttpClientProtocol
    {
        public const string Ns = "http://nfse.abrasf.org.br";

        /// <summary>
        /// Reads the endpoint from the appSettings key "NFSeWSHomol".
        /// </summary>
        public NFSeWSHomol() : this("NFSeWSHomol")
        {
        }

        /// <summary>
        /// Lets a subclass pick its own appSettings key for the endpoint, as NFSeWSProducao does
        /// with "NFSeWSProducao".
        /// </summary>
        protected NFSeWSHomol(string chaveUrl)
        {
            // AppSettings gives null when the key is absent, and the address is then left unset.
            Url = ConfigurationManager.AppSettings[chaveUrl];
        }

        /// <summary>
        /// Each operation's attribute sets its SOAPAction and wraps the request and response in
        /// elements of Ns.
        /// </summary>
        [SoapDocumentMethod(Ns + "/RecepcionarLoteRps", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string RecepcionarLoteRps(string cabecalho, string xml)
        {
            // Invoke looks up the method by this name, so the string must match the method name.
            // The object array must follow the parameter order, header then XML. Element 0 of the
            // result is the reply XML.
            return (string)Invoke("RecepcionarLoteRps", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/GerarNfse", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GerarNfse(string cabecalho, string xml)
        {
            return (string)Invoke("GerarNfse", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/ConsultarSituacaoLoteRps", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string ConsultarSituacaoLoteRps(string cabecalho, string xml)
        {
            return (string)Invoke("ConsultarSituacaoLoteRps", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/ConsultarNfsePorRps", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string ConsultarNfsePorRps(string cabecalho, string xml)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/ConsultarNfse", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string ConsultarNfse(string cabecalho, string xml)
        {
            return (string)Invoke("ConsultarNfse", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/ConsultarLoteRps", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string ConsultarLoteRps(string cabecalho, string xml)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { cabecalho, xml })[0];
        }

        [SoapDocumentMethod(Ns + "/CancelarNfse", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string CancelarNfse(string cabecalho, string xml)
        {
            return (string)Invoke("CancelarNfse", new object[] { cabecalho, xml })[0];
        }
    }
}
