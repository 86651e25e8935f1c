/*
 * New notes printed and exported to PDF through Report1.rdlc, and the reprint pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using Xunit;
using Nota = QUAVIREX.NFSe.ORMAP.NFSe;

namespace QUAVIREX.NFSe.Tests
{
    public class RelatorioTests : Ambiente
    {
        /// <summary>
        /// Finished print jobs are counted as files in the PDF folder of the user's home.
        /// </summary>
        private static readonly string SaidaImpressora = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/PDF/";

        private static string Texto(string pdf)
        {
            // Runs pdftotext, which writes <pdf>.txt beside the PDF, and waits for it to exit
            // before reading.
            Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" \"" + pdf + ".txt\"") { UseShellExecute = false }).WaitForExit();
            return File.ReadAllText(pdf + ".txt");
        }

        private static int Impressos()
        {
            return Directory.Exists(SaidaImpressora) ? Directory.GetFiles(SaidaImpressora).Length : 0;
        }

        [Fact]
        public void NotasNovasSaoImpressasEViramPdf()
        {
            // Municipality, CNAE and service item rows let the report print names for these codes;
            // the second test shows that a note without its municipality gives no report.
            new Municipio { codigoMunicipio = "3304557", nomeMunicipio = "Rio de Janeiro" }.Save(Env);
            new CNAE { codigo = "4120400", descricao = "Construção de edifícios" }.Save(Env);
            new SubitemListaServico { subItemListaServico = "7.02", descricao = "Execução de obras de construção civil" }.Save(Env);
            EscreveRps();
            EscreveRps();
            Funcao.DoOnLoop(false, "NFSe.log");
            // Set only for ImprimirNFSeRecebidas below.
            Param.impressaoAutomatica = true;
            Param.geraPdfAutomatico = true;
            int impressos = Impressos();

            Funcao.ImprimirNFSeRecebidas();

            Nota[] notas = Notas().Cast<Nota>().ToArray();
            Assert.Equal(2, notas.Length);
            Assert.All(notas, n => Assert.Equal(TipoCodigoSituacaoNFSe.NotaProcessada, n.codigoSituacao));
            // Backslashes of pastaImpressao become slashes before the path is handed to pdftotext.
            string pdf = (Param.pastaImpressao + "NFSe" + notas[0].numeroNFSe + ".pdf").Replace('\\', '/');
            string texto = Texto(pdf);
            // The number is printed as its first four characters, ' / ', and the rest without
            // leading zeros: 12340000056 shows as 1234 / 56.
            foreach (string esperado in new[] { notas[0].numeroNFSe.Substring(0, 4) + " / " + notas[0].numeroNFSe.Substring(4).TrimStart('0'),
                Param.empresa, "Comercial Exemplo Ltda", "11444777000161", "Rio de Janeiro", "Execução de obras de construção civil",
                "Construção de edifícios", "Execucao de reforma", "1500.00", "75.00", "1242.75", "Tributação no município", "Microempresa municipal" })
                Assert.Contains(esperado, texto);
            // Printing ends outside this call, so it waits up to 40 × 250 ms, ten seconds, for two
            // new files.
            for (int i = 0; i < 40 && Impressos() < impressos + 2; i++)
                Thread.Sleep(250);
            Assert.Equal(impressos + 2, Impressos());

            // The reprint pass prints a note marked ReimpressaoPendente again.
            File.Delete(pdf);
            notas[0].codigoSituacao = TipoCodigoSituacaoNFSe.ReimpressaoPendente;
            notas[0].Save(Env);
            Funcao.ReimprimirNFSe();
            Assert.True(File.Exists(pdf));
            Assert.Equal(TipoCodigoSituacaoNFSe.NotaProcessada, Acha(notas[0]).codigoSituacao);
        }

        [Fact]
        public void NotaSemMunicipioCadastradoNaoGeraRelatorio()
        {
            Nota nota = EmiteNota();

            // With no Municipio row for the note's city, CriaRelatorioNFSe returns null and logs a
            // line ending in the code.
            Assert.Null(new RelatorioNFSe(Param, Env).CriaRelatorioNFSe(nota.numeroNFSe));
            Assert.Contains(Logs(), l => l.EndsWith("3304557"));
        }
    }
}
