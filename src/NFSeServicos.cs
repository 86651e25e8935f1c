/*
 * Turns request objects into ABRASF-namespaced XML, sends them to the test or production invoice
 * web service, and turns the XML reply back into a typed response object. Each public service
 * method passes its request to ExecutaServico. ExecutaServico picks the test or production client
 * from the operation mode and gives it the client certificate, the proxy or default credentials,
 * and the timeout. It then picks the remote operation by the request's exact runtime type.
 * CarregaXML_STR deserializes the reply string into the expected response type. GetXML and
 * SalvaXML share one serialization: the first returns a string and the second writes a file.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using QUAVIREX.NFSe.ORMAP;
using QUAVIREX.NFSe.SchemasXML;
using MMCustom;


namespace QUAVIREX.NFSe.Business
{	
	/// <summary>
	/// Interface basica de utilização dos servicos da prefeitura 
	/// para envio de NFSe
	/// </summary>
	public static class NFSeServicos
	{
        #region CARREGAMENTO E SALVAMENTO DE OBJETOS (SERIALIZAÇÃO/DESERIALIZAÇÃO) PADRÃO
        /// <summary>
        /// UTF8Encoding.GetBytes never adds a byte order mark, so the deserializer sees only the
        /// XML bytes.
        /// </summary>
        private static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Reads the whole file with File.OpenText, which decodes UTF-8, and hands the string to
        /// CarregaXML_STR; the caller casts the result to the wanted type.
        /// </summary>
        public static object CarregaXML_HD(string filename, Type tipoObj)
		{
			StreamReader reader = File.OpenText(filename);
			string XMLString = reader.ReadToEnd();
			reader.Close();
			reader.Dispose();
			return CarregaXML_STR(XMLString, tipoObj);
		}

		/// <summary>
		/// Deserializes from a memory stream over the string's UTF-8 bytes. An empty string,
		/// malformed XML or a root element that does not match tipoObj makes XmlSerializer throw
		/// InvalidOperationException.
		/// </summary>
		public static object CarregaXML_STR(string XML, Type tipoObj)
		{
			XmlSerializer serializer = new XmlSerializer(tipoObj);
            MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(XML));
            return serializer.Deserialize(ms);
        }
		
		public static void SalvaXML(string filename, object objSomeObject)
		{
			MemoryStream stream = new MemoryStream();
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Maps the ABRASF namespace as the default with an empty prefix, so elements are
            // written unprefixed and the serializer adds no xsi or xsd namespace declarations.
            ns.Add("", "http://www.abrasf.org.br/nfse.xsd");
			XmlSerializer serializer = new XmlSerializer(objSomeObject.GetType());
			// UTF8Encoding(false) writes no byte order mark, so the text decoded below starts with
			// the XML declaration rather than a U+FEFF character.
			XmlTextWriter xmlWriter = new XmlTextWriter(stream, new System.Text.UTF8Encoding(false));
            serializer.Serialize(xmlWriter, objSomeObject, ns);
            byte[] ba = stream.ToArray();
            UTF8Encoding encoding = new UTF8Encoding();
            // File.CreateText overwrites any existing file and writes UTF-8 without a byte order
            // mark.
            StreamWriter fileWriter = File.CreateText(filename);
            fileWriter.Write(encoding.GetString(ba));
            fileWriter.Close();
		}
		
		/// <summary>
		/// Uses the same serialization as SalvaXML but returns the text; ExecutaServico uses it for
		/// both the header and the request body.
		/// </summary>
		public static string GetXML(object obj)
		{
			MemoryStream stream = new MemoryStream();
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "http://www.abrasf.org.br/nfse.xsd");
			XmlSerializer serializer = new XmlSerializer(obj.GetType());
			XmlTextWriter xmlWriter = new XmlTextWriter(stream, new System.Text.UTF8Encoding(false));
            serializer.Serialize(xmlWriter, obj, ns);
            byte[] ba = stream.ToArray();
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(ba);
		}
		#endregion
        #region SCHEMAS
        /// <summary>
        /// CabecalhoSchema
        /// </summary>
        private static cabecalho CriaCabecalho(string versao, string versaoDados)
		{
			// Builds the header object sent with every request; both version strings are copied
			// unchanged.
			cabecalho schCabecalho = new cabecalho();
			schCabecalho.versao = versao;
			schCabecalho.versaoDados = versaoDados;
			return schCabecalho;
		}

        /// <summary>
        /// CabecalhoSchema
        /// </summary>
        private static string GetCriaCabecalho(string versao, string versaoDados)
        {
            return GetXML(CriaCabecalho(versao, versaoDados));
        }

        /// <summary>
        /// LoteRpsSchema
        /// </summary>
        public static EnviarLoteRpsResposta RecepcionarLoteRps(EnviarLoteRpsEnvio oLoteRPSEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
		{
            // Every service method follows this pattern: send the request, then deserialize the
            // reply text as the matching response type. The reply must be one XML document whose
            // root matches that type, or CarregaXML_STR throws.
            return (EnviarLoteRpsResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oLoteRPSEnvio, modoOperacao, oParam), typeof(EnviarLoteRpsResposta));
		}

        public static GerarNfseResposta GerarNfse(GerarNfseEnvio oNfseEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
        {
            return (GerarNfseResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oNfseEnvio, modoOperacao, oParam), typeof(GerarNfseResposta));
        }

        /// <summary>
        /// LoteRpsSchema
        /// </summary>
        public static ConsultarSituacaoLoteRpsResposta ConsultarSituacaoLoteRps(ConsultarSituacaoLoteRpsEnvio oSituacaoLoteRPSEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
		{
			return (ConsultarSituacaoLoteRpsResposta) NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oSituacaoLoteRPSEnvio, modoOperacao, oParam), typeof(ConsultarSituacaoLoteRpsResposta));
		}

        public static ConsultarNfseRpsResposta ConsultarNfsePorRps(ConsultarNfseRpsEnvio oNfseRPSEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
		{
            return (ConsultarNfseRpsResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oNfseRPSEnvio, modoOperacao, oParam), typeof(ConsultarNfseRpsResposta));
		}
		
		public static ConsultarNfseResposta ConsultarNfse(ConsultarNfseEnvio oNfseEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
		{
            return (ConsultarNfseResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oNfseEnvio, modoOperacao, oParam), typeof(ConsultarNfseResposta));
		}
		
		public static ConsultarLoteRpsResposta ConsultarLoteRps(ConsultarLoteRpsEnvio oLoteRPSEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
		{
            return (ConsultarLoteRpsResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oLoteRPSEnvio, modoOperacao, oParam), typeof(ConsultarLoteRpsResposta));
		}

        /// <summary>
        /// Cancellation takes the same path; the request's type alone selects the remote
        /// CancelarNfse operation.
        /// </summary>
        public static CancelarNfseResposta CancelarNfse(CancelarNfseEnvio oNfseEnvio, TipoModoOperacao modoOperacao, Parametro oParam)
        {
            return (CancelarNfseResposta)NFSeServicos.CarregaXML_STR
                (NFSeServicos.ExecutaServico(oNfseEnvio, modoOperacao, oParam), typeof(CancelarNfseResposta));
        }

		
		#endregion
		#region EXECUTA SERVICOS FORNECIDOS PELA PREFEITURA
				
        /// <summary>
        /// Serializes the request, calls the remote operation matching its runtime type on the
        /// client for the given mode, and returns the raw reply XML text.
        /// </summary>
        private static string ExecutaServico(object DADOS, TipoModoOperacao modoOperacao, Parametro oParam)
        {
            // Both clients are created on every call, but only the one chosen by modoOperacao is
            // configured and called; both are disposed after a successful call.
            NFSeWSHomol oHomologacaoAssinado = new NFSeWSHomol();
            NFSeWSProducao oProducaoAssinado = new NFSeWSProducao();
            // The certificate lookup and the two serializations below run outside the try block,
            // so their exceptions reach the caller unwrapped.
            X509Certificate2 oCertificado = Certificado.BuscaNome(oParam.certificado, oParam.usaWService);

            // Every operation sends the same header, with versao and versaoDados both set to 1.00,
            // alongside the serialized request.
            var cabecalho = NFSeServicos.GetCriaCabecalho("1.00","1.00");
            var xml = NFSeServicos.GetXML(DADOS);
            string strRetorno = String.Empty;
            
            try
            {
                if (modoOperacao == TipoModoOperacao.moHomologacao)
                {
                    oHomologacaoAssinado.ClientCertificates.Clear();
                    oHomologacaoAssinado.ClientCertificates.Add(oCertificado);

                    if (oParam.prx)
                    {
                        // The second argument sets BypassOnLocal, so local addresses skip the
                        // proxy. The proxy credentials come from the parameter's user, password
                        // and domain.
                        oHomologacaoAssinado.Proxy = new WebProxy(oParam.prxUrl, true);
                        oHomologacaoAssinado.Proxy.Credentials = new NetworkCredential(oParam.prxUsr, oParam.prxPsw, oParam.prxDmn);
                    }
                    else
                    {
                        // Without a proxy, the service itself gets the default credentials of the
                        // current security context.
                        oHomologacaoAssinado.Credentials = CredentialCache.DefaultCredentials;
                    }

                    oHomologacaoAssinado.Timeout = oParam.timeout;
                }
                else
                {
                    oProducaoAssinado.ClientCertificates.Clear();
                    oProducaoAssinado.ClientCertificates.Add(oCertificado);

                    if (oParam.prx)
                    {
                        oProducaoAssinado.Proxy = new WebProxy(oParam.prxUrl, true);
                        oProducaoAssinado.Proxy.Credentials = new NetworkCredential(oParam.prxUsr, oParam.prxPsw, oParam.prxDmn);
                    }
                    else
                    {
                        oProducaoAssinado.Credentials = CredentialCache.DefaultCredentials;
                    }

                    oProducaoAssinado.Timeout = oParam.timeout;
                }

                // Dispatch compares exact runtime types, so a subclass of a request type matches
                // none of these branches.
                if (DADOS.GetType() == typeof(EnviarLoteRpsEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.RecepcionarLoteRps(cabecalho, xml);
                    else strRetorno = oProducaoAssinado.RecepcionarLoteRps(cabecalho, xml);
                }
                else if (DADOS.GetType() == typeof(GerarNfseEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.GerarNfse(cabecalho, xml);
                    else strRetorno = oProducaoAssinado.GerarNfse(cabecalho, xml);
                }
                else if (DADOS.GetType() == typeof(ConsultarSituacaoLoteRpsEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.ConsultarSituacaoLoteRps(cabecalho, xml);
					else strRetorno = oProducaoAssinado.ConsultarSituacaoLoteRps(cabecalho, xml);
				}
                else if (DADOS.GetType() == typeof(ConsultarNfseRpsEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.ConsultarNfsePorRps(cabecalho, xml);
					else strRetorno = oProducaoAssinado.ConsultarNfsePorRps(cabecalho, xml);
				}
                else if (DADOS.GetType() == typeof(ConsultarNfseEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.ConsultarNfse(cabecalho, xml);
                    else strRetorno = oProducaoAssinado.ConsultarNfse(cabecalho, xml);
                }
                else if (DADOS.GetType() == typeof(ConsultarLoteRpsEnvio))
                {
                    if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.ConsultarLoteRps(cabecalho, xml);
                    else strRetorno = oProducaoAssinado.ConsultarLoteRps(cabecalho, xml);
                }
				else if (DADOS.GetType() == typeof(CancelarNfseEnvio))
                {
					if (modoOperacao == TipoModoOperacao.moHomologacao) strRetorno = oHomologacaoAssinado.CancelarNfse(cabecalho, xml);
					else strRetorno = oProducaoAssinado.CancelarNfse(cabecalho, xml);
				}
				else
                {
					// A request of any other type sends nothing and yields an empty reply.
					strRetorno = String.Empty;
				}
	
				oHomologacaoAssinado.Dispose();
				oProducaoAssinado.Dispose();
				// Reset releases the certificate's resources; the certificate is not used again
				// after this.
				oCertificado.Reset();
				
				return strRetorno;
			}
			catch(Exception error)
            {
                oHomologacaoAssinado = null;
                oProducaoAssinado = null;
                oCertificado = null;

                // Any failure inside the try block is rethrown as a plain Exception that carries
                // only the original message text, without the original exception type or stack
                // trace.
                throw new Exception("Erro ao executar Serviço : " + error.Message);
			}
		}
    }
    #endregion
}
