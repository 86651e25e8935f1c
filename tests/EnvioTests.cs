/*
 * Lots sent to the prefeitura stand-in and followed until their notes are stored.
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
    public class EnvioTests : Ambiente
    {
        /// <summary>
        /// The lot is built from every RPS file now in pastaEntrada, sized to that list, in
        /// asynchronous mode; tables start empty, so it is the only lot.
        /// </summary>
        private Lote CriaLoteAssincrono()
        {
            Param.sincPrioritario = false;
            Funcao.MontaListaRPSXml();
            Funcao.CriaEnvelope(Funcao.ListaDeNotasProcessar.Count, TipoModoComunicacao.Assincrona);
            return (Lote)Lotes()[0];
        }

        [Fact]
        public void PassagemSincronaGuardaANotaEAvisaOCliente()
        {
            string nome = EscreveRps();
            // One full synchronous pass: lot built, sent, answered, and the note stored.
            Funcao.DoOnLoop(false, "NFSe.log");

            Nota nota = Notas().Cast<Nota>().Single();
            RPS rps = (RPS)Rpss()[0];
            Lote lote = (Lote)Lotes()[0];
            // After the pass the note is new and tied to its RPS row by idRPS, the RPS waits for
            // the automation's receipts, and the lot has its receipt.
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaCriada, nota.codigoSituacao);
            Assert.Equal(rps.id, nota.idRPS);
            Assert.Equal(TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao, rps.codigoSituacao);
            Assert.Equal(TipoCodigoSituacaoLote.ComRecibo, lote.codigoSituacao);
            tcCompNfse comp = (tcCompNfse)NFSeServicos.CarregaXML_HD(Param.pastaNFSe + "NFSe" + nota.numeroNFSe + ".xml", typeof(tcCompNfse));
            Assert.Equal("Comercial Exemplo Ltda", comp.Nfse.InfNfse.TomadorServico.RazaoSocial);
            // The client reply is r plus the RPS file name with .txt, holding only the note
            // number: RPS00000012345678100001.xml gives rRPS00000012345678100001.txt.
            Assert.Equal(nota.numeroNFSe, File.ReadAllText(Param.pastaEntrada + "r" + nome.Replace(".xml", ".txt")));
            Assert.True(File.Exists(Param.pastaRecibo + "RespLote" + lote.numeroLote + ".xml"));
            // The MMCustom line starts with number and series run together, then the note number.
            Assert.Contains(MMCustom(), l => l.StartsWith("NFSeAprovada(" + rps.numeroRPS + rps.serieRPS + ", " + nota.numeroNFSe + ", "));

            // The same RPS again is refused by the city.
            File.Copy(Bin + "RPS.xml", Param.pastaEntrada + nome);
            // The ass copy left by the first pass still holds the already issued number; it is
            // saved over the copied template, so the resubmitted file repeats that RPS.
            tcRps repetido = (tcRps)NFSeServicos.CarregaXML_HD(Param.pastaEntrada + "ass" + nome, typeof(tcRps));
            NFSeServicos.SalvaXML(Param.pastaEntrada + nome, repetido);
            Funcao.DoOnLoop(false, "NFSe.log");

            // The second lot is number 2; the city rejects it with E10, its RPS is marked as a lot
            // error, and no second note is stored.
            Lote recusado = Lotes().Cast<Lote>().Single(l => l.numeroLote == 2);
            Assert.Equal(TipoCodigoSituacaoLote.DadosInvalidos, recusado.codigoSituacao);
            Assert.Contains("E10", recusado.errosValidacaoXML);
            RPS rpsRecusado = Rpss().Cast<RPS>().Single(r => r.numeroLote == 2);
            Assert.Equal(TipoCodigoSituacaoRPS.ErroDeProcessamentoLote, rpsRecusado.codigoSituacao);
            Assert.Single(Notas());
        }

        [Fact]
        public void RpsSubstitutoMarcaANotaSubstituidaQueSeAtualiza()
        {
            tcIdentificacaoRps primeiro = null;
            // The adjustment captures the first RPS's identification, which the second RPS then
            // names as RpsSubstituido.
            EscreveRps(r => primeiro = r.InfRps.IdentificacaoRps);
            Funcao.DoOnLoop(false, "NFSe.log");
            EscreveRps(r => r.InfRps.RpsSubstituido = primeiro);
            Funcao.DoOnLoop(false, "NFSe.log");

            Nota[] notas = Notas().Cast<Nota>().OrderBy(n => n.numeroNFSe).ToArray();
            // Ordered by number as strings, notas[0] is the older note: it is marked replaced,
            // points to the new number, and its stored XML gains NfseSubstituidora.
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaSubstituida, notas[0].codigoSituacao);
            Assert.Equal(notas[1].numeroNFSe, notas[0].substituidaPor);
            tcCompNfse antiga = (tcCompNfse)NFSeServicos.CarregaXML_STR(notas[0].xmlNFSe, typeof(tcCompNfse));
            Assert.Equal(notas[1].numeroNFSe, antiga.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora);
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaCriada, notas[1].codigoSituacao);
        }

        [Fact]
        public void LoteAssincronoRecebeProtocoloEDepoisAsNotas()
        {
            EscreveRps();
            Lote lote = CriaLoteAssincrono();

            // Asynchronous send: the city answers with a protocol, the lot stays Processando
            // without a send error, and the RPS gets ComReciboDoLote.
            Funcao.EnviaEnvelope(lote);
            lote = (Lote)Lotes()[0];
            Assert.Equal(TipoCodigoSituacaoLote.Processando, lote.codigoSituacao);
            Assert.NotEqual("", lote.protocolo);
            Assert.False(lote.erroEnvio);
            Assert.Equal(TipoCodigoSituacaoRPS.ComReciboDoLote, ((RPS)Rpss()[0]).codigoSituacao);

            // The pending-lot pass asks for the lot by protocol and stores its note, the file in
            // pastaNFSe included.
            Funcao.ProcessaLotesPendentes();
            Assert.Equal(TipoCodigoSituacaoLote.ComRecibo, ((Lote)Lotes()[0]).codigoSituacao);
            Nota nota = Notas().Cast<Nota>().Single();
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaCriada, nota.codigoSituacao);
            Assert.True(File.Exists(Param.pastaNFSe + "NFSe" + nota.numeroNFSe + ".xml"));
            Assert.Equal(TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao, ((RPS)Rpss()[0]).codigoSituacao);
        }

        [Fact]
        public void LoteComErroDeEnvioProcuraAsNotasRpsPorRps()
        {
            string nome = EscreveRps();
            Lote lote = CriaLoteAssincrono();
            // The first send reached the city, but its answer was lost.
            NFSeServicos.RecepcionarLoteRps((EnviarLoteRpsEnvio)NFSeServicos.CarregaXML_STR(lote.xmlLote, typeof(EnviarLoteRpsEnvio)), Param.modoOperacao, Param);
            lote.erroEnvio = true;
            lote.Save(Env);

            Funcao.EnviaEnvelope(lote);

            // After a send error, EnviaEnvelope ends with the lot ComRecibo, an empty protocol and
            // exactly one note, whose number reaches the client reply file.
            Assert.Equal(TipoCodigoSituacaoLote.ComRecibo, ((Lote)Lotes()[0]).codigoSituacao);
            Assert.Equal("", ((Lote)Lotes()[0]).protocolo);
            Nota nota = Notas().Cast<Nota>().Single();
            Assert.Equal(nota.numeroNFSe, File.ReadAllText(Param.pastaEntrada + "r" + nome.Replace(".xml", ".txt")));
        }

        [Fact]
        public void SituacaoDoLoteRecusadoOuDesconhecido()
        {
            // A prestador CNPJ other than Param.empresa makes the city refuse the lot with E45
            // when its status is asked.
            EscreveRps(r => r.InfRps.Prestador.Cnpj = "99888777000166");
            Lote lote = CriaLoteAssincrono();
            Funcao.EnviaEnvelope(lote);

            Funcao.ProcessaLotesPendentes();
            lote = (Lote)Lotes()[0];
            Assert.Equal(TipoCodigoSituacaoLote.DadosInvalidos, lote.codigoSituacao);
            RPS rps = (RPS)Rpss()[0];
            Assert.Equal(TipoCodigoSituacaoRPS.ErroDeProcessamentoLote, rps.codigoSituacao);
            Assert.StartsWith("E45", rps.errosValidacaoXML);
            Assert.Empty(Notas());

            lote.codigoSituacao = TipoCodigoSituacaoLote.Processando;
            lote.protocolo = "protocolo-desconhecido";
            lote.Save(Env);
            string empresa = Param.empresa;
            // Under another company the pass leaves this lot untouched; under its own, the unknown
            // protocol sends it back to NaoEnviado.
            Param.empresa = "99888777000166";
            Funcao.ProcessaLotesPendentes();
            Assert.Equal(TipoCodigoSituacaoLote.Processando, ((Lote)Lotes()[0]).codigoSituacao);
            Param.empresa = empresa;
            Funcao.ProcessaLotesPendentes();
            Assert.Equal(TipoCodigoSituacaoLote.NaoEnviado, ((Lote)Lotes()[0]).codigoSituacao);
        }
    }
}
