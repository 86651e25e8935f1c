/*
 * The public web service calls and XML helpers, and the utilities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using Xunit;

namespace QUAVIREX.NFSe.Tests
{
    public class UtilsTests : Ambiente
    {
        [Fact]
        public void ServicosDevolvemARespostaTipada()
        {
            tcIdentificacaoPrestador prestador = new tcIdentificacaoPrestador { Cnpj = Param.empresa, InscricaoMunicipal = Param.iMunicipal };
            tcIdentificacaoRps rps = new tcIdentificacaoRps { Numero = "1", Serie = "X", Tipo = 1 };
            // All calls below run in production mode with made-up identifiers, so each reply is
            // expected to be a list of error messages, not a result.
            Param.modoOperacao = TipoModoOperacao.moProducao;

            ConsultarNfseResposta nfse = NFSeServicos.ConsultarNfse(new ConsultarNfseEnvio { Prestador = prestador, NumeroNfse = "1" }, Param.modoOperacao, Param);
            Assert.IsType<ListaMensagemRetorno>(nfse.Item);
            Assert.IsType<ListaMensagemRetorno>(NFSeServicos.ConsultarNfsePorRps(new ConsultarNfseRpsEnvio { Prestador = prestador, IdentificacaoRps = rps }, Param.modoOperacao, Param).Item);
            Assert.IsType<ListaMensagemRetorno>(NFSeServicos.ConsultarLoteRps(new ConsultarLoteRpsEnvio { Prestador = prestador, Protocolo = "0" }, Param.modoOperacao, Param).Item);
            // For the lot status query, the reply's Items must hold exactly one sbyte, and its
            // value must be 1.
            Assert.Equal((sbyte)1, NFSeServicos.ConsultarSituacaoLoteRps(new ConsultarSituacaoLoteRpsEnvio { Prestador = prestador, Protocolo = "0" }, Param.modoOperacao, Param).Items.OfType<sbyte>().Single());
            tcPedidoCancelamento pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "C1", CodigoCancelamento = "2",
                IdentificacaoNfse = new tcIdentificacaoNfse { Numero = "1", Cnpj = Param.empresa, InscricaoMunicipal = Param.iMunicipal, CodigoMunicipio = 3304557 } } };
            Assert.IsType<ListaMensagemRetorno>(NFSeServicos.CancelarNfse(new CancelarNfseEnvio { Pedido = pedido }, Param.modoOperacao, Param).Item);

            // Round trip: the reply saved to disk and loaded back as the same type serializes to
            // the same XML, while loading it as another reply type throws.
            NFSeServicos.SalvaXML(Pasta + "resposta.xml", nfse);
            Assert.Equal(NFSeServicos.GetXML(nfse), NFSeServicos.GetXML(NFSeServicos.CarregaXML_HD(Pasta + "resposta.xml", typeof(ConsultarNfseResposta))));
            Assert.Throws<InvalidOperationException>(() => NFSeServicos.CarregaXML_HD(Pasta + "resposta.xml", typeof(CancelarNfseResposta)));

            // With a certificate name that cannot be found, the call throws, and the message must
            // name that certificate.
            Param.certificado = "Certificado que não existe";
            Assert.Contains("Certificado que não existe", Assert.Throws<Exception>(() => NFSeServicos.ConsultarNfse(new ConsultarNfseEnvio { Prestador = prestador, NumeroNfse = "1" }, Param.modoOperacao, Param)).Message);
        }

        [Fact]
        public void ValidacaoXMLApontaLinhaEColunaDeCadaErro()
        {
            GerarNfseEnvio lote = new GerarNfseEnvio { LoteRps = new tcLoteRps3 { Id = "L1", NumeroLote = "1", Cnpj = Param.empresa, InscricaoMunicipal = Param.iMunicipal,
                QuantidadeRps = 1, ListaRps = new[] { (tcRps)NFSeServicos.CarregaXML_HD(Bin + "RPS.xml", typeof(tcRps)) } } };
            NFSeServicos.SalvaXML(Pasta + "lote.xml", lote);
            // An empty string means the file matched nfse.xsd.
            Assert.Equal("", NFSeUtils.ValidacaoXML(Pasta + "lote.xml", Bin + "nfse.xsd"));

            // Adds two faults, a word in place of a number and a removed Tipo element, and puts
            // every tag on its own line so each error has a distinct line number.
            File.WriteAllText(Pasta + "lote.xml", File.ReadAllText(Pasta + "lote.xml").Replace("<QuantidadeRps>1<", "<QuantidadeRps>um<")
                .Replace("<Tipo>1</Tipo>", "").Replace("><", ">\n<"));
            string erros = NFSeUtils.ValidacaoXML(Pasta + "lote.xml", Bin + "nfse.xsd");
            // Each error contributes one "Linha:", so two faults give exactly two matches.
            Assert.Equal(2, Regex.Matches(erros, "Linha:").Count);
            // FindIndex counts from zero and the validator from one; if QuantidadeRps sits at
            // index 4, the expected text is "Linha:5".
            int linha = Array.FindIndex(File.ReadAllLines(Pasta + "lote.xml"), l => l.Contains("<QuantidadeRps>")) + 1;
            // The expected format is the line number, Environment.NewLine, then a lone carriage
            // return before "Coluna:".
            Assert.Contains("Linha:" + linha + Environment.NewLine + "\rColuna:", erros);

            // The same validator, asked again about a valid file, reports no old errors.
            valXMLXSD validador = new valXMLXSD();
            // The first call of a new validator on the faulty file returns the same text as
            // NFSeUtils.ValidacaoXML.
            Assert.Equal(erros, validador.validaXML(Pasta + "lote.xml", Bin + "nfse.xsd"));
            NFSeServicos.SalvaXML(Pasta + "lote.xml", lote);
            // After the file is rewritten as valid, the same instance returns an empty string, so
            // errors are not carried over between calls.
            Assert.Equal("", validador.validaXML(Pasta + "lote.xml", Bin + "nfse.xsd"));
        }

        [Fact]
        public void AssinaXMLDevolveOCodigoDoResultado()
        {
            string rps = Param.pastaEntrada + EscreveRps();

            // The signed copy's path comes from replacing \RPS with \assRPS in the input path; 0
            // means signed, and the copy must hold exactly one signature.
            Assert.Equal(0, NFSeUtils.AssinaXML(Param.certificado, rps, "InfRps", "\\RPS", "\\assRPS", false));
            VerificaAssinaturas(File.ReadAllText(rps.Replace("\\RPS", "\\assRPS")), 1);
            // Naming Servico as the element to sign gives code 4, and a missing input file gives
            // code 11.
            Assert.Equal(4, NFSeUtils.AssinaXML(Param.certificado, rps, "Servico", "\\RPS", "\\assRPS", false));
            Assert.Equal(11, NFSeUtils.AssinaXML(Param.certificado, rps + ".nada", "InfRps", "\\RPS", "\\assRPS", false));
            // Mono has no certificate dialog: no certificate is chosen.
            Assert.Equal("", NFSeUtils.SelecionaCertificado(false));
        }

        [Fact]
        public void EnumeracoesArvoreEServicoDoWindows()
        {
            IList lista = NFSeUtils.Listar(typeof(TipoNaturezaOperacao));
            List<KeyValuePair<int, string>> pares = NFSeUtils.ConverteArrayListParaListKeyValuePair((ArrayList)lista);
            // TipoNaturezaOperacao yields six pairs, the first being value 1 with its description.
            Assert.Equal(6, pares.Count);
            Assert.Equal(new KeyValuePair<int, string>(1, "Tributação no município"), pares[0]);
            Assert.Equal("NotaCriada", NFSeUtils.ObterDescricao(TipoCodigoSituacaoNFSe.NotaCriada));

            XmlDocument doc = new XmlDocument();
            doc.Load(Bin + "RPS.xml");
            TreeView arvore = new TreeView();
            // The tree mirrors the XML: the root node is Rps, IdentificacaoRps sits three levels
            // down, and the number's text appears five levels down.
            NFSeUtils.PopulaTreeView(doc, arvore, true);
            Assert.Equal("Rps", arvore.Nodes[0].Text);
            Assert.Equal("IdentificacaoRps", arvore.Nodes[0].Nodes[0].Nodes[0].Text);
            Assert.Equal("1", arvore.Nodes[0].Nodes[0].Nodes[0].Nodes[0].Nodes[0].Text);

            // Querying a Windows service named NFSe on the local machine throws, and the message
            // starts with "Erro : ".
            Assert.StartsWith("Erro : ", Assert.Throws<Exception>(() => NFSeUtils.StatusServico("NFSe", ".")).Message);
        }
    }
}
