/*
 * Turns one stored service invoice into a filled report and sends it to a printer or to a PDF
 * file. CriaRelatorioNFSe loads the invoice by number and company, parses its XML, and binds each
 * section as a one-row data source of a ReportViewer, along with city, activity and service-item
 * descriptions. Imprimir renders that viewer to one EMF stream per page and prints the pages one
 * by one through PrintPage. Those methods share m_streams and m_currentPageIndex, so Dispose must
 * run afterwards to close the streams. GerarPDF renders the same viewer to a single PDF byte array
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using QUAVIREX.Lince;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using QUAVIREX.NFSe.Business;

namespace QUAVIREX.NFSe.Business
{
    public class RelatorioNFSe
    {
        /// <summary>
        /// Used only to write log messages when a printer is missing or building the report fails.
        /// </summary>
        private FuncaoAutomacao oFuncao;
        private Parametro oParam;
        private ClientEnvironment globalManager;

        public RelatorioNFSe(Parametro Parametro, ClientEnvironment clientEnvironment)
        {
            oParam = Parametro;
            globalManager = clientEnvironment;

            oFuncao = new FuncaoAutomacao(oParam, globalManager);
        }

        #region Imprimir RelatorioNFSe

        /// <summary>
        /// Index of the next page stream PrintPage will draw; Imprimir resets it to 0 before each
        /// print job.
        /// </summary>
        private int m_currentPageIndex;
        /// <summary>
        /// One stream per rendered page, filled by CreateStream during Export and closed by
        /// Dispose.
        /// </summary>
        private IList<Stream> m_streams;

        /// <summary>
        /// Callback handed to LocalReport.Render. Each call creates a file named name.extension
        /// relative to the current directory, overwriting any existing one, and keeps the stream
        /// open in m_streams so the page can be read back later.
        /// </summary>
        private Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            System.IO.Stream stream = new System.IO.FileStream(name + "." + fileNameExtension, System.IO.FileMode.Create);
            m_streams.Add(stream);
            return stream;
        }

        private void Export(LocalReport report)
        {
            // Image rendering with EMF output yields one metafile per page, on an 8.5 by 11 inch
            // sheet with equal margins on all sides.
            string deviceInfo = "<DeviceInfo>" +
              "  <OutputFormat>EMF</OutputFormat>" +
              "  <PageWidth>8.5in</PageWidth>" +
              "  <PageHeight>11in</PageHeight>" +
              "  <MarginTop>1.13740157in</MarginTop>" +
              "  <MarginLeft>1.13740157in</MarginLeft>" +
              "  <MarginRight>1.13740157in</MarginRight>" +
              "  <MarginBottom>1.13740157in</MarginBottom>" +
              "</DeviceInfo>";

            // Replaces any earlier list, so streams from a previous Export that Dispose did not
            // close are no longer tracked.
            m_streams = new List<Stream>();

            //Render the report
            Warning[] warnings;
            // Render calls CreateStream once per page in page order, so m_streams[i] holds page i.
            report.Render("Image", deviceInfo, CreateStream, out warnings);

            // Rewinding lets Metafile read each page from its start rather than from wherever
            // rendering left the stream.
            foreach (Stream stream in m_streams)
                stream.Position = 0;
        }

        /// <summary>
        /// Invoked by PrintDocument once per page. It draws the current metafile across the whole
        /// page bounds, then asks for another page while unread streams remain. For example, with 3
        /// streams the calls see indices 0, 1 and 2, and the third call sets HasMorePages to false.
        /// </summary>
        private void PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            using (Metafile pageImage = new Metafile(m_streams[m_currentPageIndex]))
                ev.Graphics.DrawImage(pageImage, ev.PageBounds);

            m_currentPageIndex++;
            ev.HasMorePages = (m_currentPageIndex < m_streams.Count);
        }

        private void Print()
        {
            // Nothing is printed when Export has not run or produced no pages.
            if (m_streams == null || m_streams.Count == 0)
                return;

            string impressora = oParam.nomeImpressora;

            System.Drawing.Printing.PrintDocument printDoc = new System.Drawing.Printing.PrintDocument();
            printDoc.PrinterSettings.PrinterName = impressora;
            // IsValid is false when no installed printer has the configured name; the job is then
            // only logged and nothing is printed.
            if (!printDoc.PrinterSettings.IsValid)
            {
                oFuncao.GravaLog("Impressora não encontrada: " + impressora);
            }
            else
            {
                printDoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(PrintPage);
                printDoc.Print();
            }

        }

        /// <summary>
        /// Order matters here. Export fills m_streams, the index reset makes printing start at the
        /// first page, and Print consumes the pages. The streams stay open until Dispose is called.
        /// </summary>
        public void Imprimir(ReportViewer rv)
        {
            LocalReport report = rv.LocalReport;
            Export(report);
            m_currentPageIndex = 0;
            Print();
        }

        #endregion

        /// <summary>
        /// Closes every page stream from the last Export and clears the list, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_streams != null)
            {
                foreach (Stream stream in m_streams)
                    stream.Close();
                m_streams = null;
            }
        }


        //Gerar PDF abaixo

        public void GerarPDF(ReportViewer rv, string arquivo)
        {
            LocalReport report = rv.LocalReport;

            // Renders the whole report in one pass to a PDF byte array, with the same page size
            // and margins as printing; the out values are required by Render but not used.
            string deviceInfo = "<DeviceInfo>" +
               "  <OutputFormat>PDF</OutputFormat>" +
               "  <PageWidth>8.5in</PageWidth>" +
               "  <PageHeight>11in</PageHeight>" +
               "  <MarginTop>1.13740157in</MarginTop>" +
               "  <MarginLeft>1.13740157in</MarginLeft>" +
               "  <MarginRight>1.13740157in</MarginRight>" +
               "  <MarginBottom>1.13740157in</MarginBottom>" +
               "</DeviceInfo>";

            Warning[] out_warnings;
            String[] out_streamids = null;
            String out_mimeType = null, out_encoding = null, out_filenameExtension = null;

            byte[] bytes = report.Render("PDF", deviceInfo,
                out out_mimeType, out out_encoding, out out_filenameExtension,
                out out_streamids, out out_warnings);

            // The path is plain concatenation, so pastaImpressao must end with a directory
            // separator; an existing file of that name is overwritten.
            File.WriteAllBytes(oParam.pastaImpressao + arquivo, bytes);
        }

        /// <summary>
        /// Builds a viewer for one invoice. When any step throws, it logs and returns null; this
        /// includes a missing invoice, unparsable XML or a null section, so callers must check for
        /// null.
        /// </summary>
        public ReportViewer CriaRelatorioNFSe(String NumeroNFSe)
        {
            try
            {

                ReportViewer rv = new ReportViewer();
                // The report definition and the logo are read from the application folder. The
                // logo goes in as a file URI parameter, which the report can load only because
                // external images are enabled below.
                rv.LocalReport.ReportPath = AppDomain.CurrentDomain.BaseDirectory + "\\Report1.rdlc";
                ReportParameter[] p1 = new ReportParameter[1];
                p1[0] = new ReportParameter("Logo", "file:\\\\" + AppDomain.CurrentDomain.BaseDirectory + "\\" + "logomarca.jpg");
                rv.LocalReport.SetParameters(p1);
                rv.LocalReport.EnableExternalImages = true;

                // The lookup key joins the invoice number and the company with a pipe; for
                // example, number 123 for company 1 gives "123|1".
                QUAVIREX.NFSe.ORMAP.NFSe oNFSe = (QUAVIREX.NFSe.ORMAP.NFSe)NFSeDAL.Instance.Find(NumeroNFSe + "|" + oParam.empresa, globalManager);

                // The stored XML is deserialized into the schema type, and its InfNfse holds every
                // section bound below.
                tcCompNfse oXMLNFSe = (tcCompNfse)NFSeServicos.CarregaXML_STR(oNFSe.xmlNFSe, typeof(tcCompNfse));

                tcInfNfse oInfNFSe = oXMLNFSe.Nfse.InfNfse;

                // Each data source needs a collection, so every section is wrapped as a
                // one-element list or array. The names passed to ReportDataSource must match the
                // dataset names in Report1.rdlc.
                ArrayList alInfNFSe = new ArrayList();
                alInfNFSe.Add(oInfNFSe);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcInfNFSe", alInfNFSe));

                tcIdentificacaoRps[] arrIdentificacaoRps = new tcIdentificacaoRps[1];
                arrIdentificacaoRps.SetValue(oInfNFSe.IdentificacaoRps, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcIdentificacaoRps", arrIdentificacaoRps));

                tcDadosConstrucaoCivil[] arrConstrucaoCivil = new tcDadosConstrucaoCivil[1];
                arrConstrucaoCivil.SetValue(oInfNFSe.ConstrucaoCivil, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcDadosConstrucaoCivil", arrConstrucaoCivil));

                tcIdentificacaoIntermediarioServico[] arrIntermediarioServico = new tcIdentificacaoIntermediarioServico[1];
                arrIntermediarioServico.SetValue(oInfNFSe.IntermediarioServico, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcIntermediarioServico", arrIntermediarioServico));

                tcIdentificacaoOrgaoGerador[] arrOrgaoGerador = new tcIdentificacaoOrgaoGerador[1];
                arrOrgaoGerador.SetValue(oInfNFSe.OrgaoGerador, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcIdentificacaoOrgaoGerador", arrOrgaoGerador));

                tcDadosPrestador[] arrPrestadorServico = new tcDadosPrestador[1];
                arrPrestadorServico.SetValue(oInfNFSe.PrestadorServico, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcPrestador", arrPrestadorServico));

                tcDadosServico[] arrServico = new tcDadosServico[1];
                arrServico.SetValue(oInfNFSe.Servico, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcServico", arrServico));

                tcDadosTomador[] arrTomadorServico = new tcDadosTomador[1];
                arrTomadorServico.SetValue(oInfNFSe.TomadorServico, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcTomador", arrTomadorServico));

                // The intermediary is optional, so its document number is read only when present;
                // otherwise the array keeps a single null element and the dataset still exists.
                tcCpfCnpj[] arrCpfCnpjIntermediario = new tcCpfCnpj[1];
                if (oInfNFSe.IntermediarioServico != null)
                {
                    arrCpfCnpjIntermediario.SetValue(oInfNFSe.IntermediarioServico.CpfCnpj, 0);
                }
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcIntermediarioServico_tcCpfCnpj", arrCpfCnpjIntermediario));

                // These nested reads are unguarded: a null provider, service or customer section
                // throws, and the whole method returns null.
                tcContato[] arrContatoPrestador = new tcContato[1];
                arrContatoPrestador.SetValue(oInfNFSe.PrestadorServico.Contato, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcPrestador_tcContato", arrContatoPrestador));

                tcEndereco[] arrEnderecoPrestador = new tcEndereco[1];
                arrEnderecoPrestador.SetValue(oInfNFSe.PrestadorServico.Endereco, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcPrestador_tcEndereco", arrEnderecoPrestador));

                tcIdentificacaoPrestador[] arrIdentificacaoPrestador = new tcIdentificacaoPrestador[1];
                arrIdentificacaoPrestador.SetValue(oInfNFSe.PrestadorServico.IdentificacaoPrestador, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcPrestador_tcIdentificacaoPrestador", arrIdentificacaoPrestador));

                tcValores[] arrValoresServico = new tcValores[1];
                arrValoresServico.SetValue(oInfNFSe.Servico.Valores, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcServico_tcValores", arrValoresServico));

                tcContato[] arrContatoTomador = new tcContato[1];
                arrContatoTomador.SetValue(oInfNFSe.TomadorServico.Contato, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcTomador_tcContato", arrContatoTomador));

                tcEndereco[] arrEnderecoTomador = new tcEndereco[1];
                arrEnderecoTomador.SetValue(oInfNFSe.TomadorServico.Endereco, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcTomador_tcEndereco", arrEnderecoTomador));

                tcCpfCnpj[] arrCpfCnpjTomador = new tcCpfCnpj[1];
                arrCpfCnpjTomador.SetValue(oInfNFSe.TomadorServico.IdentificacaoTomador.CpfCnpj, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcTomador_tcIdentificacaoTomador_tcCpfCnpj", arrCpfCnpjTomador));

                tcIdentificacaoTomador[] arrIdentificacaoTomador = new tcIdentificacaoTomador[1];
                arrIdentificacaoTomador.SetValue(oInfNFSe.TomadorServico.IdentificacaoTomador, 0);
                rv.LocalReport.DataSources.Add(new ReportDataSource("tcTomador_tcIdentificacaoTomador", arrIdentificacaoTomador));

                //codificando dados complementares
                DadosComplementaresRelatorio[] dadosComplementaresRelatorio = new DadosComplementaresRelatorio[1];
                // Extra display values that the XML does not hold are gathered into one flat row:
                // city names looked up from municipality codes, activity and service-item
                // descriptions, and enum descriptions.
                dadosComplementaresRelatorio[0] = new DadosComplementaresRelatorio();
                // A failed city lookup is not caught here, so it also makes the method return
                // null.
                dadosComplementaresRelatorio[0].municipioPrestador = ((Municipio)MunicipioDAL.Instance.Find(oInfNFSe.PrestadorServico.Endereco.CodigoMunicipio.ToString(), globalManager)).nomeMunicipio;
                dadosComplementaresRelatorio[0].municipioServico = ((Municipio)MunicipioDAL.Instance.Find(oInfNFSe.Servico.CodigoMunicipio.ToString(), globalManager)).nomeMunicipio;
                dadosComplementaresRelatorio[0].municipioTomador = ((Municipio)MunicipioDAL.Instance.Find(oInfNFSe.TomadorServico.Endereco.CodigoMunicipio.ToString(), globalManager)).nomeMunicipio;
                try
                {
                    // When a CNAE code is present, it is padded to seven digits as the lookup key,
                    // so 6201 becomes "0006201". Otherwise the municipal taxation code is used as
                    // the key in the same table.
                    if (oInfNFSe.Servico.CodigoCnaeSpecified)
                    {
                        dadosComplementaresRelatorio[0].descricaoCNAE = ((CNAE)CNAEDAL.Instance.Find(oInfNFSe.Servico.CodigoCnae.ToString("0000000"), globalManager)).descricao;
                    }
                    else
                    {
                        dadosComplementaresRelatorio[0].descricaoCNAE = ((CNAE)CNAEDAL.Instance.Find(oInfNFSe.Servico.CodigoTributacaoMunicipio, globalManager)).descricao;
                    }
                }
                catch (Exception)
                {
                    // Any failure in the description lookup only blanks the text, so the report
                    // still builds.
                    dadosComplementaresRelatorio[0].descricaoCNAE = "";
                }

                try
                {
                    dadosComplementaresRelatorio[0].descricaoItemListaServico = ((SubitemListaServico)SubitemListaServicoDAL.Instance.Find(oInfNFSe.Servico.ItemListaServico, globalManager)).descricao;
                }
                catch (Exception)
                {
                    // Same fallback as the CNAE description: any lookup failure leaves the text
                    // empty.
                    dadosComplementaresRelatorio[0].descricaoItemListaServico = "";
                }
                dadosComplementaresRelatorio[0].naturezaOperacao = NFSeUtils.ObterDescricao((TipoNaturezaOperacao)oInfNFSe.NaturezaOperacao);
                // The numeroNFSe setter splits this value into two parts.
                dadosComplementaresRelatorio[0].numeroNFSe = oInfNFSe.Numero;
                if (oInfNFSe.RegimeEspecialTributacaoSpecified)
                {
                    dadosComplementaresRelatorio[0].regimeEspecialTributacao = NFSeUtils.ObterDescricao((TipoRegimeEspecialTributacao)oInfNFSe.RegimeEspecialTributacao);
                }
                else
                {
                    // When no special regime is given, the description of Nenhum is shown.
                    dadosComplementaresRelatorio[0].regimeEspecialTributacao = NFSeUtils.ObterDescricao(TipoRegimeEspecialTributacao.Nenhum);
                }
                rv.LocalReport.DataSources.Add(new ReportDataSource("DadosComplementaresRelatorio", dadosComplementaresRelatorio));

                return rv;

            }
            catch (Exception ex)
            {
                // The logged text is the application folder followed directly by the error
                // message.
                oFuncao.GravaLog(AppDomain.CurrentDomain.BaseDirectory + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Flat row that feeds the DadosComplementaresRelatorio dataset. Every member is a plain stored
    /// string except numeroNFSe.
    /// </summary>
    public class DadosComplementaresRelatorio
    {
        private string _naturezaOperacao;
        private string _municipioServico;
        private string _municipioPrestador;
        private string _municipioTomador;
        /// <summary>
        /// Set only by the numeroNFSe setter and read only by its getter.
        /// </summary>
        private string _anoNFSe;
        private string _numeroNFSe;
        private string _regimeEspecialTributacao;
        private string _descricaoCNAE;
        private string _descricaoItemListaServico;

        public string naturezaOperacao
        {
            get
            {
                return this._naturezaOperacao;
            }
            set
            {
                this._naturezaOperacao = value;
            }
        }

        public string municipioServico
        {
            get
            {
                return this._municipioServico;
            }
            set
            {
                this._municipioServico = value;
            }
        }

        public string municipioPrestador
        {
            get
            {
                return this._municipioPrestador;
            }
            set
            {
                this._municipioPrestador = value;
            }
        }

        public string municipioTomador
        {
            get
            {
                return this._municipioTomador;
            }
            set
            {
                this._municipioTomador = value;
            }
        }

        /// <summary>
        /// The getter rebuilds the display form from the two parts split by the setter, joined by "
        /// / ".
        /// </summary>
        public string numeroNFSe
        {
            get
            {
                return this._anoNFSe + " / " + this._numeroNFSe;
            }
            set
            {
                // The setter puts the first four characters into _anoNFSe and strips leading
                // spaces and zeros from the rest. For example, "1234000567" gives "1234" and
                // "567", which reads back as "1234 / 567". A value shorter than four characters
                // throws, and an all-zero remainder leaves an empty number part.
                char[] trimChars = new char[] {' ','0'};
                
                this._anoNFSe = value.Substring(0,4);
                this._numeroNFSe = value.Substring(4).TrimStart(trimChars);
            }
        }

        public string regimeEspecialTributacao
        {
            get
            {
                return this._regimeEspecialTributacao;
            }
            set
            {
                this._regimeEspecialTributacao = value;
            }
        }

        public string descricaoCNAE
        {
            get
            {
                return this._descricaoCNAE;
            }
            set
            {
                this._descricaoCNAE = value;
            }
        }

        public string descricaoItemListaServico
        {
            get
            {
                return this._descricaoItemListaServico;
            }
            set
            {
                this._descricaoItemListaServico = value;
            }
        }
    }
}
