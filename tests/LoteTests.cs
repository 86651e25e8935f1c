/*
 * RPS files in pastaEntrada become a signed, validated lot with its rows.
 */
using System.IO;
using System.Linq;
using System.Xml;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using Xunit;

namespace QUAVIREX.NFSe.Tests
{
    public class LoteTests : Ambiente
    {
        [Fact]
        public void LoteSincronoAssinaCadaRpsEOLoteEGuardaAsLinhas()
        {
            string rps1 = EscreveRps(), rps2 = EscreveRps();
            // A file that is not XML, named as RPS number 99 with series 00001.
            File.WriteAllText(Param.pastaEntrada + "RPS00000000000009900001.xml", "isto não é XML");

            Funcao.MontaListaRPSXml();
            Funcao.CriaEnvelope(Funcao.ListaDeNotasProcessar.Count, TipoModoComunicacao.Sincrono);

            Lote lote = (Lote)Lotes().Cast<Lote>().Single();
            Assert.Equal(TipoCodigoSituacaoLote.NaoEnviado, lote.codigoSituacao);
            // Three signatures: one for each good RPS and one for the lot.
            VerificaAssinaturas(lote.xmlLote, 3);
            GerarNfseEnvio envio = (GerarNfseEnvio)NFSeServicos.CarregaXML_STR(lote.xmlLote, typeof(GerarNfseEnvio));
            // The unreadable file is left out, so the lot carries two RPS.
            Assert.Equal(2, envio.LoteRps.QuantidadeRps);
            // An empty string means the signed copy written to pastaSaida passes nfse.xsd.
            Assert.Equal("", NFSeUtils.ValidacaoXML(Param.pastaSaida + "lote-" + lote.numeroLote + "-ass.xml", Param.pastaXSD + "nfse.xsd"));

            // Nothing of the RPS file is lost on its way into the lot.
            XmlDocument original = new XmlDocument();
            original.Load(Bin + "RPS.xml");
            XmlDocument noLote = new XmlDocument();
            noLote.LoadXml(lote.xmlLote);
            XmlNamespaceManager ns = new XmlNamespaceManager(noLote.NameTable);
            ns.AddNamespace("n", "http://www.abrasf.org.br/nfse.xsd");
            // Every leaf of the template must reappear under a parent of the same name with the
            // same text; the RPS number is skipped, since EscreveRps changes it.
            foreach (XmlElement folha in original.SelectNodes("//*[not(*)]"))
            {
                if (folha.LocalName != "Numero" || folha.ParentNode.LocalName != "IdentificacaoRps")
                    Assert.NotNull(noLote.SelectSingleNode("//n:" + folha.ParentNode.LocalName + "/n:" + folha.LocalName + "[.='" + folha.InnerText + "']", ns));
            }

            RPS[] rpss = Rpss().Cast<RPS>().OrderBy(r => r.id).ToArray();
            // Codes are sorted so the check does not depend on row order: two ready RPS and one
            // schema failure.
            Assert.Equal(new[] { TipoCodigoSituacaoRPS.Pronto, TipoCodigoSituacaoRPS.Pronto, TipoCodigoSituacaoRPS.FalhaNoSchemaXML },
                rpss.Select(r => r.codigoSituacao).OrderBy(c => c).ToArray());
            // The unreadable file is renamed with an ERRO8_ prefix, and its raw text is kept in
            // xmlRPS.
            Assert.True(File.Exists(Param.pastaEntrada + "ERRO8_RPS00000000000009900001.xml"));
            Assert.Equal("isto não é XML", rpss.Single(r => r.numeroRPS == "99").xmlRPS);
            // An accepted file is renamed with an ass prefix, so the original name is gone.
            Assert.True(File.Exists(Param.pastaEntrada + "ass" + rps1) && !File.Exists(Param.pastaEntrada + rps2));
            // Substring(3, 20) drops RPS and keeps the 15-digit number and 5-character series.
            Assert.Contains("ConfirmaRecebimentoRPS(" + rps2.Substring(3, 20) + ")", MMCustom());
        }

        [Fact]
        public void LoteAssincronoEhUmEnviarLoteRpsEnvioAssinado()
        {
            EscreveRps();
            Param.sincPrioritario = false;

            Funcao.MontaListaRPSXml();
            Funcao.CriaEnvelope(1, TipoModoComunicacao.Assincrona);

            Lote lote = (Lote)Lotes()[0];
            Assert.Equal(TipoModoComunicacao.Assincrona, lote.modoComunicacao);
            // Two signatures, the RPS and the lot; the RPS stays Pronto, since the lot has not
            // been sent.
            VerificaAssinaturas(lote.xmlLote, 2);
            EnviarLoteRpsEnvio envio = (EnviarLoteRpsEnvio)NFSeServicos.CarregaXML_STR(lote.xmlLote, typeof(EnviarLoteRpsEnvio));
            Assert.Equal(Param.empresa, envio.LoteRps.Cnpj);
            Assert.Equal(TipoCodigoSituacaoRPS.Pronto, ((RPS)Rpss()[0]).codigoSituacao);
        }
    }
}
