/*
 * The service started as a user starts it, stopped by SIGTERM.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace QUAVIREX.NFSe.Tests
{
    public class ServicoTests : Ambiente
    {
        [Fact]
        public void ServicoProcessaAsPastasAteReceberSIGTERM()
        {
            // Runs the service from its own copy of the build output, so the log and the five
            // folders it uses all end up under the test folder.
            string servico = Pasta + "servico/";
            Directory.CreateDirectory(servico);
            foreach (string arquivo in Directory.GetFiles(Bin))
                File.Copy(arquivo, servico + Path.GetFileName(arquivo));
            // The service reads the test config, with every /var/lib/nfse/ path replaced by the
            // copy's folder, so its folders are the ones created next.
            File.WriteAllText(servico + "QUAVIREX.NFSe.exe.config", File.ReadAllText(Bin + "Tests.dll.config").Replace("/var/lib/nfse/", servico));
            foreach (string pasta in new[] { "entrada", "saida", "recibo", "nfse", "impressao" })
                Directory.CreateDirectory(servico + pasta);
            Param.pastaEntrada = servico + "entrada\\";
            EscreveRps();

            Process processo = Process.Start(new ProcessStartInfo("mono", "QUAVIREX.NFSe.exe") { WorkingDirectory = servico, UseShellExecute = false });
            // Polls at most 60 times, 500 ms apart (about 30 seconds), and stops early once the
            // service has written a file into nfse.
            for (int i = 0; i < 60 && Directory.GetFiles(servico + "nfse").Length == 0; i++)
                Thread.Sleep(500);
            // WaitForExit here waits only for the kill command; the assertions below check that
            // the service itself ends within 20 seconds of SIGTERM.
            Process.Start("kill", "-TERM " + processo.Id).WaitForExit();

            Assert.True(processo.WaitForExit(20000));
            Assert.Single(Directory.GetFiles(servico + "nfse"));
            Assert.Single(Notas());
            Assert.Contains(" : Envia Nota", File.ReadAllText(servico + "NFSe.log"));
        }
    }
}
