/*
 * Checks an XML file against one XSD schema and returns every validation message as text, or an
 * empty string when none were raised. Errors reach reader_ValidationEventHandler, which appends
 * them to Resultado.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace QUAVIREX.NFSe.Business
{
    public class valXMLXSD
    {
        public String Resultado;

        public string validaXML(string _xml, string _xsd)
        {
            Resultado = null;
            // Create validating reader
            XmlValidatingReader vr = new XmlValidatingReader(new XmlTextReader(new StreamReader(_xml)));
            try
            {
                XmlSchemaCollection sc = new XmlSchemaCollection();

                // The schema file is registered under the namespace string given here, so only
                // elements in that namespace are checked against it.
                sc.Add("http://www.abrasf.org.br/nfse.xsd", _xsd);

                // Validation runs only as Read advances, so the empty loop below must read the
                // whole document. Schema errors go to the handler, while malformed XML throws and
                // is rethrown after the reader is closed.
                vr.Schemas.Add(sc);

                // Set validation event handler
                vr.ValidationEventHandler += new ValidationEventHandler(reader_ValidationEventHandler);

                // Read XML data
                while (vr.Read()) { }

                vr.Close();

                if (Resultado == null)
                    return "";

                return Resultado;
            }
            catch (Exception ex)
            {
                vr.Close();
                throw ex;
            }
        }

        // Collect any validation errors
        private void reader_ValidationEventHandler(object sender, ValidationEventArgs e)
        {

            Resultado += String.Format("\rLinha:{1}" + Environment.NewLine + "\rColuna:{0}" + Environment.NewLine + "\rErro:{2}" + Environment.NewLine, e.Exception.LinePosition, e.Exception.LineNumber, e.Exception.Message);

        }

    }
}
