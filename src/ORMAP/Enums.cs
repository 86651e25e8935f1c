// Situation and mode codes, stored as int.
namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// NFSeDAL casts these values to and from int, so renumbering a member changes the meaning of
    /// rows already stored.
    /// </summary>
    public enum TipoCodigoSituacaoNFSe
    {
        NotaCriada = 0,
        NotaProcessada = 1,
        NotaCancelada = 2,
        ReimpressaoPendente = 3,
        NotaSubstituida = -2
    }

    // 1, 2, 3 and 5 are the signer's own failure codes; 4 and 11 are AssinaXML's.
    public enum TipoCodigoSituacaoRPS
    {
        Pronto = 0,
        RpsJaEnviado = 6,
        NumeroDoRpsNaoCondizComOConteudo = 7,
        FalhaNoSchemaXML = 8,
        FalhaNaAssinatura = 9,
        CaminhoDeSchemaXMLNaoEncontrado = 10,
        ValidoENecessitaGerarRecibosPelaAutomacao = 12,
        ComReciboDoLote = 13,
        ErroDeProcessamentoLote = 14,
        AbortadoPelaAutomacao = 15
    }

    /// <summary>
    /// LoteDAL stores this enum, and TipoModoComunicacao, as int; an unknown stored number casts to
    /// an unnamed value without error.
    /// </summary>
    public enum TipoCodigoSituacaoLote
    {
        NaoEnviado = 0,
        Processando = 1,
        ComRecibo = 2,
        DadosInvalidos = 3,
        FalhaValidacao = 4,
        AbortadoPelaAutomacao = 5
    }

    /// <summary>
    /// Sincrono is 0, so a Lote built without setting the mode is stored as synchronous.
    /// </summary>
    public enum TipoModoComunicacao
    {
        Sincrono = 0,
        Assincrona = 1
    }

    public enum TipoModoOperacao
    {
        moHomologacao = 0,
        moProducao = 1
    }
}
