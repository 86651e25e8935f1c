/*
 * Command files in pastaEntrada, and what a failure leaves in the log.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using Xunit;
using Nota = QUAVIREX.NFSe.ORMAP.NFSe;

namespace QUAVIREX.NFSe.Tests
{
    public class ComandoTests : Ambiente
    {
        /// <summary>
        /// Drops nome.cmd and runs one command pass, catching any exception; the .cmd is gone
        /// afterwards in every case, and a nome.ERROcmd exists exactly when the pass threw.
        /// </summary>
        private Exception Comando(string nome, string xml)
        {
            File.WriteAllText(Param.pastaEntrada + nome + ".cmd", xml);
            Exception erro = Record.Exception(() => Funcao.ProcessarComandosExternos());
            Assert.False(File.Exists(Param.pastaEntrada + nome + ".cmd"));
            Assert.Equal(erro != null, File.Exists(Param.pastaEntrada + nome + ".ERROcmd"));
            return erro;
        }

        [Fact]
        public void ReimprimirMarcaANotaMasNaoACancelada()
        {
            Nota nota = EmiteNota();
            string reimprimir = "<Reimprimir><NumeroNfse>" + nota.numeroNFSe + "</NumeroNfse></Reimprimir>";

            string empresa = Param.empresa;
            // With another company set, the note number no longer matches, so the command fails as
            // not found.
            Param.empresa = "99888777000166";
            Assert.Contains("NFSe não encontrada", Comando("o", reimprimir).Message);
            Param.empresa = empresa;
            // A null result means no exception: the note is marked for the reprint pass.
            Assert.Null(Comando("r", reimprimir));
            Assert.Equal(TipoCodigoSituacaoNFSe.ReimpressaoPendente, Acha(nota).codigoSituacao);

            nota.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCancelada;
            nota.Save(Env);
            Assert.Contains("Não é permitido imprimir notas canceladas", Comando("c", reimprimir).Message);
            Assert.Equal("Comando externo (x.cmd): Reimpressão - NFSe não encontrada.",
                Comando("x", "<Reimprimir><NumeroNfse>1</NumeroNfse></Reimprimir>").Message);
        }

        [Fact]
        public void AbortarEnvioAbortaOLoteNaoEnviadoESeusRps()
        {
            EscreveRps();
            Funcao.MontaListaRPSXml();
            // The first lot is number 1, since GetMax on an empty table gives 1, and it is built
            // but not sent.
            Funcao.CriaEnvelope(1, TipoModoComunicacao.Sincrono);
            string abortar = "<AbortarEnvio><LoteNum>1</LoteNum></AbortarEnvio>";

            string empresa = Param.empresa;
            Param.empresa = "99888777000166";
            Assert.Contains("não encontrado", Comando("o", abortar).Message);
            Param.empresa = empresa;
            Assert.Null(Comando("a", abortar));
            Assert.Equal(TipoCodigoSituacaoLote.AbortadoPelaAutomacao, ((Lote)Lotes()[0]).codigoSituacao);
            Assert.Equal(TipoCodigoSituacaoRPS.AbortadoPelaAutomacao, ((RPS)Rpss()[0]).codigoSituacao);
            // Only lots still not sent are looked up, so a second abort of the same lot fails.
            Assert.Contains("Lote com status 'não enviado' não encontrado", Comando("b", abortar).Message);
        }

        [Fact]
        public void FalhaDaPassagemVaiParaOLogEParaOArquivo()
        {
            File.WriteAllText(Param.pastaEntrada + "y.cmd", "<Outro/>");
            File.Delete(Bin + "Falha.log");

            // With true each step is also appended to Bin plus the log name; with false no file is
            // written, as the check on J12sem.log shows.
            Funcao.DoOnLoop(true, "Falha.log");
            Funcao.DoOnLoop(false, "J12sem.log");

            // Only one row: the first pass renamed y.cmd to y.ERROcmd, so the second pass found no
            // command.
            Assert.Equal(new[] { "Comando externo (y.cmd): XML inválido." }, Logs());
            string[] linhas = File.ReadAllLines(Bin + "Falha.log");
            // File lines end with ' : <step>'; the last one is the command error.
            Assert.Contains(linhas, l => l.EndsWith(" : Envia Nota"));
            Assert.EndsWith(" : Comando externo (y.cmd): XML inválido.", linhas[linhas.Length - 1]);
            Assert.False(File.Exists(Bin + "J12sem.log"));

            // A log file whose folder is missing is an error, not an endless wait.
            Task<Exception> semPasta = Task.Run(() => Record.Exception(() => NFSeUtils.AddToFile("linha", true, "semPasta\\Falha.log")));
            // The ten-second limit turns a hang into a failed assertion instead of a blocked run.
            Assert.True(semPasta.Wait(10000));
            Assert.IsType<DirectoryNotFoundException>(semPasta.Result);
        }
    }
}
