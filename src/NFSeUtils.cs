namespace QUAVIREX.NFSe.Business
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Security.Cryptography.X509Certificates;

    using System.Collections;
    using System.ServiceProcess;
    using System.Collections.Generic;
    using System.ComponentModel;
    using SchemasXML;

    /// <summary>
    /// Classe de métodos utilitários
    /// </summary>
    public static class NFSeUtils
    {
        /// <summary>
        /// Verifica Status do Serviço
        /// </summary>
        /// <param name="nomeServico">Nome do Serviço</param>
        /// <param name="nomeServidor">Nome do Servidor</param>
        /// <returns>Status</returns>
        public static ServiceControllerStatus StatusServico(string nomeServico, string nomeServidor)
        {
            ServiceControllerStatus status = 0;
            try
            {
                using (ServiceController servico = new ServiceController(nomeServico, nomeServidor))
                    status = servico.Status;               
            }
            catch (Exception ex)
            {
                throw new Exception("Erro : " + ex.Message);
            }
            return status;        
        }               

        /// <summary>
        /// Getting the description from the EnumValue
        /// </summary>
        /// <param name="valor"></param>
        /// <returns></returns>
        public static string ObterDescricao(Enum valor)
        {
            FieldInfo fiInfo = valor.GetType().GetField(valor.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fiInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description ?? "Nulo" : valor.ToString();
        }

        /// <summary>
        /// Listar Valores ENUMS
        /// </summary>
        /// <param name="tipo">typeof(ENUM)</param>
        /// <returns></returns>
        public static IList Listar(Type tipo)
        {
            var listaValores = new ArrayList();
            if (tipo != null)
            {
                var valoresEnumerados = Enum.GetValues(tipo);
                foreach (Enum result in valoresEnumerados)
                {
                    int valor = Convert.ToInt32(result);
                    string descricao = ObterDescricao(result);

                    listaValores.Add(new KeyValuePair<int, string>(valor, descricao));
                }
            }
            return listaValores;               
        }

        /// <summary>
        /// Converter Tipos
        /// ArrayList para List<KeyValuePair<int, string>>
        /// </summary>
        /// <param name="lista">Lista</param>
        /// <returns></returns>
        public static List<KeyValuePair<int, string>> ConverteArrayListParaListKeyValuePair(ArrayList lista)
        {
            List<KeyValuePair<int, string>> listaKey = new List<KeyValuePair<int, string>>();
            foreach (KeyValuePair<int, string> l in lista)
            {
                listaKey.Add(l);
            }

            return listaKey;
        }
        #region TreeView
        private static void AddNode(XmlNode inXmlNode, TreeNode inTreeNode)
        {
            XmlNode xNode;
            TreeNode tNode;

            if (inXmlNode.HasChildNodes)
            {
                XmlNodeList nodeList = inXmlNode.ChildNodes;

                for (int i = 0; i <= (nodeList.Count - 1); i++)
                {
                    xNode = inXmlNode.ChildNodes[i];
                    inTreeNode.Nodes.Add(new TreeNode(xNode.Name));
                    tNode = inTreeNode.Nodes[i];
                    AddNode(xNode, tNode);
                }
            }
            else inTreeNode.Text = inXmlNode.OuterXml.Trim();
        }

        /// <summary>
        /// Preenche um TreeView com os elementos de um XML
        /// </summary>
        /// <param name="xmlDoc">Documento XML</param>
        /// <param name="TreeXML">TreeView que contera os nodos e os elementos XML</param>
        public static void PopulaTreeView(XmlDocument xmlDoc, TreeView TreeXML)
        {
            PopulaTreeView(xmlDoc, TreeXML, false);
        }

        /// <summary>
        /// Preenche um TreeView com os elementos de um XML
        /// </summary>
        /// <param name="xmlDoc">Documento XML</param>
        /// <param name="TreeXML">TreeView que contera os nodos e os elementos XML</param>
        /// <param name="Expande">Indica se deve expandir todo o TreeView</param>
        public static void PopulaTreeView(XmlDocument xmlDoc, TreeView TreeXML, bool Expande)
        {
            try
            {
                TreeXML.Nodes.Clear();
                TreeXML.Nodes.Add(new TreeNode(xmlDoc.DocumentElement.Name));
                TreeNode tNode = TreeXML.Nodes[0];
                AddNode(xmlDoc.DocumentElement, tNode);
                if (Expande)
                    TreeXML.ExpandAll();
            }
            catch (XmlException xmlEx)
            {
                MessageBox.Show(xmlEx.Message);
            }
        }
        #endregion

        #region Assinatura Digital, XML e Certificados Digitais
        /// <summary>
        /// Assinatura digital de arquivo XML.
        /// </summary>
        /// <param name="NomeCertificado">Nome do Certificado Digital (referencia).</param>
        /// <param name="arquivo">Arquivo que contem o XML.</param>
        /// <param name="SUri">Elemento XML a ser assinado.</param>
        /// <param name="NomePartOrig">Nome do arquivo original que contem o XML (para substituição).</param>
        /// <param name="NomePartNovo">Novo nome do XML.</param>
        /// <param name="usaWService">Indica se esta em uso Web Service.</param>
        /// <returns>0=Sucesso. 4=Elemento não suportado. 11=O arquivo não existe. Demais valores conforme a assinatura.</returns>
        public static int AssinaXML(string NomeCertificado, string arquivo, string SUri, string NomePartOrig, string NomePartNovo, bool usaWService)
        {
            string conteudoXML;
            Type typeObjeto = null;

            if (SUri == "InfRps")
            {
                typeObjeto = typeof(tcRps);
            }
            else if (SUri == "InfPedidoCancelamento")
            {
                typeObjeto = typeof(tcPedidoCancelamento);
            }
            else if (SUri == "LoteRps")
            {
                typeObjeto = typeof(GerarNfseEnvio);
            }
            else
            {
                return 4;
            }
            
            if (File.Exists(arquivo))
            {
                if (SUri == "LoteRps" && File.ReadAllText(arquivo).Contains("<EnviarLoteRpsEnvio"))
                    typeObjeto = typeof(EnviarLoteRpsEnvio);
                conteudoXML = NFSeServicos.GetXML(NFSeServicos.CarregaXML_HD(arquivo, typeObjeto));               

                AssinaturaDigital assDigital = new AssinaturaDigital();
                X509Certificate2 certificado = Certificado.BuscaNome(NomeCertificado, usaWService);

                int cert = assDigital.Assinar(conteudoXML, SUri, certificado);

                if (cert == 0)
                {
                    arquivo = arquivo.Replace(NomePartOrig, NomePartNovo);
                    if (File.Exists(arquivo))
                        File.Delete(arquivo);

                    // Carrega conteudo do XML - Formatado.
                    NFSeServicos.SalvaXML(arquivo, NFSeServicos.CarregaXML_STR(assDigital.XMLStringAssinado, typeObjeto));
                }

                certificado.Reset();
                return cert;
            }
            else return 11;
        }

        /// <summary>
        /// Exibe Dialogo de Certificados Digitais e eleva ao objeto selecionado.
        /// </summary>
        /// <param name="usaWService">Indica se esta em uso Web Service</param>
        /// <returns>Certificado selecionado.</returns>
        public static string SelecionaCertificado(bool usaWService)
        {
            try
            {
                X509Certificate2 cert = Certificado.BuscaNome(string.Empty, usaWService);
                return cert.Subject.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Efetua a validação de XML por meio de XSD.
        /// </summary>
        /// <param name="xml">Arquivo XML a ser validado.</param>
        /// <param name="xsd">Arquivo XSD.</param>
        /// <returns>Retorna um erro ou alerta do XML.</returns>
        public static string ValidacaoXML(string xml, string xsd)
        {
            valXMLXSD validar = new valXMLXSD();
            return validar.validaXML(xml, xsd);
        }
        #endregion

        #region Gravar Arquivo
        /// <summary>
        /// Salva o Conteúdo do XML em arquivo
        /// </summary>
        /// <param name="contents">Conteúdo</param>
        /// <param name="canLog">Constante</param>
        /// <param name="FileName">Nome do Arquivo que será criado.</param>
        public static void AddToFile(string contents, bool canLog, string FileName)
        {
            if (canLog)
            {
                string strFileName = AppDomain.CurrentDomain.BaseDirectory + FileName;
                while (IsFileOpen(strFileName))
                {
                    // Aguarda a liberação do arquivo
                }

                FileStream objFilestream = null;
                if (File.Exists(FileName))
                {
                    objFilestream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + FileName, FileMode.Open, FileAccess.Write);
                }
                else
                {
                    objFilestream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + FileName, FileMode.Open, FileAccess.Write);
                }
                StreamWriter printWriter = new StreamWriter(objFilestream);
                printWriter.BaseStream.Seek(0, SeekOrigin.End);

                printWriter.WriteLine(DateTime.Now + " : " + contents);
                printWriter.Flush();
                printWriter.Close();
            }
        }

        /// <summary>
        /// Verifica se arquivo esta aberto.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static bool IsFileOpen(string filePath)
        {
            bool isOpen = false;
            try
            {
                FileStream ft = File.OpenWrite(filePath);
                ft.Close();
            }
            catch (IOException e) when (!(e is DirectoryNotFoundException))
            {
                isOpen = true;
            }
            return isOpen ;
        }
        #endregion
    }
}
