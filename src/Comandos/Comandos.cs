/*
 * Two serializable command payloads: AbortarEnvio carries a lot number, and Reimprimir carries an
 * invoice number whose element is omitted from serialized XML when null rather than written as
 * nil.
 */
using System;
using System.Xml.Serialization;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.SchemasXML;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.Business.Comandos
{
    [Serializable]
    public class AbortarEnvio
    {
        private int _LoteNum;

        public int LoteNum
        {
            get { return _LoteNum; }
            set { _LoteNum = value; }
        }
    }

    [Serializable]
    public class Reimprimir
    {
        private String _NumeroNfse;

        [XmlElement(IsNullable = false)]
        public String NumeroNfse
        {
            get { return _NumeroNfse; }
            set { _NumeroNfse = value; }
        }
    }
}
