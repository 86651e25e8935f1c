/*
 * Cancellation requests, from a stored note and from CancelaNFSe*.xml files.
 */
using System.IO;
using System.Linq;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using Xunit;
using Nota = QUAVIREX.NFSe.ORMAP.NFSe;

namespace QUAVIREX.NFSe.Tests
{
    public class CancelamentoTests : Ambiente
    {
        [Fact]
        public void PedidoEhEscritoAPartirDaNotaGuardada()
        {
            Nota nota = EmiteNota();
            // Writes the request as iCancelaNFSe<number>.xml in pastaEntrada, read back below.
            Funcao.CriaEnvelopeCancelamentoNFSePeloNumero(nota.numeroNFSe);

            tcInfPedidoCancelamento pedido = ((tcPedidoCancelamento)NFSeServicos.CarregaXML_HD(Param.pastaEntrada + "iCancelaNFSe" + nota.numeroNFSe + ".xml",
                typeof(tcPedidoCancelamento))).InfPedidoCancelamento;
            Assert.Equal(nota.numeroNFSe, pedido.IdentificacaoNfse.Numero);
            Assert.Equal(Param.empresa, pedido.IdentificacaoNfse.Cnpj);
            Assert.Equal("12345678", pedido.IdentificacaoNfse.InscricaoMunicipal);
            Assert.Equal(3304557, pedido.IdentificacaoNfse.CodigoMunicipio);
        }

        [Fact]
        public void ArquivoDeCancelamentoCancelaANotaERecusaORepetido()
        {
            Nota nota = EmiteNota();
            Funcao.CriaEnvelopeCancelamentoNFSePeloNumero(nota.numeroNFSe);
            string arquivo = "CancelaNFSe" + nota.numeroNFSe + ".xml";
            // Copying the request under the name CancelaNFSe<number>.xml is what makes it an input
            // for the search below.
            File.Copy(Param.pastaEntrada + "i" + arquivo, Param.pastaEntrada + arquivo);

            Funcao.BuscaArquivosCancelamentoNFSe();

            nota = Acha(nota);
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaCancelada, nota.codigoSituacao);
            // The note's stored XML now carries NfseCancelamento.
            Assert.NotNull(((tcCompNfse)NFSeServicos.CarregaXML_STR(nota.xmlNFSe, typeof(tcCompNfse))).NfseCancelamento);
            VerificaAssinaturas(File.ReadAllText(Param.pastaEntrada + "ass" + arquivo), 1);
            Assert.False(File.Exists(Param.pastaEntrada + arquivo));

            File.Copy(Param.pastaEntrada + "i" + arquivo, Param.pastaEntrada + arquivo);
            // The same request for a note already cancelled: CancelaNFSe returns false, renames
            // the input with an ERRO_ prefix, and keeps the city's E79 code in erroCancelamento
            // and in the log.
            Assert.False(Funcao.CancelaNFSe(arquivo));
            Assert.True(File.Exists(Param.pastaEntrada + "ERRO_" + arquivo));
            Assert.Contains("E79", Acha(nota).erroCancelamento);
            Assert.Contains(Logs(), l => l.StartsWith("Erro ao tentar cancelar uma NFSe: E79"));
        }
    }
}
