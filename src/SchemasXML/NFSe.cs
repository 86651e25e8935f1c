/*
 * Types of the ABRASF NFS-e schema version 1.00 (namespace http://www.abrasf.org.br/nfse.xsd) as
 * xsd.exe writes them for XmlSerializer, plus the lot, header and enum types the service adds.
 * Members are declared in schema order, which is the order XmlSerializer writes them.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace QUAVIREX.NFSe.SchemasXML
{
    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Both element names map to string, so the type of Item cannot tell the serializer which
        /// one to write; it takes the name from ItemElementName. For example, Item "123" with
        /// ItemElementName Cpf writes &lt;Cpf&gt;123&lt;/Cpf&gt;.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }
        /// <summary>
        /// Defaults to Cnpj, the enum's zero member, so a CPF stored in Item without setting Cpf
        /// here is written tagged as Cnpj. On reading, the serializer sets this from the element it
        /// found.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    /// <summary>
    /// Member names must match the element names on tcCpfCnpj.Item, because the serializer pairs
    /// them by name. IncludeInSchema = false keeps this enum out of any schema exported from these
    /// types.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcEndereco
    {
        /// <summary>
        /// A null string is left out of the output, while an empty string is written as an empty
        /// element.
        /// </summary>
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int CodigoMunicipio { get; set; }
        /// <summary>
        /// XmlSerializer writes CodigoMunicipio only when this is true and sets it to true when the
        /// element is read. Assigning CodigoMunicipio alone leaves it out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified { get; set; }
        public string Uf { get; set; }
        public int Cep { get; set; }
        /// <summary>
        /// Works the same way for Cep: it must be set to true for the number to be written.
        /// </summary>
        [XmlIgnore]
        public bool CepSpecified { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato
    {
        public string Telefone { get; set; }
        public string Email { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        /// <summary>
        /// CodigoMunicipio has no Specified partner here, so it is always written, as 0 when never
        /// set.
        /// </summary>
        public int CodigoMunicipio { get; set; }
        public string Uf { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero { get; set; }
        public string Serie { get; set; }
        /// <summary>
        /// sbyte maps to xs:byte, range -128 to 127, and is written as a bare number, e.g. 1
        /// becomes &lt;Tipo&gt;1&lt;/Tipo&gt;.
        /// </summary>
        public sbyte Tipo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        /// <summary>
        /// A null CpfCnpj leaves the whole element out.
        /// </summary>
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador { get; set; }
        public string RazaoSocial { get; set; }
        public tcEndereco Endereco { get; set; }
        public tcContato Contato { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial { get; set; }
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos and IssRetido have no Specified partner and are always written. Every
        /// other value in this class appears only when its Specified flag is true.
        /// </summary>
        public decimal ValorServicos { get; set; }
        public decimal ValorDeducoes { get; set; }
        /// <summary>
        /// For example, ValorDeducoes = 10.5m with ValorDeducoesSpecified false writes nothing.
        /// After reading, true means the element was present, even if its value is 0.
        /// </summary>
        [XmlIgnore]
        public bool ValorDeducoesSpecified { get; set; }
        public decimal ValorPis { get; set; }
        [XmlIgnore]
        public bool ValorPisSpecified { get; set; }
        public decimal ValorCofins { get; set; }
        [XmlIgnore]
        public bool ValorCofinsSpecified { get; set; }
        public decimal ValorInss { get; set; }
        [XmlIgnore]
        public bool ValorInssSpecified { get; set; }
        public decimal ValorIr { get; set; }
        [XmlIgnore]
        public bool ValorIrSpecified { get; set; }
        public decimal ValorCsll { get; set; }
        [XmlIgnore]
        public bool ValorCsllSpecified { get; set; }
        public sbyte IssRetido { get; set; }
        /// <summary>
        /// Decimals are written in the invariant culture and keep their own scale, so 1500.50m
        /// writes "1500.50" and 1500.5m writes "1500.5".
        /// </summary>
        public decimal ValorIss { get; set; }
        [XmlIgnore]
        public bool ValorIssSpecified { get; set; }
        public decimal ValorIssRetido { get; set; }
        [XmlIgnore]
        public bool ValorIssRetidoSpecified { get; set; }
        public decimal OutrasRetencoes { get; set; }
        [XmlIgnore]
        public bool OutrasRetencoesSpecified { get; set; }
        public decimal BaseCalculo { get; set; }
        [XmlIgnore]
        public bool BaseCalculoSpecified { get; set; }
        public decimal Aliquota { get; set; }
        [XmlIgnore]
        public bool AliquotaSpecified { get; set; }
        public decimal ValorLiquidoNfse { get; set; }
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified { get; set; }
        public decimal DescontoIncondicionado { get; set; }
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified { get; set; }
        public decimal DescontoCondicionado { get; set; }
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores { get; set; }
        public string ItemListaServico { get; set; }
        /// <summary>
        /// CodigoCnae is written only with CodigoCnaeSpecified true. CodigoMunicipio below has no
        /// such flag and is always written.
        /// </summary>
        public int CodigoCnae { get; set; }
        [XmlIgnore]
        public bool CodigoCnaeSpecified { get; set; }
        public string CodigoTributacaoMunicipio { get; set; }
        public string Discriminacao { get; set; }
        public int CodigoMunicipio { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosConstrucaoCivil
    {
        public string CodigoObra { get; set; }
        public string Art { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public tcEndereco Endereco { get; set; }
        public tcContato Contato { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        /// <summary>
        /// No DataType is set, so DataEmissao is written as xs:dateTime with its time of day,
        /// unlike tcInfNfse.DataEmissaoRps.
        /// </summary>
        public DateTime DataEmissao { get; set; }
        /// <summary>
        /// Written as a bare number. TipoNaturezaOperacao at the end of the file defines values 1
        /// to 6, which fit after a cast to sbyte, e.g. Isencao gives 3.
        /// </summary>
        public sbyte NaturezaOperacao { get; set; }
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true.
        /// TipoRegimeEspecialTributacao holds the values 0 to 4.
        /// </summary>
        public sbyte RegimeEspecialTributacao { get; set; }
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified { get; set; }
        public sbyte OptanteSimplesNacional { get; set; }
        public sbyte IncentivadorCultural { get; set; }
        public sbyte Status { get; set; }
        /// <summary>
        /// RpsSubstituido reuses the IdentificacaoRps type; leaving it null omits the element.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido { get; set; }
        public tcDadosServico Servico { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
        public tcDadosTomador Tomador { get; set; }
        public tcIdentificacaoIntermediarioServico IntermediarioServico { get; set; }
        public tcDadosConstrucaoCivil ConstrucaoCivil { get; set; }
        /// <summary>
        /// Written as an attribute of InfRps rather than as a child element.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot("Rps", Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class tcRps
    {
        /// <summary>
        /// The XmlRoot name Rps lets one tcRps be serialized on its own as an Rps document; the
        /// same type fills each entry of tcLoteRps.ListaRps.
        /// </summary>
        public tcInfRps InfRps { get; set; }
        /// <summary>
        /// Binds only an element named Signature in the xmldsig namespace, kept as a raw XmlElement
        /// rather than mapped to classes. It is written after InfRps and left out when null.
        /// </summary>
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero { get; set; }
        public string Cnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        public int CodigoMunicipio { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfNfse
    {
        public string Numero { get; set; }
        public string CodigoVerificacao { get; set; }
        public DateTime DataEmissao { get; set; }
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        /// <summary>
        /// DataType "date" writes only the date part. The time of day is dropped on write, and the
        /// value reads back at midnight.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissaoRps { get; set; }
        public sbyte NaturezaOperacao { get; set; }
        public sbyte RegimeEspecialTributacao { get; set; }
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified { get; set; }
        public sbyte OptanteSimplesNacional { get; set; }
        public sbyte IncentivadorCultural { get; set; }
        /// <summary>
        /// Competencia has no DataType, so it is written as a full date and time.
        /// </summary>
        public DateTime Competencia { get; set; }
        public string NfseSubstituida { get; set; }
        public string OutrasInformacoes { get; set; }
        public tcDadosServico Servico { get; set; }
        /// <summary>
        /// Written only when ValorCreditoSpecified is true.
        /// </summary>
        public decimal ValorCredito { get; set; }
        [XmlIgnore]
        public bool ValorCreditoSpecified { get; set; }
        public tcDadosPrestador PrestadorServico { get; set; }
        public tcDadosTomador TomadorServico { get; set; }
        public tcIdentificacaoIntermediarioServico IntermediarioServico { get; set; }
        public tcIdentificacaoOrgaoGerador OrgaoGerador { get; set; }
        public tcDadosConstrucaoCivil ConstrucaoCivil { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcNfse
    {
        /// <summary>
        /// The signature sits beside InfNfse, not inside it.
        /// </summary>
        public tcInfNfse InfNfse { get; set; }
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse { get; set; }
        public string CodigoCancelamento { get; set; }
        /// <summary>
        /// Written as an attribute of InfPedidoCancelamento.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot("Pedido", Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class tcPedidoCancelamento
    {
        /// <summary>
        /// The root name Pedido applies when this is serialized alone. It is also the type of
        /// CancelarNfseEnvio.Pedido and tcConfirmacaoCancelamento.Pedido.
        /// </summary>
        public tcInfPedidoCancelamento InfPedidoCancelamento { get; set; }
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfConfirmacaoCancelamento
    {
        /// <summary>
        /// Written as "true" or "false". XmlConvert also accepts "1" and "0" when reading.
        /// </summary>
        public bool Sucesso { get; set; }
        public DateTime DataHora { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido { get; set; }
        public tcInfConfirmacaoCancelamento InfConfirmacaoCancelamento { get; set; }
        /// <summary>
        /// Written as an attribute of the Confirmacao element.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao { get; set; }
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfSubstituicaoNfse
    {
        /// <summary>
        /// Only a string; nothing here links it to a stored NFSe row.
        /// </summary>
        public string NfseSubstituidora { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcSubstituicaoNfse
    {
        public tcInfSubstituicaoNfse SubstituicaoNfse { get; set; }
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot("CompNfse", Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class tcCompNfse
    {
        /// <summary>
        /// Each of the three parts is optional in practice: a null one is simply not written, and
        /// after reading, a null one means the element was absent.
        /// </summary>
        public tcNfse Nfse { get; set; }
        public tcCancelamentoNfse NfseCancelamento { get; set; }
        public tcSubstituicaoNfse NfseSubstituicao { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo { get; set; }
        public string Mensagem { get; set; }
        public string Correcao { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetornoLote
    {
        /// <summary>
        /// Ties a lot message to one RPS, which tcMensagemRetorno has no place for.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public string Codigo { get; set; }
        public string Mensagem { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// XmlElement on an array writes each entry directly as a MensagemRetorno child with no
        /// extra wrapper; the class itself supplies the ListaMensagemRetorno element.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetornoLote
    {
        /// <summary>
        /// Uses the same child name as ListaMensagemRetorno; only the item type,
        /// tcMensagemRetornoLote, differs.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps
    {
        public string NumeroLote { get; set; }
        public string Cnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        /// <summary>
        /// A separate number that nothing here keeps in step with ListaRps, so it must be set to
        /// match ListaRps.Length before writing.
        /// </summary>
        public int QuantidadeRps { get; set; }
        /// <summary>
        /// XmlArrayItem makes ListaRps a wrapper element holding one Rps child per array entry.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcRps[] ListaRps { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
        /// <summary>
        /// Both Id and versao are written as attributes of the lot element.
        /// </summary>
        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Adds no members, so its content serializes exactly like tcLoteRps under its own type name.
    /// No XmlInclude links it to tcLoteRps, so putting an instance in EnviarLoteRpsEnvio.LoteRps
    /// makes the serializer throw InvalidOperationException when writing.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps3 : tcLoteRps
    {
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps { get; set; }
        /// <summary>
        /// Signed as a whole request; the signature follows LoteRps.
        /// </summary>
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// NumeroLote and Protocolo are both strings, so only ItemsElementName tells them apart. A
        /// response carrying NumeroLote, DataRecebimento and Protocolo yields three Items and three
        /// matching names at the same indexes.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items { get; set; }
        /// <summary>
        /// When writing, this must have the same length as Items, entry for entry, because each
        /// name labels the item at its index.
        /// </summary>
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class GerarNfseEnvio
    {
        /// <summary>
        /// The property type stops a plain tcLoteRps from being assigned at compile time, and
        /// because the declared and runtime types match, no xsi:type is written.
        /// </summary>
        public tcLoteRps3 LoteRps { get; set; }
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class GerarNfseResposta
    {
        /// <summary>
        /// Holds whichever of the three elements arrived. The three types differ, so test the
        /// runtime type (is or as) to know which one it is.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(GerarNfseRespostaListaNfse))]
        public object Item { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class GerarNfseRespostaListaNfse
    {
        /// <summary>
        /// Each CompNfse is written directly under ListaNfse.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public string Protocolo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarSituacaoLoteRpsResposta
    {
        /// <summary>
        /// Each element name has its own type, so no choice array is needed, unlike in
        /// EnviarLoteRpsResposta. A Situacao arrives as a boxed sbyte, so (int)item throws
        /// InvalidCastException; unbox to sbyte first.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Situacao", typeof(sbyte))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object[] Items { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        /// <summary>
        /// Same shape as ConsultarSituacaoLoteRpsEnvio; only the root element name differs.
        /// </summary>
        public string Protocolo { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// Holds an array of CompNfse, the same as GerarNfseRespostaListaNfse.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// A CompNfse arrives here directly, with no ListaNfse wrapper around it.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public string NumeroNfse { get; set; }
        /// <summary>
        /// Every member is a reference type, so each filter left null is omitted from the request.
        /// </summary>
        public ConsultarNfseEnvioPeriodoEmissao PeriodoEmissao { get; set; }
        public tcIdentificacaoTomador Tomador { get; set; }
        public tcIdentificacaoIntermediarioServico IntermediarioServico { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseEnvioPeriodoEmissao
    {
        /// <summary>
        /// Both dates are written date-only and always appear when PeriodoEmissao is set, since
        /// DateTime here has no Specified flag.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataInicial { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DataFinal { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRespostaListaNfse
    {
        /// <summary>
        /// Holds a single CompNfse, not an array as in the other ListaNfse classes.
        /// </summary>
        public tcCompNfse CompNfse { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        /// <summary>
        /// Has no Signature member of its own; the only signature slot in this request is inside
        /// Pedido.
        /// </summary>
        public tcPedidoCancelamento Pedido { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Holds either a RetCancelamento or a ListaMensagemRetorno; check the runtime type after
        /// reading.
        /// </summary>
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class RetCancelamento
    {
        /// <summary>
        /// Each NfseCancelamento is written directly under RetCancelamento.
        /// </summary>
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class cabecalho
    {
        /// <summary>
        /// versaoDados is a child element and versao an attribute. The root element is named
        /// cabecalho, after the class, since XmlRoot gives no name.
        /// </summary>
        public string versaoDados { get; set; }
        [XmlAttribute]
        public string versao { get; set; }
    }

    /// <summary>
    /// Has no XmlType, so it is not one of the serialized schema types. The Description text can be
    /// read through reflection. Values start at 1, so default(TipoNaturezaOperacao), which is 0,
    /// names no member.
    /// </summary>
    public enum TipoNaturezaOperacao
    {
        [Description("Tributação no município")]
        TributacaoNoMunicipio = 1,
        [Description("Tributação fora do município")]
        TributacaoForaDoMunicipio = 2,
        [Description("Isenção")]
        Isencao = 3,
        [Description("Imune")]
        Imune = 4,
        [Description("Exigibilidade suspensa por decisão judicial")]
        ExigibilidadeSuspensaDecisaoJudicial = 5,
        [Description("Exigibilidade suspensa por procedimento administrativo")]
        ExigibilidadeSuspensaProcedimentoAdministrativo = 6,
    }

    /// <summary>
    /// Nenhum is 0, so the enum's default value is Nenhum.
    /// </summary>
    public enum TipoRegimeEspecialTributacao
    {
        [Description("Nenhum")]
        Nenhum = 0,
        [Description("Microempresa municipal")]
        MicroempresaMunicipal = 1,
        [Description("Estimativa")]
        Estimativa = 2,
        [Description("Sociedade de profissionais")]
        SociedadeDeProfissionais = 3,
        [Description("Cooperativa")]
        Cooperativa = 4,
    }
}
