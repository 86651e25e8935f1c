/*
 * Stands in for the city's NFS-e web service (ABRASF 1.00): answers the seven SOAP operations of
 * NFSeWSHomol on 127.0.0.1 with HttpListener, keeping lots, protocols and issued notes in memory.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.SchemasXML;

namespace QUAVIREX.NFSe.Stubs
{
    public class Prefeitura
    {
        const string NsWs = "http://nfse.abrasf.org.br", NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        class Lote
        {
            public string NumeroLote, Cnpj;
            public List<tcCompNfse> Notas = new List<tcCompNfse>();
            public List<tcMensagemRetornoLote> Erros;
        }

        readonly HttpListener ouvinte = new HttpListener();
        readonly List<tcCompNfse> notas = new List<tcCompNfse>();
        readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        long sequencia, protocolos;
        string resumo;

        static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8089;
            Iniciar(porta);
            Console.WriteLine("Prefeitura NFS-e em http://127.0.0.1:" + porta + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Prefeitura Iniciar(int porta)
        {
            Prefeitura p = new Prefeitura();
            p.ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            p.ouvinte.Start();
            new Thread(p.Escuta) { IsBackground = true }.Start();
            return p;
        }

        public void Parar()
        {
            ouvinte.Close();
        }

        void Escuta()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Atende(ctx);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(DateTime.Now + " erro: " + ex.Message);
                }
            }
        }

        // Reads <Operacao><cabecalho/><xml/></Operacao> from the SOAP body and answers
        // <OperacaoResponse><OperacaoResult>reply XML</OperacaoResult></OperacaoResponse>.
        void Atende(HttpListenerContext ctx)
        {
            string op = null, resposta = null;
            resumo = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ctx.Request.InputStream);
                XmlElement corpo = (XmlElement)doc.GetElementsByTagName("Body", NsSoap)[0];
                op = corpo.FirstChild.LocalName;
                string xml = corpo.FirstChild["xml", NsWs].InnerText;
                object r;
                try
                {
                    r = Executa(op, xml);
                }
                catch (Exception ex)
                {
                    r = Falha(op, Lista("E160", "Arquivo em desacordo com o XML Schema: " + (ex.InnerException ?? ex).Message, "Envie o XML conforme o schema ABRASF 1.00."));
                }
                resposta = NFSeServicos.GetXML(r);
            }
            catch (Exception ex)
            {
                resumo = " falha SOAP: " + ex.Message;
            }
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (op ?? "?") + (resumo == "" ? " ok" : resumo));

            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("soap", "Envelope", NsSoap);
                w.WriteStartElement("soap", "Body", NsSoap);
                if (resposta != null)
                {
                    w.WriteStartElement(op + "Response", NsWs);
                    w.WriteElementString(op + "Result", NsWs, resposta);
                }
                else
                {
                    w.WriteStartElement("soap", "Fault", NsSoap);
                    w.WriteElementString("faultcode", "soap:Client");
                    w.WriteElementString("faultstring", resumo.Trim());
                    ctx.Response.StatusCode = 500;
                }
                w.WriteEndDocument();
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        object Executa(string op, string xml)
        {
            switch (op)
            {
                case "RecepcionarLoteRps": return RecepcionarLoteRps((EnviarLoteRpsEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(EnviarLoteRpsEnvio)));
                case "GerarNfse": return GerarNfse((GerarNfseEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(GerarNfseEnvio)));
                case "ConsultarSituacaoLoteRps": return ConsultarSituacaoLoteRps((ConsultarSituacaoLoteRpsEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(ConsultarSituacaoLoteRpsEnvio)));
                case "ConsultarLoteRps": return ConsultarLoteRps((ConsultarLoteRpsEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(ConsultarLoteRpsEnvio)));
                case "ConsultarNfsePorRps": return ConsultarNfsePorRps((ConsultarNfseRpsEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(ConsultarNfseRpsEnvio)));
                case "ConsultarNfse": return ConsultarNfse((ConsultarNfseEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(ConsultarNfseEnvio)));
                case "CancelarNfse": return CancelarNfse((CancelarNfseEnvio)NFSeServicos.CarregaXML_STR(xml, typeof(CancelarNfseEnvio)));
            }
            throw new NotSupportedException();
        }

        static object Falha(string op, ListaMensagemRetorno l)
        {
            switch (op)
            {
                case "RecepcionarLoteRps": return new EnviarLoteRpsResposta { Items = new object[] { l }, ItemsElementName = new[] { ItemsChoiceType3.ListaMensagemRetorno } };
                case "GerarNfse": return new GerarNfseResposta { Item = l };
                case "ConsultarSituacaoLoteRps": return new ConsultarSituacaoLoteRpsResposta { Items = new object[] { l } };
                case "ConsultarLoteRps": return new ConsultarLoteRpsResposta { Item = l };
                case "ConsultarNfsePorRps": return new ConsultarNfseRpsResposta { Item = l };
                case "ConsultarNfse": return new ConsultarNfseResposta { Item = l };
                case "CancelarNfse": return new CancelarNfseResposta { Item = l };
            }
            throw new NotSupportedException("Operação desconhecida: " + op);
        }

        /// <summary>
        /// This stub checks the lot and issues its notes before it answers, so any later query
        /// already finds the lot processed. An ABRASF service may keep a received lot pending.
        /// </summary>
        EnviarLoteRpsResposta RecepcionarLoteRps(EnviarLoteRpsEnvio e)
        {
            Lote l = new Lote { NumeroLote = e.LoteRps.NumeroLote, Cnpj = e.LoteRps.Cnpj };
            l.Erros = Processa(e.LoteRps, l.Notas);
            string protocolo = (++protocolos).ToString();
            lotes[protocolo] = l;
            resumo = " lote " + l.NumeroLote + " protocolo " + protocolo + resumo;
            return new EnviarLoteRpsResposta
            {
                Items = new object[] { l.NumeroLote, DateTime.Now, protocolo },
                ItemsElementName = new[] { ItemsChoiceType3.NumeroLote, ItemsChoiceType3.DataRecebimento, ItemsChoiceType3.Protocolo }
            };
        }

        GerarNfseResposta GerarNfse(GerarNfseEnvio e)
        {
            List<tcCompNfse> emitidas = new List<tcCompNfse>();
            List<tcMensagemRetornoLote> erros = Processa(e.LoteRps, emitidas);
            if (erros.Count > 0)
            {
                return new GerarNfseResposta { Item = new ListaMensagemRetornoLote { MensagemRetorno = erros.ToArray() } };
            }
            return new GerarNfseResposta { Item = new GerarNfseRespostaListaNfse { CompNfse = emitidas.ToArray() } };
        }

        ConsultarSituacaoLoteRpsResposta ConsultarSituacaoLoteRps(ConsultarSituacaoLoteRpsEnvio e)
        {
            Lote l = AchaLote(e.Prestador, e.Protocolo);
            // Only 1 (unknown protocol, or a protocol sent under another CNPJ), 3 (refused) or 4
            // (issued) come back. ABRASF also defines 2 for a lot received but not yet processed,
            // which this stub never reports.
            sbyte situacao = (sbyte)(l == null ? 1 : l.Erros.Count > 0 ? 3 : 4);
            resumo = " situação " + situacao;
            return new ConsultarSituacaoLoteRpsResposta { Items = l == null ? new object[] { situacao } : new object[] { l.NumeroLote, situacao } };
        }

        ConsultarLoteRpsResposta ConsultarLoteRps(ConsultarLoteRpsEnvio e)
        {
            Lote l = AchaLote(e.Prestador, e.Protocolo);
            if (l == null)
            {
                return new ConsultarLoteRpsResposta { Item = Lista("E86", "Número do protocolo informado não existe.", "Informe o protocolo recebido no envio do lote.") };
            }
            if (l.Erros.Count > 0)
            {
                return new ConsultarLoteRpsResposta { Item = new ListaMensagemRetornoLote { MensagemRetorno = l.Erros.ToArray() } };
            }
            return new ConsultarLoteRpsResposta { Item = new ConsultarLoteRpsRespostaListaNfse { CompNfse = l.Notas.ToArray() } };
        }

        ConsultarNfseRpsResposta ConsultarNfsePorRps(ConsultarNfseRpsEnvio e)
        {
            tcCompNfse n = PorRps(e.Prestador.Cnpj, e.IdentificacaoRps);
            return new ConsultarNfseRpsResposta { Item = (object)n ?? Lista("E4", "Esse RPS não foi enviado para a nossa base de dados.", "Envie o RPS em um lote.") };
        }

        ConsultarNfseResposta ConsultarNfse(ConsultarNfseEnvio e)
        {
            tcCompNfse n = PorNumero(e.Prestador.Cnpj, e.NumeroNfse);
            return new ConsultarNfseResposta { Item = n != null ? new ConsultarNfseRespostaListaNfse { CompNfse = n } : (object)NaoAchada() };
        }

        CancelarNfseResposta CancelarNfse(CancelarNfseEnvio e)
        {
            tcIdentificacaoNfse id = e.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            tcCompNfse n = PorNumero(id.Cnpj, id.Numero);
            if (n == null)
            {
                return new CancelarNfseResposta { Item = NaoAchada() };
            }
            if (n.NfseCancelamento != null)
            {
                return new CancelarNfseResposta { Item = Lista("E79", "Essa NFS-e já está cancelada.", "Confirme o número da NFS-e a cancelar.") };
            }
            n.NfseCancelamento = new tcCancelamentoNfse
            {
                Confirmacao = new tcConfirmacaoCancelamento
                {
                    Pedido = e.Pedido,
                    InfConfirmacaoCancelamento = new tcInfConfirmacaoCancelamento { Sucesso = true, DataHora = DateTime.Now }
                }
            };
            return new CancelarNfseResposta { Item = new RetCancelamento { NfseCancelamento = new[] { n.NfseCancelamento } } };
        }

        // Checks every RPS of the lot; issues a note for each only when none is refused.
        List<tcMensagemRetornoLote> Processa(tcLoteRps lote, List<tcCompNfse> emitidas)
        {
            // Each RPS is tested only for three things: a CNPJ matching the lot, a number and
            // series not already used, and a note that can be replaced. The ABRASF error list
            // covers many more rules, such as values, taxpayer data and dates, and this stub
            // checks none of them.
            List<tcMensagemRetornoLote> erros = new List<tcMensagemRetornoLote>();
            List<string> vistos = new List<string>();
            foreach (tcRps rps in lote.ListaRps)
            {
                tcInfRps r = rps.InfRps;
                string chave = r.Prestador.Cnpj + "|" + r.IdentificacaoRps.Numero + "|" + r.IdentificacaoRps.Serie;
                if (r.Prestador.Cnpj != lote.Cnpj)
                {
                    erros.Add(ErroLote(r, "E45", "CNPJ do prestador do RPS difere do CNPJ do lote."));
                }
                else if (vistos.Contains(chave) || PorRps(r.Prestador.Cnpj, r.IdentificacaoRps) != null)
                {
                    erros.Add(ErroLote(r, "E10", "RPS já informado."));
                }
                else if (r.RpsSubstituido != null && Substituivel(r) == null)
                {
                    erros.Add(ErroLote(r, "E5", "NFS-e a ser substituída não encontrada, já cancelada ou já substituída."));
                }
                vistos.Add(chave);
            }
            if (erros.Count == 0)
            {
                foreach (tcRps rps in lote.ListaRps)
                {
                    emitidas.Add(Emite(rps.InfRps));
                }
            }
            return erros;
        }

        tcCompNfse Emite(tcInfRps r)
        {
            tcDadosServico s = r.Servico;
            tcInfNfse inf = new tcInfNfse
            {
                Numero = DateTime.Now.Year + (++sequencia).ToString("D11"),
                CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(),
                DataEmissao = DateTime.Now,
                IdentificacaoRps = r.IdentificacaoRps,
                DataEmissaoRps = r.DataEmissao,
                NaturezaOperacao = r.NaturezaOperacao,
                RegimeEspecialTributacao = r.RegimeEspecialTributacao,
                RegimeEspecialTributacaoSpecified = r.RegimeEspecialTributacaoSpecified,
                OptanteSimplesNacional = r.OptanteSimplesNacional,
                IncentivadorCultural = r.IncentivadorCultural,
                Competencia = r.DataEmissao,
                Servico = s,
                PrestadorServico = new tcDadosPrestador
                {
                    IdentificacaoPrestador = r.Prestador,
                    Endereco = new tcEndereco { CodigoMunicipio = s.CodigoMunicipio, CodigoMunicipioSpecified = true, Uf = Uf(s.CodigoMunicipio) }
                },
                TomadorServico = r.Tomador,
                IntermediarioServico = r.IntermediarioServico,
                OrgaoGerador = new tcIdentificacaoOrgaoGerador { CodigoMunicipio = s.CodigoMunicipio, Uf = Uf(s.CodigoMunicipio) },
                ConstrucaoCivil = r.ConstrucaoCivil
            };
            if (r.RpsSubstituido != null)
            {
                tcCompNfse velha = Substituivel(r);
                inf.NfseSubstituida = velha.Nfse.InfNfse.Numero;
                velha.NfseSubstituicao = new tcSubstituicaoNfse { SubstituicaoNfse = new tcInfSubstituicaoNfse { NfseSubstituidora = inf.Numero } };
            }
            tcCompNfse nota = new tcCompNfse { Nfse = new tcNfse { InfNfse = inf } };
            notas.Add(nota);
            resumo += " NFS-e " + inf.Numero;
            return nota;
        }

        tcCompNfse Substituivel(tcInfRps r)
        {
            tcCompNfse n = PorRps(r.Prestador.Cnpj, r.RpsSubstituido);
            return n != null && n.NfseCancelamento == null && n.NfseSubstituicao == null ? n : null;
        }

        tcCompNfse PorRps(string cnpj, tcIdentificacaoRps id)
        {
            return notas.Find(n => n.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.Cnpj == cnpj
                && n.Nfse.InfNfse.IdentificacaoRps.Numero == id.Numero && n.Nfse.InfNfse.IdentificacaoRps.Serie == id.Serie);
        }

        tcCompNfse PorNumero(string cnpj, string numero)
        {
            return notas.Find(n => n.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.Cnpj == cnpj && n.Nfse.InfNfse.Numero == numero);
        }

        Lote AchaLote(tcIdentificacaoPrestador prestador, string protocolo)
        {
            Lote l;
            return lotes.TryGetValue(protocolo, out l) && l.Cnpj == prestador.Cnpj ? l : null;
        }

        ListaMensagemRetorno NaoAchada()
        {
            return Lista("E78", "Número da NFS-e inexistente na base de dados para esse prestador de serviço.", "Confirme o número da NFS-e e o CNPJ do prestador.");
        }

        ListaMensagemRetorno Lista(string codigo, string mensagem, string correcao)
        {
            resumo += " " + codigo;
            return new ListaMensagemRetorno { MensagemRetorno = new[] { new tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem, Correcao = correcao } } };
        }

        tcMensagemRetornoLote ErroLote(tcInfRps r, string codigo, string mensagem)
        {
            resumo += " RPS " + r.IdentificacaoRps.Numero + "/" + r.IdentificacaoRps.Serie + " " + codigo;
            return new tcMensagemRetornoLote { IdentificacaoRps = r.IdentificacaoRps, Codigo = codigo, Mensagem = mensagem };
        }

        // State of an IBGE city code, from its first two digits.
        static string Uf(int municipio)
        {
            const string ufs = "11RO12AC13AM14RR15PA16AP17TO21MA22PI23CE24RN25PB26PE27AL28SE29BA31MG32ES33RJ35SP41PR42SC43RS50MS51MT52GO53DF";
            int i = ufs.IndexOf((municipio / 100000).ToString());
            return i < 0 ? null : ufs.Substring(i + 2, 2);
        }
    }
}
