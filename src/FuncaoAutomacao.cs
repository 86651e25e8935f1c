/*
 * Runs one pass of the NFSe automation: RPS XML files found in the input folder are signed, packed
 * into a signed lote and recorded in the database, and every lote still marked NaoEnviado is sent
 * through the synchronous GerarNfse or the asynchronous RecepcionarLoteRps service. Asynchronous
 * lotes stay Processando until ConsultaSituacaoLote receives notes or errors. Returned notes are
 * stored, saved to the NFSe folder and reported through rRPS text files. The same pass prints new
 * notes, handles cancellation and .cmd command files, and refreshes substituted notes. Database
 * status fields and file-name prefixes (ass, ERRO, tmp-) decide what later steps and passes pick
 * up.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using QUAVIREX.Lince;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.Business.Comandos;
using QUAVIREX.NFSe.SchemasXML;
using Microsoft.Reporting.WinForms;

namespace QUAVIREX.NFSe.Business
{
    /// <summary>
    /// Holds the configuration (Parametro) and database environment that every step shares. Each
    /// query and save is filtered by oParam.empresa and goes through globalManager, so both must be
    /// set before any method runs.
    /// </summary>
    public class FuncaoAutomacao
    {
        private Parametro _param;
        private ClientEnvironment _globalManager;
        /// <summary>
        /// Written into the versao attribute of every lote envelope that CriaEnvelope builds, in
        /// both communication modes.
        /// </summary>
        private string versaoDados = "1.00";
        /// <summary>
        /// Schema file name, appended to oParam.pastaXSD when AssinaLote validates the temporary
        /// lote. A missing schema file is reported back as the status
        /// CaminhoDeSchemaXMLNaoEncontrado rather than thrown.
        /// </summary>
        private string NomeArquivoXSD = "nfse.xsd";

        /// <summary>
        /// MontaListaRPSXml fills both lists with the same file names. DoOnLoop only writes the
        /// Visualizar copy to the log file, while CriaEnvelope reads the Processar copy by index.
        /// </summary>
        public ArrayList ListaDeNotasVisualizar;
        public ArrayList ListaDeNotasProcessar;

        /// <summary>
        /// Starts with empty lists; DoOnLoop replaces them through MontaListaRPSXml at the start of
        /// every pass.
        /// </summary>
        public FuncaoAutomacao (Parametro oParametro, ClientEnvironment oGlobalManager)
        {
            oParam = oParametro;
            globalManager = oGlobalManager;
            ListaDeNotasProcessar = new ArrayList();
            ListaDeNotasVisualizar = new ArrayList();
        }
        
        public ClientEnvironment globalManager
        {
            get { return _globalManager; }
            set { _globalManager = value; }
        }

        public Parametro oParam
        {
            get { return _param;}
            set { _param = value;}
        }

        /// <summary>
        /// Performs one pass in a fixed order: collect RPS files, possibly build one new lote, send
        /// the NaoEnviado lotes, print, poll Processando lotes, then cancellations, substitutions
        /// and external commands. Steps that catch their own exceptions do not stop the pass. An
        /// exception that escapes a step, such as a failed cancellation file or a bad .cmd file,
        /// skips every later step until the next call. That exception is stored with GravaLog and
        /// appended to FileName; AddToFile receives canLog with every message.
        /// </summary>
        public void DoOnLoop(bool canLog, string FileName)
        {
            try
            {
                MontaListaRPSXml();
                  
                for (int i = 0; i < ListaDeNotasVisualizar.Count; i++)
                {
                    // Each queued RPS name is sent to the log file before any processing, so the
                    // log shows what the pass found even if building the lote fails later.
                    NFSeUtils.AddToFile(ListaDeNotasVisualizar[i].ToString(), canLog, FileName);
                }

                // A lote is built only when files are waiting and either the seconds elapsed in
                // the current hour are a multiple of tempoParaLote or the count reaches the batch
                // size of the preferred mode. Example: with tempoParaLote 300, a call at 10:05:00
                // gives 5*60+0 = 300 and 300 % 300 = 0, so even a single file is sent. At 10:05:01
                // the pass waits unless, say, 50 files meet a qtdeRPSPorLotesAssinc of 50. The
                // modulo is evaluated only when the list is not empty.
                if ((ListaDeNotasProcessar.Count > 0) &&
                (((System.DateTime.Now.Minute * 60) + System.DateTime.Now.Second) % oParam.tempoParaLote == 0
            || (ListaDeNotasProcessar.Count >= oParam.qtdeRPSPorLotesSinc && oParam.sincPrioritario)
            || (ListaDeNotasProcessar.Count >= oParam.qtdeRPSPorLotesAssinc && !oParam.sincPrioritario)))
                {
                    // Only one lote is built per pass, and it holds at most the configured size.
                    // Example: 120 waiting files with qtdeRPSPorLotesSinc 3 lead to
                    // CriaEnvelope(3, Sincrono), and the other 117 files stay in the folder for
                    // later passes. The mode chosen here is stored on the Lote row and decides
                    // which service EnviaEnvelope calls.
                    if (oParam.sincPrioritario)
                    {
                        NFSeUtils.AddToFile("antes - Envia Sinc", canLog, FileName);
                        TipoModoComunicacao tipo = TipoModoComunicacao.Sincrono;
                        if (ListaDeNotasProcessar.Count > oParam.qtdeRPSPorLotesSinc)
                            CriaEnvelope(oParam.qtdeRPSPorLotesSinc, tipo);
                        else
                            CriaEnvelope(ListaDeNotasProcessar.Count, tipo);
                        NFSeUtils.AddToFile("depois - Envia Sinc", canLog, FileName);
                    }
                    else
                    {
                        NFSeUtils.AddToFile("antes - Envia assinc", canLog, FileName);
                        TipoModoComunicacao tipo = TipoModoComunicacao.Assincrona;
                        if (ListaDeNotasProcessar.Count > oParam.qtdeRPSPorLotesAssinc)
                            CriaEnvelope(oParam.qtdeRPSPorLotesAssinc, tipo);
                        else
                            CriaEnvelope(ListaDeNotasProcessar.Count, tipo);
                        NFSeUtils.AddToFile("depois - Envia assinc", canLog, FileName);
                    }
                }

                // Sends every lote of this company that is still NaoEnviado. This covers the lote
                // just built, lotes reset by case 1 of ConsultaSituacaoLote, and lotes whose
                // earlier send stopped after erroEnvio was saved. Lotes aborted by a command have
                // left this state and are skipped.
                LoteQry vwLoteQry = new LoteQry();
                vwLoteQry.empresa = oParam.empresa;
                vwLoteQry.codigoSituacao = ((int)QUAVIREX.NFSe.ORMAP.TipoCodigoSituacaoLote.NaoEnviado).ToString();
                ArrayList NaoEnviados = LoteDAL.Instance.GetInstances(vwLoteQry, globalManager);
                foreach (Lote tbLote in NaoEnviados)
                {
                    EnviaEnvelope(tbLote);
                }
                NFSeUtils.AddToFile("Envia Nota", canLog, FileName);

                // New notes saved by EnviaEnvelope earlier in this pass are printed right away.
                // Both calls move each handled note to NotaProcessada so that it is not printed
                // again.
                if (oParam.impressaoAutomatica || oParam.geraPdfAutomatico)
                {
                    ImprimirNFSeRecebidas();
                    ReimprimirNFSe();
                    NFSeUtils.AddToFile("Imprime NFSe", canLog, FileName);
                }

                // Polls the asynchronous lotes that the sending step has just moved to
                // Processando, together with older ones that are still waiting.
                ProcessaLotesPendentes();
                NFSeUtils.AddToFile("Processa Lotes Pendentes", canLog, FileName);

                // BuscaArquivosCancelamentoNFSe throws on the first failed cancellation. The catch
                // below then receives it, and the substitution update and the external commands
                // are skipped for this pass.
                BuscaArquivosCancelamentoNFSe();
                NFSeUtils.AddToFile("Busca Cancelamento", canLog, FileName);

                // Runs after sending because a synchronous replacement marks the older note
                // NotaSubstituida without setting substituidaPor. This step fills that field from
                // the service.
                AtualizaXMLNotasSubstituidas();
                NFSeUtils.AddToFile("Atualiza Nota", canLog, FileName);

                // Runs last, so a reprint requested here is printed on the next pass. A lote that
                // EnviaEnvelope already moved out of NaoEnviado in this pass can no longer be
                // aborted.
                ProcessarComandosExternos();
            }

            catch (Exception e)
            {
                // GravaLog writes to the database. If that write also fails, the exception leaves
                // DoOnLoop and the file log line below is not written.
                this.GravaLog(e.Message);
                NFSeUtils.AddToFile(e.Message, canLog, FileName);
            }
        }

        /// <summary>
        /// Creates the input folder when it is missing, then handles each *.cmd file in the order
        /// GetFiles returns. ProcessarXMLComandoExterno rethrows every failure, so one bad command
        /// stops the remaining files in this call; those files stay in the folder and are tried
        /// again on the next pass.
        /// </summary>
        public void ProcessarComandosExternos()
        {
            DirectoryInfo di = null;
            if (!Directory.Exists(oParam.pastaEntrada))
            {
                di = Directory.CreateDirectory(oParam.pastaEntrada);
            }
            else
            {
                di = new DirectoryInfo(oParam.pastaEntrada);
            }

            if (di != null)
            {
                // Only bare names are passed on, and the handler joins them directly to
                // oParam.pastaEntrada, so that setting must end with a path separator.
                FileInfo[] FilesCommands = di.GetFiles("*.cmd");
                FileInfo oFile;
                for (int i = 0; i < FilesCommands.Length; i++)
                {
                    oFile = FilesCommands[i];
                    ProcessarXMLComandoExterno(oFile.Name);
                }
            }
        }

        /// <summary>
        /// Identifies the command by trying to deserialize the file first as AbortarEnvio and then
        /// as Reimprimir. The first type that loads wins, and a file that loads as neither is
        /// invalid. On any failure the file is renamed from name.cmd to name.ERROcmd, replacing an
        /// older copy, so it loses the .cmd extension that the scan looks for. The error is then
        /// rethrown with the file name. On success the finally block deletes the processed file;
        /// after a rename nothing is left there to delete.
        /// </summary>
        private void ProcessarXMLComandoExterno(string arquivo)
        {
            bool isAbortarEnvio = false, isReimpressao = false;
            AbortarEnvio oAbortarEnvio = null;
            Reimprimir oReimprimir = null;

            try
            {
                #region Identifica o comando
                try
                {
                    oAbortarEnvio = (AbortarEnvio)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + arquivo, typeof(AbortarEnvio));
                    isAbortarEnvio = true;
                }
                catch
                {
                    try
                    {
                        oReimprimir = (Reimprimir)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + arquivo, typeof(Reimprimir));
                        isReimpressao = true;
                    }
                    catch
                    {
                        throw new Exception("XML inválido.");
                    }
                }

                #endregion
                #region Processa os comandos

                // A reprint only flags the note: it moves to ReimpressaoPendente, and
                // ReimprimirNFSe prints or exports it on a later pass. Only the first match for
                // the number is used. Cancelled or substituted notes are refused with an
                // exception, which renames the command file to .ERROcmd.
                if (isReimpressao)
                {
                    NFSeQry qry = new NFSeQry();
                    if (String.IsNullOrEmpty(oReimprimir.NumeroNfse)) throw new Exception("Número de NFse não definido.");
                    qry.empresa = oParam.empresa;
                    qry.numeroNFSe = oReimprimir.NumeroNfse;
                    ArrayList alNFSe = NFSeDAL.Instance.GetInstances(qry, globalManager);
                    if (alNFSe.Count > 0)
                    {
                        QUAVIREX.NFSe.ORMAP.NFSe oNfse = (QUAVIREX.NFSe.ORMAP.NFSe)alNFSe[0];
                        // Se a nota estiver cancelada ou substituída, não permite reimprimir
                        if (oNfse.codigoSituacao == TipoCodigoSituacaoNFSe.NotaCancelada || 
                            oNfse.codigoSituacao == TipoCodigoSituacaoNFSe.NotaSubstituida)
                            throw new Exception("Não é permitido imprimir notas canceladas ou substituídas.");

                        // prepara a NF para ser reimpessa pela rotina
                        oNfse.codigoSituacao = TipoCodigoSituacaoNFSe.ReimpressaoPendente;
                        oNfse.Save(globalManager);
                    }
                    else
                    {
                        throw new Exception("Reimpressão - NFSe não encontrada.");
                    }
                }
                else if (isAbortarEnvio)
                {
                    // Abort looks for the lote number only among this company's NaoEnviado lotes.
                    // A lote that is already sent, Processando or finished is reported as not
                    // found, and the command file is renamed to .ERROcmd.
                    LoteQry qry = new LoteQry();
                    qry.empresa = oParam.empresa;
                    qry.codigoSituacao = ((int)TipoCodigoSituacaoLote.NaoEnviado).ToString();
                    qry.numeroLote = oAbortarEnvio.LoteNum.ToString();
                    ArrayList alLote = LoteDAL.Instance.GetInstances(qry, globalManager);
                    if (alLote.Count > 0)
                    {
                        AbortarEnvio(((Lote)alLote[0]));
                    }
                    else
                    {
                        throw new Exception("Aborto de envio - Lote com status 'não enviado' não encontrado.");
                    }
                }


                #endregion
            }
            catch (Exception e)
            {
                if (File.Exists(oParam.pastaEntrada + arquivo))
                {
                    // Substring drops the four characters of .cmd, so abc.cmd becomes abc.ERROcmd.
                    // An existing file with that name is deleted first because File.Move does not
                    // overwrite.
                    if (File.Exists(oParam.pastaEntrada + arquivo.Substring(0, arquivo.Length - 4) + ".ERROcmd"))
                    {
                        File.Delete(oParam.pastaEntrada + arquivo.Substring(0, arquivo.Length - 4) + ".ERROcmd");
                    }
                    File.Move(oParam.pastaEntrada + arquivo, oParam.pastaEntrada + arquivo.Substring(0, arquivo.Length - 4) + ".ERROcmd");
                }
                throw new Exception("Comando externo (" + arquivo + "): " + e.Message);
            }
            finally
            {
                if (File.Exists(oParam.pastaEntrada + arquivo))
                {
                    File.Delete(oParam.pastaEntrada + arquivo);
                }
            }
        }

        /// <summary>
        /// Replaces both lists with new instances on each call, so names from an earlier pass never
        /// linger. Only names exactly 27 characters long are kept: 3 for RPS, 15 for the number, 5
        /// for the series and 4 for .xml. Signed copies (assRPS...) and error copies
        /// (ERRO..._RPS...) do not start with RPS, so the pattern never queues them again.
        /// </summary>
        public void MontaListaRPSXml()
        {
            DirectoryInfo di = null;

            ListaDeNotasVisualizar = new ArrayList();
            ListaDeNotasProcessar = new ArrayList();

            if (!Directory.Exists(oParam.pastaEntrada))
            {
                di = Directory.CreateDirectory(oParam.pastaEntrada);
            }
            else
            {
                di = new DirectoryInfo(oParam.pastaEntrada);
            }

            if (di != null)
            {
                FileInfo[] arquivosRPS = di.GetFiles("RPS*.xml");
                foreach (FileInfo oFile in arquivosRPS)
                {
                    //RPSxxxxxxxxxxxxxxx.xml
                    if (oFile.Name.Length == 27)
                    {
                        // Rebuilds the name with an uppercase RPS prefix and the remaining 24
                        // characters. Example: RPS000000000001234000A1.xml stays as it is, and
                        // CriaEnvelope later strips RPS and .xml to get the 20-character key
                        // 000000000001234000A1.
                        string nomeArquivo = "RPS" + oFile.Name.Substring(3);
                        ListaDeNotasVisualizar.Add(nomeArquivo);
                        ListaDeNotasProcessar.Add(nomeArquivo);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one lote from the first QtdeRPSLote names in ListaDeNotasProcessar. Each RPS is
        /// re-saved, signed, read back, checked against its file name and added to the envelope.
        /// After each addition the whole envelope is signed and schema-validated as a temporary
        /// file, so a bad RPS is rejected on its own. Every RPS handled gets a row holding its
        /// signed XML or its error copy. The lote row is saved as NaoEnviado only if at least one
        /// RPS was accepted and the final signing returned 0; otherwise it is saved as
        /// FalhaValidacao.
        /// </summary>
        public void CriaEnvelope(int QtdeRPSLote, TipoModoComunicacao Modo)
        {
          int iNumeroDoLote;
          int i, j;
          string tmpLote, arquivoRPS, DescricaoErro;
          // Used to drop leading zeros and spaces from the fixed-width parts of the key. Example:
          // 000000000001234 becomes 1234 and 000A1 becomes A1. These trimmed values must equal
          // Numero and Serie inside the signed XML.
          char[] trimChars = new char[] { ' ', '0' };
          TipoCodigoSituacaoRPS codigoSituacaoRPS;
          RPS tbRPS;
          Lote tbLote;
          LoteQry qryLote;
          RPSQry qryRPS;
          // Receives the code that AssinaLote returns for the temporary lote. It is cast straight
          // to TipoCodigoSituacaoRPS, so lote signing codes and RPS status codes share one
          // numbering.
          int CodigoDoResultado = 0;
          // Set as soon as an RPS passes signing and validation, before the size check, and never
          // cleared afterwards. It selects which of the two branches after the loop saves the lote
          // row.
          bool recibosCriados = false;
          XmlDocument xmlArq = new XmlDocument();
          tcRps tcRPS = null;
          EnviarLoteRpsEnvio xmlEnvio = new EnviarLoteRpsEnvio();
          GerarNfseEnvio oGerarNfseEnvio = new GerarNfseEnvio();

          try
          {
              #region Inicialização
              CodigoDoResultado = 0; //Status
              recibosCriados = false; //Flag
              qryLote = new LoteQry(); //Objeto da Qry de Lotes
              qryRPS = new RPSQry(); //Objeto da Qry de RPSs
              qryLote.empresa = oParam.empresa; //Filtro do Objeto de Lotes
              qryRPS.empresa = oParam.empresa; //Filtro do Objeto de RPSs

              // The number returned here becomes this lote's number, its Id suffix and the lote-N
              // file names. A lote row with this number is saved at the end both when some RPS
              // were accepted and when all were rejected.
              iNumeroDoLote = LoteDAL.Instance.GetMax(qryLote, globalManager); //Consulta número do próximo lote                        
              // Temporary working name. AssinaLote signs tmp-lote-N.xml into tmp-ass-lote-N.xml,
              // so lote 57 uses tmp-lote-57.xml and tmp-ass-lote-57.xml. Both temporary files are
              // deleted again during the handling of each RPS.
              tmpLote = "lote-" + iNumeroDoLote + ".xml"; //Nome do arquivo de Lote Temporário (Ainda não Assinado)
              #endregion

              #region Criação do envelope do Lote
              xmlEnvio = new EnviarLoteRpsEnvio();
              oGerarNfseEnvio = new GerarNfseEnvio();

              // Asynchronous lotes use EnviarLoteRpsEnvio with 50 slots, and synchronous ones use
              // GerarNfseEnvio with 3 slots. Only the envelope of the chosen mode is filled and
              // saved. QtdeRPSLote comes from the per-mode batch size, and accepted RPS are placed
              // into these slots through j.
              if (Modo == TipoModoComunicacao.Assincrona)
              {
                  xmlEnvio.LoteRps = new tcLoteRps();
                  xmlEnvio.LoteRps.NumeroLote = iNumeroDoLote.ToString(); //Número na ordem da tabela LOTE
                  xmlEnvio.LoteRps.ListaRps = new tcRps[50]; //Inicialização necessária para o atributo lista
                  // The Id is the company value followed by the lote number; for example empresa
                  // 111 and lote 57 give 11157.
                  xmlEnvio.LoteRps.Id = oParam.empresa + iNumeroDoLote.ToString();
                  xmlEnvio.LoteRps.Cnpj = oParam.empresa;
                  xmlEnvio.LoteRps.InscricaoMunicipal = oParam.iMunicipal;
                  xmlEnvio.LoteRps.versao = versaoDados;
              }
              else
              {
                  oGerarNfseEnvio.LoteRps = new tcLoteRps3();
                  oGerarNfseEnvio.LoteRps.NumeroLote = iNumeroDoLote.ToString(); //Número na ordem da tabela LOTE
                  oGerarNfseEnvio.LoteRps.ListaRps = new tcRps[3]; //Inicialização necessária para o atributo lista
                  oGerarNfseEnvio.LoteRps.Id = oParam.empresa + iNumeroDoLote.ToString();
                  oGerarNfseEnvio.LoteRps.Cnpj = oParam.empresa;
                  oGerarNfseEnvio.LoteRps.InscricaoMunicipal = oParam.iMunicipal;
                  oGerarNfseEnvio.LoteRps.versao = versaoDados;
              }
              #endregion

              // j counts the accepted RPS and is the next free slot. Rejected RPS do not advance
              // it, so accepted ones stay packed at the front of ListaRps. After each iteration
              // QuantidadeRps equals j.
              j = 0; //Contador de RPSs - máximo de 50 por lote definido nas configurações

              //********************Começa loop de criação dos RPSs para serem incluídos no envelope ******************
              for (i = 0; i < QtdeRPSLote; i++)
              {
                  //Recupera a chave que corresponde aos dados do RPS
                  arquivoRPS = ListaDeNotasProcessar[i].ToString();
                  // Removing RPS and .xml leaves the 20-character key: characters 0 to 14 are the
                  // number and 15 to 19 the series. The same key is passed to
                  // ConfirmaRecebimentoRPS after the row is saved.
                  string sChave = arquivoRPS.Replace("RPS", "").Replace(".xml", "");
                  //Inicializa variáveis de controle de novo RPS
                  DescricaoErro = ""; //Descrição do erro
                  codigoSituacaoRPS = TipoCodigoSituacaoRPS.Pronto; //Código do erro
                  //Criação de um objeto RPS de ORMAP
                  tbRPS = new RPS();
                  tbRPS.numeroRPS = sChave.Substring(0, 15).TrimStart(trimChars);
                  tbRPS.serieRPS = sChave.Substring(15, 5).TrimStart(trimChars);
                  tbRPS.empresa = oParam.empresa;
                  tbRPS.numeroLote = iNumeroDoLote;
                  tbRPS.errosValidacaoXML = DescricaoErro;
                  tbRPS.codigoSituacao = codigoSituacaoRPS;

                  //Carrega o XML do arquivo do RPS
                  #region Carrega o XML do arquivo do RPS
                  try
                  {
                      // Deserializing into tcRps tests that the file parses as an RPS. On failure
                      // the original is moved to ERRO{code}_name, replacing an older copy, and the
                      // else branch further down reads that copy into xmlRPS.
                      tcRPS = (tcRps)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + arquivoRPS, typeof(tcRps));
                  }
                  catch
                  {
                      //Caso haja alguma exceção, o status do RPS vira falha
                      codigoSituacaoRPS = TipoCodigoSituacaoRPS.FalhaNoSchemaXML;
                      //Se ainda existir o arquivo guarda o nome dele para colocar em um backup
                      if (File.Exists(oParam.pastaEntrada + arquivoRPS))
                      {
                          if (File.Exists(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS))
                          {
                              File.Delete(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                          }
                          File.Move(oParam.pastaEntrada + arquivoRPS,
                              oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                      }
                  }
                  #endregion

                  // The file is rewritten from the deserialized object before signing, so the
                  // signed copy is produced from the serializer's output rather than the original
                  // text.
                  if (codigoSituacaoRPS == TipoCodigoSituacaoRPS.Pronto)
                  {
                      //Salva a estrutura XML convertida de um arquivo de RPS
                      NFSeServicos.SalvaXML(oParam.pastaEntrada + arquivoRPS, tcRPS);
                      //Assina o XML criado
                      AssinaRPS(arquivoRPS, ref codigoSituacaoRPS, ref DescricaoErro);

                      if (codigoSituacaoRPS == TipoCodigoSituacaoRPS.Pronto)
                      {
                          tcRps oRPSLido = null;
                          //Carrega o XML Assinado
                          try
                          {
                              // The signed copy is read back and checked, so the envelope receives
                              // exactly the content that was signed.
                              oRPSLido = (tcRps)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + "ass" + arquivoRPS, typeof(tcRps));
                          }
                          catch
                          {
                              codigoSituacaoRPS = TipoCodigoSituacaoRPS.FalhaNoSchemaXML; //Erro
                              if (File.Exists(oParam.pastaEntrada + arquivoRPS))
                              {
                                  File.Move(oParam.pastaEntrada + arquivoRPS,
                                      oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                              }
                          }

                          if (codigoSituacaoRPS == TipoCodigoSituacaoRPS.Pronto)
                          {
                              //Verifica integridade do arquivo XML
                              if (oRPSLido.InfRps == null ||
                                  tbRPS.numeroRPS != oRPSLido.InfRps.IdentificacaoRps.Numero || tbRPS.serieRPS != oRPSLido.InfRps.IdentificacaoRps.Serie)
                              {
                                  codigoSituacaoRPS = TipoCodigoSituacaoRPS.NumeroDoRpsNaoCondizComOConteudo; //Erro
                              }
                              else
                              {
                                  // The signed RPS goes into slot j, and the whole envelope,
                                  // including the RPS accepted earlier, is saved to
                                  // tmp-lote-N.xml. AssinaLote can then sign and validate the lote
                                  // as it would be with this RPS added.
                                  if (Modo == TipoModoComunicacao.Assincrona)
                                  {
                                      //Adiciona o RPS assinado do lote na estrutura do XML
                                      xmlEnvio.LoteRps.ListaRps.SetValue(oRPSLido, j);
                                      xmlEnvio.LoteRps.QuantidadeRps = j + 1;

                                      NFSeServicos.SalvaXML(oParam.pastaSaida + "tmp-" + tmpLote, xmlEnvio);
                                  }
                                  else
                                  {
                                      //Adiciona o RPS assinado do lote na estrutura do XML
                                      oGerarNfseEnvio.LoteRps.ListaRps.SetValue(oRPSLido, j);
                                      oGerarNfseEnvio.LoteRps.QuantidadeRps = j + 1;

                                      NFSeServicos.SalvaXML(oParam.pastaSaida + "tmp-" + tmpLote, oGerarNfseEnvio);
                                  }

                                  // The code from AssinaLote becomes this RPS's status, so a
                                  // signing or schema error in the temporary lote is charged to
                                  // the RPS just added. The unsigned temporary file is deleted
                                  // whatever the outcome, and the signed tmp-ass copy is left for
                                  // the size check below.
                                  AssinaLote("tmp-" + tmpLote, ref CodigoDoResultado, ref DescricaoErro);
                                  codigoSituacaoRPS = (TipoCodigoSituacaoRPS)CodigoDoResultado;
                                  if (File.Exists(oParam.pastaSaida + "tmp-" + tmpLote))
                                  {
                                      File.Delete(oParam.pastaSaida + "tmp-" + tmpLote);
                                  }
                              }
                          }

                          if (codigoSituacaoRPS == TipoCodigoSituacaoRPS.Pronto)
                          {
                              recibosCriados = true;
                              // Checks the size of the signed temporary lote; with tamMaximoLoteKB
                              // 500 the limit is 500 * 1024 = 512000 bytes. GetFileSize returns -1
                              // for a missing file, so a missing file never counts as too large.
                              // When the limit is exceeded, the RPS is taken out of slot j and its
                              // signed copy deleted. The loop then ends before Save, so no row is
                              // written for that RPS. Its original file, and every later name in
                              // the list, stays in the folder for a later lote.
                              if ((GetFileSize(oParam.pastaSaida + "tmp-ass-" + tmpLote)) > (oParam.tamMaximoLoteKB * 1024))
                              {
                                  File.Delete(oParam.pastaEntrada + "ass" + arquivoRPS);
                                  if (Modo == TipoModoComunicacao.Assincrona)
                                  {
                                      xmlEnvio.LoteRps.ListaRps.SetValue(null, j);
                                      xmlEnvio.LoteRps.QuantidadeRps = j;
                                  }
                                  else
                                  {
                                      oGerarNfseEnvio.LoteRps.ListaRps.SetValue(null, j);
                                      oGerarNfseEnvio.LoteRps.QuantidadeRps = j;
                                  }
                                  tbRPS = null;

                                  if (File.Exists(oParam.pastaSaida + "tmp-ass-" + tmpLote))
                                  {
                                      File.Delete(oParam.pastaSaida + "tmp-ass-" + tmpLote);
                                  }

                                  break; //Sai do loop
                              }

                              if (File.Exists(oParam.pastaSaida + "tmp-ass-" + tmpLote))
                              {
                                  File.Delete(oParam.pastaSaida + "tmp-ass-" + tmpLote);
                              }
                              // The original is deleted only when its signed copy exists, and only
                              // after the size check. The signed assRPS file stays in the input
                              // folder, and its content becomes the row's xmlRPS.
                              if (File.Exists(oParam.pastaEntrada + "ass" + arquivoRPS))
                              {
                                  File.Delete(oParam.pastaEntrada + arquivoRPS);
                              }

                              tbRPS.errosValidacaoXML = null;
                              //Carrega o RPS assinado do lote
                              xmlArq.Load(oParam.pastaEntrada + "ass" + arquivoRPS);
                              tbRPS.xmlRPS = xmlArq.OuterXml;
                              tbRPS.numeroLote = iNumeroDoLote;
                              j++;
                          }
                          else
                          {
                              // Rejected RPS: the original is moved to ERRO{code}_name, replacing
                              // an older copy, unless an earlier step already moved it. That copy
                              // is then stored in xmlRPS, and slot j is cleared so that the
                              // envelope keeps only accepted RPS.
                              if (File.Exists(oParam.pastaEntrada + arquivoRPS))
                              {
                                  if (File.Exists(oParam.pastaEntrada + "ERRO" +
                                      ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS))
                                  {
                                      File.Delete(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                                  }

                                  File.Move(oParam.pastaEntrada + arquivoRPS,
                                      oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                              }
                              // Schema failures are loaded through XmlDocument, which requires
                              // well-formed XML. Error copies for other codes are read as plain
                              // text, so their content is stored unchanged.
                              if (codigoSituacaoRPS == TipoCodigoSituacaoRPS.FalhaNoSchemaXML)
                              {
                                  xmlArq.Load(oParam.pastaEntrada + "ERRO" + (int)TipoCodigoSituacaoRPS.FalhaNoSchemaXML + "_" + arquivoRPS);
                                  tbRPS.xmlRPS = xmlArq.OuterXml;
                              }
                              else
                              {
                                  StreamReader sr = File.OpenText(oParam.pastaEntrada + "ERRO" +
                                  ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                                  tbRPS.xmlRPS = sr.ReadToEnd();
                                  sr.Close();
                              }

                              if (Modo == TipoModoComunicacao.Assincrona)
                              {
                                  xmlEnvio.LoteRps.ListaRps.SetValue(null, j);
                                  xmlEnvio.LoteRps.QuantidadeRps = j;
                              }
                              else
                              {
                                  oGerarNfseEnvio.LoteRps.ListaRps.SetValue(null, j);
                                  oGerarNfseEnvio.LoteRps.QuantidadeRps = j;
                              }
                          }
                      }
                      else
                      {
                          // Signing did not return Pronto. RpsJaEnviado leaves the original in
                          // place, so it is read under its own name; any other code had the file
                          // moved to its ERRO copy by AssinaRPS, and that copy is read instead.
                          StreamReader sr = File.OpenText(oParam.pastaEntrada + (codigoSituacaoRPS == TipoCodigoSituacaoRPS.RpsJaEnviado ? "" : "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_") + arquivoRPS);
                          tbRPS.xmlRPS = sr.ReadToEnd();
                          sr.Close();
                      }
                  }
                  else
                  {
                      // Reached when the RPS file did not deserialize; its content is read back
                      // from the ERRO copy made in the catch above.
                      StreamReader sr = File.OpenText(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacaoRPS).ToString() + "_" + arquivoRPS);
                      tbRPS.xmlRPS = sr.ReadToEnd();
                      sr.Close();
                  }

                  // Every RPS that reaches this point gets a row with its final status and error
                  // text. Its number, series, company and lote are the parts that EnviaEnvelope
                  // and ConsultaSituacaoLote later join as numero|serie|empresa|lote for
                  // RPSDAL.Find.
                  tbRPS.errosValidacaoXML = DescricaoErro;
                  tbRPS.codigoSituacao = codigoSituacaoRPS;
                  tbRPS.Save(globalManager);

                  try
                  {
                      // The receipt confirmation receives the full 20-character key. A failure is
                      // only logged; it does not undo the saved row or stop the loop.
                      MMCustom.MMUtils.ConfirmaRecebimentoRPS(sChave);
                  }
                  catch (Exception e)
                  {
                      this.GravaLog(e.Message);
                  }
              }

              // Saves the final envelope as lote-N.xml and signs it into lote-N-ass.xml. A return
              // of 0 makes the lote NaoEnviado, and EnviaEnvelope later loads lote-N-ass.xml to
              // send it. Any other code makes it FalhaValidacao, and the unsigned XML is stored
              // instead. The unsigned file is then deleted, while the signed one stays on disk.
              if (recibosCriados)
              {
                  if (Modo == TipoModoComunicacao.Assincrona)
                  {
                      NFSeServicos.SalvaXML(oParam.pastaSaida + "lote-" + iNumeroDoLote + ".xml", xmlEnvio);
                  }
                  else
                  {
                      NFSeServicos.SalvaXML(oParam.pastaSaida + "lote-" + iNumeroDoLote + ".xml", oGerarNfseEnvio);
                  }
                  int codigoAssinaturaLote = NFSeUtils.AssinaXML(oParam.certificado, oParam.pastaSaida + "lote-" + iNumeroDoLote + ".xml", "LoteRps", ".xml", "-ass.xml", oParam.usaWService);
                  tbLote = new Lote();
                  tbLote.numeroLote = iNumeroDoLote;
                  tbLote.empresa = oParam.empresa;
                  tbLote.modoComunicacao = Modo;
                  tbLote.codigoSituacao = codigoAssinaturaLote == 0 ? TipoCodigoSituacaoLote.NaoEnviado : TipoCodigoSituacaoLote.FalhaValidacao;
                  tbLote.errosValidacaoXML = "";
                  tbLote.xmlRetorno = "";
                  tbLote.protocolo = "";

                  xmlArq.Load(oParam.pastaSaida + "lote-" + iNumeroDoLote + (codigoAssinaturaLote == 0 ? "-ass.xml" : ".xml"));

                  File.Delete(oParam.pastaSaida + "lote-" + iNumeroDoLote + ".xml");
              
                  tbLote.xmlLote = xmlArq.OuterXml;
                  tbLote.Save(globalManager);
              }
              else
              {
                  // No RPS was accepted. The lote row is still written, as FalhaValidacao with
                  // empty XML. The rejected RPS rows saved above carry this same lote number.
                  tbLote = new Lote();
                  tbLote.numeroLote = iNumeroDoLote;
                  tbLote.empresa = oParam.empresa;
                  tbLote.modoComunicacao = Modo;
                  tbLote.errosValidacaoXML = "";
                  tbLote.codigoSituacao = TipoCodigoSituacaoLote.FalhaValidacao;
                  tbLote.xmlRetorno = "";
                  tbLote.protocolo = "";
                  tbLote.xmlLote = "";
                  tbLote.Save(globalManager);
              }
          }
          catch (Exception e)
          {
              this.GravaLog(e.Message);
          }
        }

        /// <summary>
        /// Signs the InfRps element of one RPS file in pastaEntrada. The \RPS and \assRPS arguments
        /// pair with the later read of ass plus the name, so pastaEntrada is expected to end with a
        /// backslash. The returned code is cast to TipoCodigoSituacaoRPS. Pronto and RpsJaEnviado
        /// leave the original in place, and any other code moves it to ERRO{code}_name. An
        /// exception sets FalhaNaAssinatura with the message, removes any signed copy and moves the
        /// original to its ERRO copy.
        /// </summary>
        private void AssinaRPS(string RPSStr, ref TipoCodigoSituacaoRPS codigoSituacao, ref string DescricaoErro)
        {
            try
            {
                int CodigoDoResultado = NFSeUtils.AssinaXML(oParam.certificado, oParam.pastaEntrada + RPSStr, "InfRps", "\\RPS", "\\assRPS", oParam.usaWService);

                codigoSituacao = (TipoCodigoSituacaoRPS)CodigoDoResultado;
                if (codigoSituacao != TipoCodigoSituacaoRPS.Pronto && codigoSituacao != TipoCodigoSituacaoRPS.RpsJaEnviado)
                {
                    if (File.Exists(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacao).ToString() + "_" + RPSStr))
                    {
                        File.Delete(oParam.pastaEntrada + "ERRO" + ((int)codigoSituacao).ToString() + "_" + RPSStr);
                    }

                    File.Move(oParam.pastaEntrada + RPSStr,
                        oParam.pastaEntrada + "ERRO" + ((int)codigoSituacao).ToString() + "_" + RPSStr);
                }
            }
            catch (Exception e)
            {
                codigoSituacao = TipoCodigoSituacaoRPS.FalhaNaAssinatura;
                DescricaoErro = "Exceção - " + e.Message;
                if (File.Exists(oParam.pastaEntrada + "ERRO" + (int)TipoCodigoSituacaoRPS.FalhaNaAssinatura + "_" + RPSStr))
                    File.Delete(oParam.pastaEntrada + "ERRO" + (int)TipoCodigoSituacaoRPS.FalhaNaAssinatura + "_" + RPSStr);
                if (File.Exists(oParam.pastaEntrada + "ass" + RPSStr))
                    File.Delete(oParam.pastaEntrada + "ass" + RPSStr);
                if (File.Exists(oParam.pastaEntrada + RPSStr))
                    File.Move(oParam.pastaEntrada + RPSStr, oParam.pastaEntrada + "ERRO" + (int)TipoCodigoSituacaoRPS.FalhaNaAssinatura + "_" + RPSStr);
            }
        }

        /// <summary>
        /// Signs the LoteRps element of the temporary lote; the signed copy is later looked for as
        /// tmp-ass-lote-N.xml. The unsigned temporary file is validated against pastaXSD plus
        /// nfse.xsd only when signing returned Pronto. An empty validation result keeps Pronto, the
        /// literal NotFound means the schema path is missing, and any other text is stored as the
        /// error list with FalhaNoSchemaXML. Exceptions become FalhaNaAssinatura with the message.
        /// </summary>
        private void AssinaLote(string LoteStr, ref int CodigoDoResultado, ref string DescricaoErros)
        {
            try
            {
                CodigoDoResultado = NFSeUtils.AssinaXML(oParam.certificado, oParam.pastaSaida + LoteStr, "LoteRps", "lote-", "ass-lote-", oParam.usaWService);

                if (CodigoDoResultado == (int)TipoCodigoSituacaoRPS.Pronto)
                {
                  string ErrosValidacao = NFSeUtils.ValidacaoXML(oParam.pastaSaida+LoteStr, oParam.pastaXSD + NomeArquivoXSD);
                  
                  if (ErrosValidacao != string.Empty && ErrosValidacao != "NotFound")
                  {
                    CodigoDoResultado = (int)TipoCodigoSituacaoRPS.FalhaNoSchemaXML;
                    DescricaoErros = ErrosValidacao;
                  }
                  else if (ErrosValidacao == "NotFound")
                  {
                    CodigoDoResultado = (int)TipoCodigoSituacaoRPS.CaminhoDeSchemaXMLNaoEncontrado;
                  }
                }
            }
            catch (Exception e)
            {
                CodigoDoResultado = (int)TipoCodigoSituacaoRPS.FalhaNaAssinatura;
                DescricaoErros = "Exceção - " + e.Message;
          }
        }

        /// <summary>
        /// Signs InfPedidoCancelamento. The name arguments are the file name without .xml and the
        /// same name with an ass prefix; for example CancelaNFSe123.xml gives CancelaNFSe123 and
        /// assCancelaNFSe123, which matches the later read of ass plus the name in CancelaNFSe. A
        /// code of 0 means success. Any other code moves the request to ERRO{code}_name, outside
        /// the CancelaNFSe*.xml scan, and that code is returned.
        /// </summary>
        private int AssinaCancelamentoNFSe(string arquivoXML)
        {
            //Faz um check out em cima do tipo do retorno da função AssinaXML e armazena...
            //o inteiro relativo ao enum QUAVIREX.NFSe.ORMAP.TipoCodigoSituacaoRPS na variável codigoSituacao
            int codigoSituacao = NFSeUtils.AssinaXML(oParam.certificado, oParam.pastaEntrada + arquivoXML, "InfPedidoCancelamento", arquivoXML.Replace(".xml",""), "ass" + arquivoXML.Replace(".xml",""), oParam.usaWService);

            //Caso a arquivo não tenha sido assinado o arquivo é renomeado com o prefixo de erro...
            //dentro da pasta de Entrada
            if (codigoSituacao != 0)
            {
              if (File.Exists(oParam.pastaEntrada + "ERRO" + codigoSituacao + "_" + arquivoXML))
              {
                File.Delete(oParam.pastaEntrada + "ERRO" + codigoSituacao + "_" + arquivoXML);
              }
              File.Move(oParam.pastaEntrada + arquivoXML, oParam.pastaEntrada + "ERRO" + codigoSituacao + "_" + arquivoXML);
            }
            return codigoSituacao;
        }

        /// <summary>
        /// Sends a lote whose signed file lote-N-ass.xml is in pastaSaida, using the service that
        /// matches the mode stored on the lote. The reply is written to RespLoteN.xml in
        /// pastaRecibo and to xmlRetorno, and the lote status is set from it. The row is saved at
        /// the end, and any exception is logged, leaving the row as it was last saved.
        /// </summary>
        public void EnviaEnvelope(Lote tbLote)
        {
            TipoModoComunicacao Modo = tbLote.modoComunicacao;
            int iNumeroDoLote = tbLote.numeroLote;
            bool enviado = true;

            try
            {
                if (Modo == TipoModoComunicacao.Assincrona)
                {
                    #region Corrige Transmissão Lote
                    // Recovery path. erroEnvio is saved as true before sending and cleared only
                    // after the reply is handled, so a true value means an earlier attempt stopped
                    // part way. Each RPS is then looked up with ConsultarNfsePorRps in order,
                    // stopping at the first one without a note. Only when every RPS has a note is
                    // the lote left unsent. A lote with no RPS rows gives cont 0, which equals the
                    // count, so it also takes that path.
                    if (tbLote.erroEnvio)
                    {
                        int cont = 0;
                        RPSQry qryRPSPesq = new RPSQry();
                        qryRPSPesq.empresa = tbLote.empresa;
                        qryRPSPesq.numeroLote = tbLote.numeroLote.ToString();
                        ArrayList rpss = RPSDAL.Instance.GetInstances(qryRPSPesq, globalManager);

                        ConsultarNfseRpsResposta[] respostasConsulta = new ConsultarNfseRpsResposta[rpss.Count];
                        for (int i = 0; i < rpss.Count; i++)
                        {
                            RPS rps = (RPS)rpss[i];
                            tcRps rpsXML = (tcRps)NFSeServicos.CarregaXML_STR(rps.xmlRPS, typeof(tcRps));

                            ConsultarNfseRpsEnvio consulta = new ConsultarNfseRpsEnvio();
                            consulta.Prestador = rpsXML.InfRps.Prestador;
                            consulta.IdentificacaoRps = rpsXML.InfRps.IdentificacaoRps;
                            respostasConsulta[i] = NFSeServicos.ConsultarNfsePorRps(consulta, oParam.modoOperacao, oParam);
                            if (respostasConsulta[i].Item.GetType() == typeof(tcCompNfse))
                            {
                                cont++;
                                rps.codigoSituacao = TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao;
                            }
                            else
                                break;
                        }
                        // Every RPS has a note. Each note number is checked against the NFSe
                        // table: an existing number marks the RPS ErroDeProcessamentoLote and
                        // later the lote DadosInvalidos; otherwise the note is inserted with a
                        // status taken from its cancellation or substitution tags. In both cases
                        // an rRPS return file with the note number is written and the RPS row
                        // saved.
                        if (cont == rpss.Count)
                        {
                            enviado = false;
                            bool jaExisteNota = false;
                            for (int i = 0; i < rpss.Count; i++)
                            {
                                RPS rps = (RPS)rpss[i];
                                tcCompNfse xmlNota = (tcCompNfse)respostasConsulta[i].Item;

                                NFSeQry qryNFSePesq = new NFSeQry();
                                qryNFSePesq.empresa = oParam.empresa;
                                qryNFSePesq.numeroNFSe = xmlNota.Nfse.InfNfse.Numero;
                                ArrayList notasN = NFSeDAL.Instance.GetInstances(qryNFSePesq, globalManager);
                                if (notasN.Count > 0)
                                {
                                    jaExisteNota = true;
                                    rps.codigoSituacao = TipoCodigoSituacaoRPS.ErroDeProcessamentoLote;
                                    rps.errosValidacaoXML = "Nota já existe na base de dados - Erro de processamento do lote";
                                }
                                else
                                {
                                    rps.codigoSituacao = TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao;

                                    //Salva os dados de retorno - Insere notas no banco
                                    QUAVIREX.NFSe.ORMAP.NFSe tbNFSe = new QUAVIREX.NFSe.ORMAP.NFSe();
                                    tbNFSe.idRPS = rps.id;
                                    tbNFSe.empresa = rps.empresa;
                                    tbNFSe.numeroNFSe = xmlNota.Nfse.InfNfse.Numero;
                                    tbNFSe.xmlNFSe = NFSeServicos.GetXML(xmlNota);
                                    //Caso haja a tag de cancelamento de NFSe, a nota desse RPS já fora cancelado
                                    if (xmlNota.NfseCancelamento != null)
                                    {
                                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCancelada;
                                        tbNFSe.substituidaPor = "";
                                    }
                                    else //Caso haja a tag de substituição de NFSe, esta nota é a substituidora
                                    if (xmlNota.NfseSubstituicao != null)
                                    {
                                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaSubstituida;
                                        tbNFSe.substituidaPor = xmlNota.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora;
                                    }
                                    else //Caso contrário, a nota está Ativa
                                    {
                                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCriada;
                                        tbNFSe.substituidaPor = "";
                                    }

                                    NFSeServicos.SalvaXML(oParam.pastaNFSe + "NFSe" + tbNFSe.numeroNFSe + ".xml", xmlNota);
                                    tbNFSe.xmlCancelamento = "";
                                    tbNFSe.xmlCancelamentoRetorno = "";
                                    tbNFSe.erroCancelamento = "";
                                    tbNFSe.Save(globalManager);
                                }

                                //Salva arquivo com numero de Nota Fiscal na tag RPS
                                StreamWriter sw = null;
                                try
                                {
                                    // The number and series are padded back to 15 and 5
                                    // characters. Example: number 1234 and series A1 give
                                    // rRPS000000000001234000A1.txt, which contains the note
                                    // number.
                                    sw = File.CreateText(oParam.pastaEntrada + "rRPS" + rps.numeroRPS.PadLeft(15, '0') + rps.serieRPS.PadLeft(5, '0') + ".txt");
                                    sw.Write(xmlNota.Nfse.InfNfse.Numero);
                                }
                                catch (Exception e2)
                                {
                                    throw new Exception("Não foi possível criar arquivo de retorno da NFSe gerada : " + e2.Message);
                                }
                                finally
                                {
                                    if (sw != null) sw.Close();
                                }
                                rps.Save(globalManager);
                            }

                            if (jaExisteNota)
                            {
                                tbLote.codigoSituacao = TipoCodigoSituacaoLote.DadosInvalidos;
                            }
                            else
                            {
                                tbLote.codigoSituacao = TipoCodigoSituacaoLote.ComRecibo;
                            }
                        }
                    }
                    #endregion

                    // Normal send. erroEnvio is saved as true first, so a failure between here and
                    // the final save leaves the lote NaoEnviado with the flag set, and the next
                    // pass goes through the recovery check above before sending again.
                    if (enviado)
                    {
                        //Atualiza estrutura do ORMAP
                        tbLote.erroEnvio = true;
                        tbLote.Save(globalManager);

                        EnviarLoteRpsEnvio xmlRecepcao = (EnviarLoteRpsEnvio)NFSeServicos.CarregaXML_HD(oParam.pastaSaida + "lote-" + iNumeroDoLote + "-ass.xml", typeof(EnviarLoteRpsEnvio));


                        EnviarLoteRpsResposta xmlResposta = NFSeServicos.RecepcionarLoteRps(xmlRecepcao, oParam.modoOperacao, oParam);
                        NFSeServicos.SalvaXML(oParam.pastaRecibo + "RespLote" + iNumeroDoLote + ".xml", xmlResposta);
                        tbLote.xmlRetorno = NFSeServicos.GetXML(xmlResposta);


                        // The service answers either with an error list in Items[0] or with items
                        // that include a Protocolo. An error list makes the lote DadosInvalidos,
                        // with messages joined as Codigo - Mensagem (correcao: ...) | ; for
                        // example A1 - Mensagem | . Each RPS in the envelope is then marked
                        // ErroDeProcessamentoLote and reported through ProcessaResultadoRPS. A
                        // failure on one RPS is logged and the others continue.
                        if (xmlResposta.Items[0].GetType() == typeof(ListaMensagemRetorno))
                        {
                            tbLote.codigoSituacao = TipoCodigoSituacaoLote.DadosInvalidos;
                            tbLote.errosValidacaoXML = "";
                            #region ListaMensagemRetorno
                            foreach (tcMensagemRetorno tcMsg in ((ListaMensagemRetorno)(xmlResposta.Items[0])).MensagemRetorno)
                            {
                                tbLote.errosValidacaoXML += tcMsg.Codigo + " - " + tcMsg.Mensagem;
                                if (!string.IsNullOrEmpty(tcMsg.Correcao))
                                {
                                    tbLote.errosValidacaoXML += " (correcao: " + tcMsg.Correcao + ")";
                                }
                                tbLote.errosValidacaoXML += " | ";
                            }
                            #endregion

                            foreach (tcRps xmlRps in xmlRecepcao.LoteRps.ListaRps)
                            {
                                try
                                {
                                    //Busca o objeto RPS
                                    RPS tbRPS = (RPS)RPSDAL.Instance.Find(xmlRps.InfRps.IdentificacaoRps.Numero + "|" + xmlRps.InfRps.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + xmlRecepcao.LoteRps.NumeroLote, globalManager);
                                    //Atualiza o RPS para erro de processamento do lote
                                    tbRPS.codigoSituacao = TipoCodigoSituacaoRPS.ErroDeProcessamentoLote;
                                    tbRPS.errosValidacaoXML = "Erro de processamento do lote";
                                    tbRPS.Save(globalManager);
                                    
                                    try
                                    {
                                        MMCustom.MMUtils.ProcessaResultadoRPS(tbRPS.numeroRPS + tbRPS.serieRPS, ((int)tbRPS.codigoSituacao).ToString());
                                    }
                                    catch (Exception e)
                                    {
                                        this.GravaLog(e.Message);
                                    }
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                            }
                        }
                        else
                        {
                            // The lote was accepted. It becomes Processando, with the protocol
                            // taken from the first item whose element name is Protocolo, and each
                            // RPS becomes ComReciboDoLote. ProcessaLotesPendentes then polls the
                            // lote with that protocol.
                            tbLote.codigoSituacao = TipoCodigoSituacaoLote.Processando;
                            #region Busca Protocolo
                            for (int i = 0; i < xmlResposta.Items.Length; i++)
                            {
                                if (xmlResposta.ItemsElementName[i] == ItemsChoiceType3.Protocolo)
                                {
                                    tbLote.protocolo = (string)(xmlResposta.Items[i]);
                                    break;
                                }
                            }

                            #endregion

                            foreach (tcRps xmlRps in xmlRecepcao.LoteRps.ListaRps)
                            {
                                try
                                {
                                    // This lookup uses the lote row's number, while the error
                                    // branch above uses the number inside the envelope.
                                    // CriaEnvelope wrote both from the same value.
                                    RPS tbRPS = (RPS)RPSDAL.Instance.Find(xmlRps.InfRps.IdentificacaoRps.Numero + "|" + xmlRps.InfRps.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + iNumeroDoLote, globalManager);
                                    tbRPS.codigoSituacao = TipoCodigoSituacaoRPS.ComReciboDoLote;
                                    tbRPS.Save(globalManager);
                                    try
                                    {
                                        MMCustom.MMUtils.ProcessaResultadoRPS(tbRPS.numeroRPS + tbRPS.serieRPS, ((int)tbRPS.codigoSituacao).ToString());
                                    }
                                    catch (Exception e)
                                    {
                                        this.GravaLog(e.Message);
                                    }
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                            }
                        }   
                        // Cleared only once the reply has been handled; the Save at the end of the
                        // method stores it together with the new status.
                        tbLote.erroEnvio = false;
                    }

                }
                else
                {
                    // Synchronous lote. GerarNfse answers with one of three items: a general error
                    // list, a per-RPS error list, or the generated notes, and each sets the lote
                    // and RPS rows differently. erroEnvio is not used here, so a failure before
                    // the final save leaves the lote NaoEnviado, and it is sent again on the next
                    // pass.
                    GerarNfseEnvio xmlGerarNota = (GerarNfseEnvio)NFSeServicos.CarregaXML_HD(oParam.pastaSaida + "lote-" + iNumeroDoLote + "-ass.xml", typeof(GerarNfseEnvio));


                    GerarNfseResposta xmlResposta = NFSeServicos.GerarNfse(xmlGerarNota, oParam.modoOperacao, oParam);
                    NFSeServicos.SalvaXML(oParam.pastaRecibo + "RespLote" + iNumeroDoLote + ".xml", xmlResposta);
                    tbLote.xmlRetorno = NFSeServicos.GetXML(xmlResposta);
                    if (xmlResposta.Item.GetType() == typeof(ListaMensagemRetorno))
                    {
                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.DadosInvalidos;
                        tbLote.errosValidacaoXML = "";
                        #region ListaMensagemRetorno
                        foreach (tcMensagemRetorno tcMsg in ((ListaMensagemRetorno)(xmlResposta.Item)).MensagemRetorno)
                        {
                            tbLote.errosValidacaoXML += tcMsg.Codigo + " - " + tcMsg.Mensagem;
                            if (!string.IsNullOrEmpty(tcMsg.Correcao))
                            {
                                tbLote.errosValidacaoXML += " (correcao: " + tcMsg.Correcao + ")";
                            }
                            tbLote.errosValidacaoXML += " | ";
                        }
                        #endregion

                        foreach (tcRps xmlRps in xmlGerarNota.LoteRps.ListaRps)
                        {
                            try
                            {
                                RPS tbRPS = (RPS)RPSDAL.Instance.Find(xmlRps.InfRps.IdentificacaoRps.Numero + "|" + xmlRps.InfRps.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + xmlGerarNota.LoteRps.NumeroLote, globalManager);
                                tbRPS.codigoSituacao = TipoCodigoSituacaoRPS.ErroDeProcessamentoLote;
                                tbRPS.errosValidacaoXML = "Erro de processamento do lote";
                                tbRPS.Save(globalManager);
                                try
                                {
                                    MMCustom.MMUtils.ProcessaResultadoRPS(tbRPS.numeroRPS + tbRPS.serieRPS, ((int)tbRPS.codigoSituacao).ToString());
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                            }
                            catch (Exception e)
                            {
                                this.GravaLog(e.Message);
                            }
                        }
                    }
                    else if (xmlResposta.Item.GetType() == typeof(ListaMensagemRetornoLote))
                    {
                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.DadosInvalidos;
                        tbLote.errosValidacaoXML = "";
                        foreach (tcRps xmlRps in xmlGerarNota.LoteRps.ListaRps)
                        {
                            try
                            {
                                RPS tbRPS = (RPS)RPSDAL.Instance.Find(xmlRps.InfRps.IdentificacaoRps.Numero + "|" + xmlRps.InfRps.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + xmlGerarNota.LoteRps.NumeroLote, globalManager);
                                tbRPS.codigoSituacao = TipoCodigoSituacaoRPS.ErroDeProcessamentoLote;
                                tbRPS.errosValidacaoXML = "Erro de processamento do lote";
                                tbRPS.Save(globalManager);
                                try
                                {
                                    MMCustom.MMUtils.ProcessaResultadoRPS(tbRPS.numeroRPS + tbRPS.serieRPS, ((int)tbRPS.codigoSituacao).ToString());
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                            }
                            catch (Exception e)
                            {
                                this.GravaLog(e.Message);
                            }
                        }
                        tcMensagemRetornoLote[] retLote = ((ListaMensagemRetornoLote)(xmlResposta.Item)).MensagemRetorno;
                        foreach (tcMensagemRetornoLote msg in retLote)
                        {
                            tbLote.errosValidacaoXML += "(RPS" + msg.IdentificacaoRps.Numero.PadLeft(15, '0') + msg.IdentificacaoRps.Serie.PadLeft(5, '0') + "): " + msg.Codigo + " - " + msg.Mensagem + " | ";
                            try
                            {
                                RPS tbRPS = (RPS)RPSDAL.Instance.Find(msg.IdentificacaoRps.Numero + "|" + msg.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + xmlGerarNota.LoteRps.NumeroLote, globalManager);
                                tbRPS.errosValidacaoXML = msg.Codigo + " - " + msg.Mensagem;
                                tbRPS.Save(globalManager);
                                try
                                {
                                    MMCustom.MMUtils.ProcessaResultadoRPS(tbRPS.numeroRPS + tbRPS.serieRPS, ((int)tbRPS.codigoSituacao).ToString());
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                            }
                            catch (Exception e)
                            {
                                this.GravaLog(e.Message);
                            }

                        }
                    }
                    else
                    {
                        // Success. Each returned note is matched to its RPS by the number and
                        // series in IdentificacaoRps plus company and lote, stored as NotaCriada
                        // and written to pastaNFSe as NFSe{number}.xml. It is then announced
                        // through the rRPS file and NFSeAprovada. An error on one note is logged
                        // and the others continue, and the lote becomes ComRecibo in any case.
                        GerarNfseRespostaListaNfse ListNfse = (GerarNfseRespostaListaNfse)xmlResposta.Item;
                        foreach (tcCompNfse xmlNota in ListNfse.CompNfse)
                        {
                            try
                            {
                                RPS tbR = (RPS)RPSDAL.Instance.Find(xmlNota.Nfse.InfNfse.IdentificacaoRps.Numero + "|" + xmlNota.Nfse.InfNfse.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + iNumeroDoLote, globalManager);

                                //Salva os dados de retorno - Insere notas no banco (Resultado Sincrono)
                                //Se houver alguma falha no salvamento ela será direcionada para o catch e irá gerar uma mensagem de erro.
                                QUAVIREX.NFSe.ORMAP.NFSe tbNFSe = new QUAVIREX.NFSe.ORMAP.NFSe();
                                tbNFSe.empresa = oParam.empresa;
                                tbNFSe.numeroNFSe = xmlNota.Nfse.InfNfse.Numero;
                                tbNFSe.idRPS = tbR.id;
                                tbNFSe.xmlNFSe = NFSeServicos.GetXML(xmlNota);
                                tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCriada;
                                tbNFSe.substituidaPor = "";
                                tbNFSe.xmlCancelamento = "";
                                tbNFSe.xmlCancelamentoRetorno = "";
                                tbNFSe.erroCancelamento = "";
                                tbNFSe.Save(globalManager);

                                //Salva a NFSe em um arquivo na Pasta de NFSe.
                                //Se houver alguma falha no salvamento ela será direcionada para o catch e irá gerar uma mensagem de erro.
                                NFSeServicos.SalvaXML(oParam.pastaNFSe + "NFSe" + tbNFSe.numeroNFSe + ".xml", xmlNota);
                                
                                tbR.codigoSituacao = TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao;
                                tbR.Save(globalManager);

                                // A note that replaces an earlier one marks that earlier note
                                // NotaSubstituida here without filling substituidaPor.
                                // AtualizaXMLNotasSubstituidas later fetches the updated XML of
                                // that note and fills the field.
                                if (!String.IsNullOrEmpty(xmlNota.Nfse.InfNfse.NfseSubstituida))
                                {
                                    QUAVIREX.NFSe.ORMAP.NFSe notaSubstituida = (QUAVIREX.NFSe.ORMAP.NFSe)QUAVIREX.NFSe.ORMAP.NFSeDAL.Instance.Find(xmlNota.Nfse.InfNfse.NfseSubstituida + "|" + oParam.empresa, globalManager);
                                    notaSubstituida.codigoSituacao = TipoCodigoSituacaoNFSe.NotaSubstituida;
                                    notaSubstituida.Save(globalManager);
                                }

                                //Salva arquivo com numero de Nota Fiscal na tag RPS
                                StreamWriter sw = null;
                                try
                                {
                                    sw = File.CreateText(oParam.pastaEntrada + "rRPS" + tbR.numeroRPS.PadLeft(15,'0') + tbR.serieRPS.PadLeft(5,'0') + ".txt");
                                    sw.Write(tbNFSe.numeroNFSe);
                                }
                                catch (Exception e2)
                                {
                                    throw new Exception("Não foi possível criar arquivo de retorno da NFSe gerada : " + e2.Message);
                                }
                                finally
                                {
                                    if (sw != null) sw.Close();
                                }

                                #region Notifica a integração no sucesso da nota
                                
                                try
                                {
                                    MMCustom.MMUtils.NFSeAprovada(tbR.numeroRPS + 
                                        tbR.serieRPS, 
                                        tbNFSe.numeroNFSe.ToString(), 
                                        xmlNota.Nfse.InfNfse.DataEmissao, 
                                        xmlNota.Nfse.InfNfse.OutrasInformacoes, 
                                        xmlNota.Nfse.InfNfse.CodigoVerificacao);
                                }
                                catch (Exception e)
                                {
                                    this.GravaLog(e.Message);
                                }
                                #endregion
                            }
                            catch (Exception e)
                            {
                                this.GravaLog(e.Message);
                            }
                        }
                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.ComRecibo;
                    }
                }
                // A single save stores the final status, xmlRetorno, error text and erroEnvio for
                // both modes; it does not run if anything above threw.
                tbLote.Save(globalManager);
            }
            catch(Exception e)
            {
                this.GravaLog(e.Message);
            }
        }

        /// <summary>
        /// Polls an asynchronous lote by its protocol. Processando is set only by the asynchronous
        /// branch of EnviaEnvelope, so the stored xmlLote is read back as EnviarLoteRpsEnvio, only
        /// to take Cnpj and InscricaoMunicipal for the Prestador. The reply items are scanned for
        /// the sbyte situation code, which selects the action. An error list in Items[0] is only
        /// logged, and the lote stays Processando.
        /// </summary>
        public void ConsultaSituacaoLote(Lote tbLote)
        {
            EnviarLoteRpsEnvio xmlEnvio;
            ConsultarSituacaoLoteRpsEnvio xmlEnviarConsulta;
            ConsultarSituacaoLoteRpsResposta xmlResposta;

            try
            {
                //Deserializa o XML
                xmlEnvio = (EnviarLoteRpsEnvio)NFSeServicos.CarregaXML_STR(tbLote.xmlLote, typeof(EnviarLoteRpsEnvio));

                //Instanciamento do objeto da Consulta de Lote
                xmlEnviarConsulta = new ConsultarSituacaoLoteRpsEnvio();
                xmlEnviarConsulta.Prestador = new tcIdentificacaoPrestador();
                xmlEnviarConsulta.Prestador.Cnpj = xmlEnvio.LoteRps.Cnpj;
                xmlEnviarConsulta.Prestador.InscricaoMunicipal = xmlEnvio.LoteRps.InscricaoMunicipal;
                xmlEnviarConsulta.Protocolo = tbLote.protocolo;
                //Enviar consulta e resposta
                xmlResposta = NFSeServicos.ConsultarSituacaoLoteRps(xmlEnviarConsulta, oParam.modoOperacao, oParam);

                if (xmlResposta.Items[0].GetType() != typeof(ListaMensagemRetorno))
                {
                    for (int i = 0; i < xmlResposta.Items.Length; i++)
                    {
                        if (xmlResposta.Items[i].GetType() == typeof(SByte))
                        {
                            // Case 1 returns a Processando lote to NaoEnviado. Its erroEnvio was
                            // cleared after the earlier send, so the next pass sends it again
                            // without the recovery check. Case 2 leaves the lote Processando, to
                            // be polled again on the next pass.
                            switch (System.Convert.ToInt32(xmlResposta.Items[i]))
                            {
                                case 1: //Lote não encontrado - para de processar
                                    if (tbLote.codigoSituacao == TipoCodigoSituacaoLote.Processando)
                                    {
                                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.NaoEnviado;
                                        tbLote.Save(globalManager);
                                    }
                                    break;
                                case 2: //Lote não processado
                                    break;
                                case 3: //Lote processado com erro - registra os erros dos RPS
                                    // ConsultarLoteRps fetches the errors with the same Prestador
                                    // and protocol. Each message's RPS is marked
                                    // ErroDeProcessamentoLote with its code and text, and a line
                                    // is appended to the lote's existing error text, which is not
                                    // cleared first. If the reply is not a per-RPS error list, the
                                    // lote becomes ComRecibo.
                                    bool loteComErro = false;
                                    ConsultarLoteRpsEnvio consultaErros = new ConsultarLoteRpsEnvio();
                                    consultaErros.Prestador = xmlEnviarConsulta.Prestador;
                                    consultaErros.Protocolo = xmlEnviarConsulta.Protocolo;

                                    ConsultarLoteRpsResposta Erros = NFSeServicos.ConsultarLoteRps(consultaErros, oParam.modoOperacao, oParam);
                                    if (Erros.Item.GetType() == typeof(ListaMensagemRetornoLote))
                                    {
                                        loteComErro = true;
                                        foreach (tcMensagemRetornoLote msg in ((ListaMensagemRetornoLote)(Erros.Item)).MensagemRetorno)
                                        {
                                            try
                                            {
                                                RPS tbRErro = (RPS)RPSDAL.Instance.Find(msg.IdentificacaoRps.Numero + "|" + msg.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + tbLote.numeroLote, globalManager);
                                                tbRErro.codigoSituacao = TipoCodigoSituacaoRPS.ErroDeProcessamentoLote;
                                                tbRErro.errosValidacaoXML = msg.Codigo + " - " + msg.Mensagem;
                                                tbRErro.Save(globalManager);

                                                tbLote.errosValidacaoXML += "(RPS" + msg.IdentificacaoRps.Numero.PadLeft(15, '0') + msg.IdentificacaoRps.Serie.PadLeft(5, '0') + "): " + msg.Codigo + " - " + msg.Mensagem + " | ";

                                                try
                                                {
                                                    MMCustom.MMUtils.ProcessaResultadoRPS(tbRErro.numeroRPS + tbRErro.serieRPS, ((int)tbRErro.codigoSituacao).ToString());
                                                }
                                                catch (Exception e)
                                                {
                                                    this.GravaLog(e.Message);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                this.GravaLog(e.Message);
                                            }
                                        }
                                    }
                                    if (loteComErro)
                                    {
                                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.DadosInvalidos;
                                    }
                                    else
                                    {
                                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.ComRecibo;
                                    }
                                    tbLote.Save(globalManager);
                                    break;
                                // Each returned note is stored with a status taken from its
                                // cancellation and substitution tags, but only active NotaCriada
                                // notes are written to pastaNFSe. The RPS becomes
                                // ValidoENecessitaGerarRecibosPelaAutomacao, and NFSeAprovada is
                                // called. The lote becomes ComRecibo only when the reply holds the
                                // note list; otherwise it stays Processando and is polled again.
                                case 4:  //Lote Processado com sucesso - gera NFSe contidas no lote
                                    //Busca as Notas Geradas
                                    ConsultarLoteRpsEnvio consultaLote = new ConsultarLoteRpsEnvio();
                                    consultaLote.Prestador = xmlEnviarConsulta.Prestador;
                                    consultaLote.Protocolo = xmlEnviarConsulta.Protocolo;

                                    ConsultarLoteRpsResposta Notas = NFSeServicos.ConsultarLoteRps(consultaLote, oParam.modoOperacao, oParam);
                                    if (Notas.Item.GetType() == typeof(ConsultarLoteRpsRespostaListaNfse))
                                    {
                                        foreach (tcCompNfse xmlCompNota in ((ConsultarLoteRpsRespostaListaNfse)(Notas.Item)).CompNfse)
                                        {
                                            try
                                            {
                                                RPS tbR = (RPS)RPSDAL.Instance.Find(xmlCompNota.Nfse.InfNfse.IdentificacaoRps.Numero + "|" + xmlCompNota.Nfse.InfNfse.IdentificacaoRps.Serie + "|" + oParam.empresa + "|" + tbLote.numeroLote, globalManager);

                                                //Insere NotaFiscalXML
                                                QUAVIREX.NFSe.ORMAP.NFSe tbNFSe = new QUAVIREX.NFSe.ORMAP.NFSe();
                                                tbNFSe.idRPS = tbR.id;
                                                // Taken from the Cnpj inside the stored envelope,
                                                // which CriaEnvelope filled from oParam.empresa.
                                                tbNFSe.empresa = xmlEnvio.LoteRps.Cnpj;
                                                tbNFSe.numeroNFSe = xmlCompNota.Nfse.InfNfse.Numero;
                                                tbNFSe.xmlNFSe = NFSeServicos.GetXML(xmlCompNota);
                                                if (xmlCompNota.NfseCancelamento != null)
                                                {
                                                    tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCancelada;
                                                    tbNFSe.substituidaPor = "";
                                                }
                                                else //Caso haja a tag de substituição de NFSe, esta nota é a substituidora
                                                    if (xmlCompNota.NfseSubstituicao != null)
                                                    {
                                                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaSubstituida;
                                                        tbNFSe.substituidaPor = xmlCompNota.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora;
                                                    }
                                                    else
                                                    {
                                                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCriada;
                                                        tbNFSe.substituidaPor = "";

                                                        //Cria XML da Nota na Pasta correspondente
                                                        NFSeServicos.SalvaXML(oParam.pastaNFSe + "NFSe" + tbNFSe.numeroNFSe + ".xml", xmlCompNota);
                                                    }
                                                tbNFSe.xmlCancelamento = "";
                                                tbNFSe.xmlCancelamentoRetorno = "";
                                                tbNFSe.erroCancelamento = "";
                                                tbNFSe.Save(globalManager);

                                                tbR.codigoSituacao = TipoCodigoSituacaoRPS.ValidoENecessitaGerarRecibosPelaAutomacao;
                                                tbR.Save(globalManager);

                                                #region Notifica a integração no sucesso da nota
                                                try
                                                {
                                                    MMCustom.MMUtils.NFSeAprovada(tbR.numeroRPS + tbR.serieRPS, tbNFSe.numeroNFSe.ToString(), xmlCompNota.Nfse.InfNfse.DataEmissao, xmlCompNota.Nfse.InfNfse.OutrasInformacoes, xmlCompNota.Nfse.InfNfse.CodigoVerificacao);
                                                }
                                                catch (Exception e)
                                                {
                                                    this.GravaLog(e.Message);
                                                }
                                                #endregion
                                            }
                                            catch (Exception e)
                                            {
                                                this.GravaLog(e.Message);
                                            }
                                        }
                                        tbLote.codigoSituacao = TipoCodigoSituacaoLote.ComRecibo;
                                        tbLote.Save(globalManager);
                                    }
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    GravaLog("Erro ao consultar situação de lote");
                }
            }
            catch (Exception e)
            {
                this.GravaLog(e.Message);
            }
        }

        /// <summary>
        /// Polls each Processando lote of this company once. ConsultaSituacaoLote logs its own
        /// errors, so one failing lote does not stop the others.
        /// </summary>
        public void ProcessaLotesPendentes()
        {
            LoteQry qryLote = new LoteQry();
            qryLote.empresa = oParam.empresa;
            qryLote.codigoSituacao = ((int)TipoCodigoSituacaoLote.Processando).ToString();
            ArrayList ProcessandoLote = LoteDAL.Instance.GetInstances(qryLote, globalManager);
            foreach (Lote tbLote in ProcessandoLote)
            {
                this.ConsultaSituacaoLote(tbLote);
            }
        }

        /// <summary>
        /// Returns the length in bytes, or -1 when the file does not exist, so a missing signed
        /// lote never exceeds the size limit in CriaEnvelope.
        /// </summary>
        private long GetFileSize(string FileName)
        {
            FileInfo oArquivo = new FileInfo(FileName);
            if (!oArquivo.Exists)
                return -1;
            else
                return oArquivo.Length;
        }

        //Grava as exceções no log da base de dados
        public void GravaLog(string mensagem)
        {
            // Each message becomes a Log row for oParam.empresa. The catch blocks in this class
            // call this method, so an exception from Save here escapes from inside those handlers.
            Log oLog = new Log();
            oLog.empresa = oParam.empresa;
            oLog.mensagem = mensagem;
            oLog.Save(globalManager);
        }

        /// <summary>
        /// Takes each NotaCriada note of the company and prints it, writes NFSe{number}.pdf, or
        /// both, as the two flags decide. The note then moves to NotaProcessada so it is handled
        /// once. The try wraps the whole loop, so one failing report stops the remaining notes;
        /// they are still NotaCriada and are retried on the next pass.
        /// </summary>
        public void ImprimirNFSeRecebidas()
        {
            try
            {
                NFSeQry tbNFSeQry = new NFSeQry();
                tbNFSeQry.codigoSituacao = ((int)TipoCodigoSituacaoNFSe.NotaCriada).ToString();
                tbNFSeQry.empresa = oParam.empresa;
                ArrayList NFSesSemImpressao = NFSeDAL.Instance.GetInstances(tbNFSeQry, globalManager);
                foreach (QUAVIREX.NFSe.ORMAP.NFSe tbNFSe in NFSesSemImpressao)
                {
                    RelatorioNFSe oRelatorioNFSe = new RelatorioNFSe(oParam, globalManager);
                    ReportViewer rNFS = oRelatorioNFSe.CriaRelatorioNFSe(tbNFSe.numeroNFSe);

                    if (oParam.impressaoAutomatica)
                    {
                        oRelatorioNFSe.Imprimir(rNFS);
                        oRelatorioNFSe.Dispose();
                    }
                    if (oParam.geraPdfAutomatico)
                    {
                        oRelatorioNFSe.GerarPDF(rNFS, "NFSe" + tbNFSe.numeroNFSe + ".pdf");                        
                    }

                    tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaProcessada;
                    tbNFSe.Save(globalManager);
                }
            }
            catch (Exception e)
            {
                this.GravaLog(e.Message);
            }
        }
        
        /// <summary>
        /// Handles notes flagged ReimpressaoPendente by a Reimprimir command in the same way.
        /// Afterwards they are NotaProcessada again, so another reprint needs a new command.
        /// </summary>
        public void ReimprimirNFSe()
        {
            try
            {
                NFSeQry tbNFSeQry = new NFSeQry();
                tbNFSeQry.codigoSituacao = ((int)TipoCodigoSituacaoNFSe.ReimpressaoPendente).ToString();
                tbNFSeQry.empresa = oParam.empresa;
                ArrayList NFSesParaReimprimir = NFSeDAL.Instance.GetInstances(tbNFSeQry, globalManager);
                foreach (QUAVIREX.NFSe.ORMAP.NFSe tbNFSe in NFSesParaReimprimir)
                {
                    RelatorioNFSe oRelatorioNFSe = new RelatorioNFSe(oParam, globalManager);
                    ReportViewer rNFS = oRelatorioNFSe.CriaRelatorioNFSe(tbNFSe.numeroNFSe);

                    if (oParam.impressaoAutomatica)
                    {
                        oRelatorioNFSe.Imprimir(rNFS);
                        oRelatorioNFSe.Dispose();
                    }
                    if (oParam.geraPdfAutomatico)
                    {
                        oRelatorioNFSe.GerarPDF(rNFS, "NFSe" + tbNFSe.numeroNFSe + ".pdf");
                    }

                    tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaProcessada;
                    tbNFSe.Save(globalManager);
                }
            }
            catch (Exception e)
            {
                this.GravaLog(e.Message);
            }
        }

        /// <summary>
        /// Builds an unsigned cancellation request for a stored note and writes it as
        /// iCancelaNFSe{number}.xml in the input folder. The Id is the note number. The prestador's
        /// municipal registration and the municipality code are read from the note's stored XML.
        /// The i prefix puts the name outside the CancelaNFSe*.xml pattern that
        /// BuscaArquivosCancelamentoNFSe scans.
        /// </summary>
        public void CriaEnvelopeCancelamentoNFSePeloNumero(string numeroNFSe)
        {
            try
            {
                QUAVIREX.NFSe.ORMAP.NFSe tbNFSe = (QUAVIREX.NFSe.ORMAP.NFSe)NFSeDAL.Instance.Find(numeroNFSe + "|" + oParam.empresa, globalManager);
                tcPedidoCancelamento xmlPedido = new tcPedidoCancelamento();
                xmlPedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                xmlPedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                xmlPedido.InfPedidoCancelamento.Id = numeroNFSe;
                xmlPedido.InfPedidoCancelamento.CodigoCancelamento = "2";
                xmlPedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroNFSe;
                xmlPedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = oParam.empresa;

                xmlPedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = ((tcCompNfse)NFSeServicos.CarregaXML_STR(tbNFSe.xmlNFSe, typeof(tcCompNfse))).Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;

                xmlPedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = ((tcCompNfse)NFSeServicos.CarregaXML_STR(tbNFSe.xmlNFSe, typeof(tcCompNfse))).Nfse.InfNfse.Servico.CodigoMunicipio;

                NFSeServicos.SalvaXML(oParam.pastaEntrada + "iCancelaNFSe" + numeroNFSe + ".xml", xmlPedido);
            }
            catch (Exception e)
            {
                this.GravaLog(e.Message);
            }
        }
        
        /// <summary>
        /// Cancels the note named inside the request file and returns true only when the service
        /// confirms. The request XML is stored on the note before signing, and the signed ass copy
        /// is what is sent. An error list is logged, stored on the note, and the request is moved
        /// to ERRO_name. On success, NfseCancelamento[0] is merged into the note's stored XML, the
        /// note is set to NotaCancelada and the request is deleted. Exceptions, including a null
        /// reply, also move the request to ERRO_name.
        /// </summary>
        public bool CancelaNFSe(string arquivoXML)
        {
            int CodigoDoResultado;
            tcPedidoCancelamento xmlPedido = new tcPedidoCancelamento();
            bool NFSeCancelada = false;
            try
            {
                xmlPedido = (tcPedidoCancelamento)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + arquivoXML, typeof(tcPedidoCancelamento));

                QUAVIREX.NFSe.ORMAP.NFSe tbNFSe = (QUAVIREX.NFSe.ORMAP.NFSe)NFSeDAL.Instance.Find(xmlPedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "|" + oParam.empresa, globalManager);
                tbNFSe.xmlCancelamento = NFSeServicos.GetXML(xmlPedido);
                tbNFSe.Save(globalManager);
                
                CodigoDoResultado = this.AssinaCancelamentoNFSe(arquivoXML);
                if (CodigoDoResultado == 0)
                {
                    CancelarNfseEnvio oCancelarNfseEnvio = new CancelarNfseEnvio();
                    oCancelarNfseEnvio.Pedido = (tcPedidoCancelamento)NFSeServicos.CarregaXML_HD(oParam.pastaEntrada + "ass" + arquivoXML, typeof(tcPedidoCancelamento));
                    CancelarNfseResposta CancelaNota = NFSeServicos.CancelarNfse(oCancelarNfseEnvio, oParam.modoOperacao, oParam);
                        
                    if (CancelaNota.Item == null)
                    {
                        throw new Exception("Resposta de cancelamento enviada incorretamente pelo web service.");
                    }

                    if (CancelaNota.Item.GetType() == typeof(ListaMensagemRetorno))
                    {
                        string mensagemerro = "Erro ao tentar cancelar uma NFSe: ";
                        //Pega todos os erros retornados
                        foreach (tcMensagemRetorno tcMRe in ((ListaMensagemRetorno)CancelaNota.Item).MensagemRetorno)
                        {
                            mensagemerro += tcMRe.Codigo + " - " + tcMRe.Mensagem;
                            if (!string.IsNullOrEmpty(tcMRe.Correcao))
                            {
                                mensagemerro += " (correcao: " + tcMRe.Correcao + ")";
                            }
                            mensagemerro += " | ";
                        }
                        this.GravaLog(mensagemerro);
                        tbNFSe.erroCancelamento = mensagemerro;
                        tbNFSe.xmlCancelamentoRetorno = NFSeServicos.GetXML(CancelaNota.Item);
                        tbNFSe.Save(globalManager);

                        if (File.Exists(oParam.pastaEntrada + "ass" + arquivoXML))
                            File.Delete(oParam.pastaEntrada + "ass" + arquivoXML);

                        if (File.Exists(oParam.pastaEntrada + "ERRO_" + arquivoXML))
                            File.Delete(oParam.pastaEntrada + "ERRO_" + arquivoXML);

                        File.Move(oParam.pastaEntrada + arquivoXML, oParam.pastaEntrada + "ERRO_" + arquivoXML);
                    }
                    else
                    {
                        //Resposta do cancelamento com sucesso
                        tcCompNfse xmlCompNota = (tcCompNfse)NFSeServicos.CarregaXML_STR(tbNFSe.xmlNFSe, typeof(tcCompNfse));
                        xmlCompNota.NfseCancelamento = ((RetCancelamento)CancelaNota.Item).NfseCancelamento[0];
                        tbNFSe.xmlNFSe = NFSeServicos.GetXML(xmlCompNota);
                        tbNFSe.codigoSituacao = TipoCodigoSituacaoNFSe.NotaCancelada;
                        tbNFSe.xmlCancelamentoRetorno = NFSeServicos.GetXML(CancelaNota.Item);
                        tbNFSe.Save(globalManager);

                        File.Delete(oParam.pastaEntrada + arquivoXML);

                        NFSeCancelada = true;
                    }
                }
                else
                {
                    // Signing failed, and AssinaCancelamentoNFSe has already renamed the request
                    // to ERRO{code}_name. The existence check therefore finds nothing to move, and
                    // only the log entry is added.
                    if (File.Exists(oParam.pastaEntrada + "ERRO_" + arquivoXML))
                        File.Delete(oParam.pastaEntrada + "ERRO_" + arquivoXML);

                    if (File.Exists(oParam.pastaEntrada + arquivoXML))
                        File.Move(oParam.pastaEntrada + arquivoXML, oParam.pastaEntrada + "ERRO_" + arquivoXML);

                    this.GravaLog("Erro ao tentar cancelar uma NFSe: Arquivo " + arquivoXML + " mal formatado.");
                }
            }
            catch (Exception e)
            {
                if (File.Exists(oParam.pastaEntrada + "ERRO_" + arquivoXML))
                    File.Delete(oParam.pastaEntrada + "ERRO_" + arquivoXML);

                if (File.Exists(oParam.pastaEntrada + arquivoXML))
                    File.Move(oParam.pastaEntrada + arquivoXML, oParam.pastaEntrada + "ERRO_" + arquivoXML);

                if (File.Exists(oParam.pastaEntrada + "ass" + arquivoXML))
                    File.Delete(oParam.pastaEntrada + "ass" + arquivoXML);

                this.GravaLog("Cancelamento de NFSe : " + e.Message);
            }
            return NFSeCancelada;
        }

        /// <summary>
        /// Handles each CancelaNFSe*.xml file in the input folder, creating the folder if needed.
        /// Renamed failures (ERRO_ or ERRO{code}_ prefixes) and signed copies (ass prefix) no
        /// longer match the pattern, so they are not picked up again. The first false from
        /// CancelaNFSe throws, which ends this loop and, through DoOnLoop's catch, the rest of the
        /// pass.
        /// </summary>
        public void BuscaArquivosCancelamentoNFSe()
        {
            DirectoryInfo di = null;
            //Verifica se existe a pasga de Entrada, caso não exista a função cria ela
            if (!Directory.Exists(oParam.pastaEntrada))
            {
                di = Directory.CreateDirectory(oParam.pastaEntrada);
            }
            else
            {
                di = new DirectoryInfo(oParam.pastaEntrada);
            }

            if (di != null)
            {
                // Busca os arquivos que começam com o nome CancelaNFSe na pasta de Entrada
                FileInfo[] arquivosCancelamento = di.GetFiles("CancelaNFSe*.xml");
                foreach (FileInfo oFile in arquivosCancelamento)
                {
                    // CancelaNFSe has 11 characters, so the name is rebuilt from that prefix and
                    // the remainder; for example CancelaNFSe123.xml stays CancelaNFSe123.xml.
                    string arquivoXML = "CancelaNFSe" + oFile.Name.Substring(11);
                    if (!CancelaNFSe(arquivoXML))
                        throw new Exception("Erro no Cancelamento. ");
                }
            }

        }

        /// <summary>
        /// Finds substituted notes whose substituidaPor is empty and queries each one by number,
        /// using the prestador from its stored XML. The service's copy then replaces the stored
        /// XML, and the replacing note's number fills substituidaPor. An error-list reply leaves
        /// the note for the next pass, and any exception stops the loop for this pass.
        /// </summary>
        public void AtualizaXMLNotasSubstituidas()
        {
            try
            {
                NFSeQry tbNFSeQry = new NFSeQry();
                tbNFSeQry.empresa = oParam.empresa;
                tbNFSeQry.codigoSituacao = ((int)TipoCodigoSituacaoNFSe.NotaSubstituida).ToString();
                tbNFSeQry.substituidaPor_Vazio = true;
                ArrayList NFSesSubstituidas = NFSeDAL.Instance.GetInstances(tbNFSeQry, globalManager);
                foreach (QUAVIREX.NFSe.ORMAP.NFSe tbNFSe in NFSesSubstituidas)
                {
                    tcCompNfse tcCompNota = (tcCompNfse)NFSeServicos.CarregaXML_STR(tbNFSe.xmlNFSe, typeof(tcCompNfse));
                    ConsultarNfseResposta resposta = NFSeServicos.ConsultarNfse(new ConsultarNfseEnvio { Prestador = tcCompNota.Nfse.InfNfse.PrestadorServico.IdentificacaoPrestador, NumeroNfse = tbNFSe.numeroNFSe }, oParam.modoOperacao, oParam);
                    if (resposta.Item.GetType() != typeof(ListaMensagemRetorno))
                    {
                        tcCompNfse compNota = ((ConsultarNfseRespostaListaNfse)resposta.Item).CompNfse;
                        tbNFSe.xmlNFSe = NFSeServicos.GetXML(compNota);
                        tbNFSe.substituidaPor = compNota.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora;
                        tbNFSe.Save(globalManager);
                    }
                }
            }
            catch (Exception e)
            {
                this.GravaLog(e.Message);
            }
        }

        /// <summary>
        /// Marks the lote and each of its RPS rows AbortadoPelaAutomacao. EnviaEnvelope is only
        /// called for NaoEnviado lotes, so an aborted lote is not sent. The lote is saved before
        /// its RPS rows, so an error part way through leaves some RPS unchanged.
        /// </summary>
        public void AbortarEnvio(Lote oLote) {
          oLote.codigoSituacao = QUAVIREX.NFSe.ORMAP.TipoCodigoSituacaoLote.AbortadoPelaAutomacao;
          oLote.Save(globalManager);

          RPSQry qry = new RPSQry();
          qry.empresa = oParam.empresa;
          qry.numeroLote = oLote.numeroLote.ToString();
          ArrayList alRPS = RPSDAL.Instance.GetInstances(qry, globalManager);
          foreach (RPS oRPS in alRPS)
          {
            oRPS.codigoSituacao = QUAVIREX.NFSe.ORMAP.TipoCodigoSituacaoRPS.AbortadoPelaAutomacao;
            oRPS.Save(globalManager);
          }
        }


    }
}
