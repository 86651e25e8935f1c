/*
 * Signs one element of an XML document with an enveloped XML-DSig signature (RSA-SHA1, C14N)
 * and places the Signature right after that element, under its parent.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace QUAVIREX.NFSe.Business
{
    public class AssinaturaDigital
    {
        /// <summary>
        /// Finds the referenced element by its Id attribute even when the value is not an XML
        /// name (the lot's Id is the CNPJ followed by the lot number).
        /// </summary>
        public class SignedXmlPorId : SignedXml
        {
            public SignedXmlPorId(XmlDocument doc) : base(doc)
            {
            }

            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                return (XmlElement)doc.SelectSingleNode("//*[@Id='" + id + "']");
            }
        }

        public const int ElementoNaoEncontrado = 1;
        public const int ElementoRepetido = 2;
        public const int CertificadoSemChavePrivada = 3;
        public const int FalhaAoAssinar = 5;

        /// <summary>
        /// Documento assinado, preenchido quando Assinar retorna 0.
        /// </summary>
        public string XMLStringAssinado { get; private set; }

        /// <summary>
        /// Assina o elemento tag do XML. 0=Sucesso, 1=Elemento não encontrado, 2=Mais de um
        /// elemento, 3=Certificado sem chave privada, 5=Falha ao assinar.
        /// </summary>
        public int Assinar(string xml, string tag, X509Certificate2 certificado)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);

            XmlNodeList elementos = doc.GetElementsByTagName(tag, "*");
            if (elementos.Count == 0)
                return ElementoNaoEncontrado;
            if (elementos.Count > 1)
                return ElementoRepetido;
            if (!certificado.HasPrivateKey)
                return CertificadoSemChavePrivada;

            try
            {
                XmlElement elemento = (XmlElement)elementos[0];
                SignedXml signedXml = new SignedXmlPorId(doc);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference reference = new Reference("#" + elemento.GetAttribute("Id"));
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();

                elemento.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), elemento);
                XMLStringAssinado = doc.OuterXml;
                return 0;
            }
            catch (Exception)
            {
                return FalhaAoAssinar;
            }
        }
    }
}
