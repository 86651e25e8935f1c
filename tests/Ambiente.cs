/*
 * What every test shares: the prefeitura stand-in listening where the .config points, an empty
 * test database, fresh folders, and the program's own Parametro, ClientEnvironment and
 * FuncaoAutomacao built as the start builds them.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Npgsql;
using QUAVIREX.Lince;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using QUAVIREX.NFSe.Stubs;
using Xunit;
using Nota = QUAVIREX.NFSe.ORMAP.NFSe;

namespace QUAVIREX.NFSe.Tests
{
    public class PrefeituraNoAr : IDisposable
    {
        public readonly Prefeitura Servidor = Prefeitura.Iniciar(new Uri(ConfigurationManager.AppSettings["NFSeWSHomol"]).Port);

        public void Dispose()
        {
            Servidor.Parar();
        }
    }

    /// <summary>
    /// Classes marked [Collection("NFSe")] share one PrefeituraNoAr and run one after another,
    /// never in parallel, so no two tests use the tables at once.
    /// </summary>
    [CollectionDefinition("NFSe")]
    public class Colecao : ICollectionFixture<PrefeituraNoAr>
    {
    }

    [Collection("NFSe")]
    public abstract class Ambiente
    {
        /// <summary>
        /// Shared RPS counter: the clock's ticks modulo 100000000, times ten, stays below
        /// 1,000,000,000 and so fits in int; ticks ending in 12345678 start it at 123456780.
        /// </summary>
        private static int ultimoRps = (int)(DateTime.Now.Ticks % 100000000) * 10;
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        protected readonly string Pasta = Path.Combine(Path.GetTempPath(), "nfse-" + Guid.NewGuid().ToString("N")) + "/";
        protected readonly Parametro Param = Program.LeParametro();
        protected readonly ClientEnvironment Env = new ClientEnvironment(ConfigurationManager.ConnectionStrings["NFSe"].ConnectionString);
        protected readonly FuncaoAutomacao Funcao;

        protected Ambiente()
        {
            // File names are appended straight onto these paths, as with Param.pastaEntrada + nome
            // below, so each ends in a separator; the loop creates the directories without it.
            Param.pastaEntrada = Pasta + "entrada\\";
            Param.pastaSaida = Pasta + "saida\\";
            Param.pastaRecibo = Pasta + "recibo\\";
            Param.pastaNFSe = Pasta + "nfse\\";
            Param.pastaImpressao = Pasta + "impressao\\";
            Param.pastaXSD = Bin;
            foreach (string pasta in new[] { "entrada", "saida", "recibo", "nfse", "impressao" })
                Directory.CreateDirectory(Pasta + pasta);
            // Every test starts from empty tables; RESTART IDENTITY also resets their sequences,
            // so generated ids begin again at 1.
            Sql("TRUNCATE Lote, RPS, NFSe, Log, Municipio, CNAE, SubitemListaServico RESTART IDENTITY");
            Funcao = new FuncaoAutomacao(Param, Env);
        }

        protected void Sql(string comando)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["NFSe"].ConnectionString))
            {
                con.Open();
                new NpgsqlCommand(comando, con).ExecuteNonQuery();
            }
        }

        /// <summary>Writes RPS&lt;number&gt;&lt;series&gt;.xml from tests/RPS.xml; returns its file name.</summary>
        protected string EscreveRps(Action<tcRps> ajuste = null)
        {
            tcRps rps = (tcRps)NFSeServicos.CarregaXML_HD(Bin + "RPS.xml", typeof(tcRps));
            rps.InfRps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
            rps.InfRps.Id = "RPS" + ultimoRps;
            // Runs after the numbering, so it can read the new IdentificacaoRps or override any
            // field.
            if (ajuste != null)
                ajuste(rps);
            // Number padded to 15 digits and series to 5: number 123456781 with series 1 gives
            // RPS00000012345678100001.xml.
            string nome = "RPS" + rps.InfRps.IdentificacaoRps.Numero.PadLeft(15, '0') + rps.InfRps.IdentificacaoRps.Serie.PadLeft(5, '0') + ".xml";
            NFSeServicos.SalvaXML(Param.pastaEntrada + nome, rps);
            return nome;
        }

        /// <summary>One RPS through a whole pass of the service; returns the newest note.</summary>
        protected Nota EmiteNota()
        {
            EscreveRps();
            Funcao.DoOnLoop(false, "NFSe.log");
            // The note with the greatest numeroNFSe, compared as strings; Last throws when the
            // pass stored no note.
            return Notas().Cast<Nota>().OrderBy(n => n.numeroNFSe).Last();
        }

        protected Nota Acha(Nota nota)
        {
            // Notes are found by the key numero|empresa, so Param.empresa must be the company that
            // issued the note.
            return (Nota)NFSeDAL.Instance.Find(nota.numeroNFSe + "|" + Param.empresa, Env);
        }

        protected ArrayList Lotes()
        {
            return LoteDAL.Instance.GetInstances(new LoteQry(), Env);
        }

        protected ArrayList Rpss()
        {
            return RPSDAL.Instance.GetInstances(new RPSQry(), Env);
        }

        protected ArrayList Notas()
        {
            return NFSeDAL.Instance.GetInstances(new NFSeQry(), Env);
        }

        protected string[] Logs()
        {
            return LogDAL.Instance.GetInstances(new object(), Env).Cast<Log>().Select(l => l.mensagem).ToArray();
        }

        protected static string[] MMCustom()
        {
            // An empty array when the file is absent, so a Contains assertion fails instead of
            // throwing.
            return File.Exists(Bin + "MMCustom.txt") ? File.ReadAllLines(Bin + "MMCustom.txt") : new string[0];
        }

        /// <summary>Every signature of the document, checked as a receiver would.</summary>
        protected static void VerificaAssinaturas(string xml, int quantas)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is kept as loaded, since any change to it alters the signed digest.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
            Assert.Equal(quantas, assinaturas.Count);
            foreach (XmlElement assinatura in assinaturas)
            {
                // Each signature is verified in a document holding only a copy of the element that
                // contains it.
                XmlDocument parte = new XmlDocument();
                parte.PreserveWhitespace = true;
                parte.AppendChild(parte.ImportNode(assinatura.ParentNode, true));
                AssinaturaDigital.SignedXmlPorId verificador = new AssinaturaDigital.SignedXmlPorId(parte);
                verificador.LoadXml((XmlElement)parte.DocumentElement.SelectSingleNode("*[local-name()='Signature']"));
                // With no key argument, CheckSignature uses the key carried in the signature's
                // KeyInfo.
                Assert.True(verificador.CheckSignature());
            }
        }
    }
}
