// Automation settings for one company: web service access, lot sizes, printing and folders.
namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Program.LeParametro fills each property from the appSettings key with the same name, so
    /// renaming a property changes the key it reads. A missing key leaves the default: null, false
    /// or 0.
    /// </summary>
    public class Parametro
    {
        public string empresa { get; set; }
        public string iMunicipal { get; set; }
        public string certificado { get; set; }
        public bool usaWService { get; set; }
        /// <summary>
        /// Read with Enum.Parse, so the setting must be a TipoModoOperacao member name or its
        /// number, in matching case.
        /// </summary>
        public TipoModoOperacao modoOperacao { get; set; }
        public bool prx { get; set; }
        public string prxUrl { get; set; }
        public string prxUsr { get; set; }
        public string prxPsw { get; set; }
        public string prxDmn { get; set; }
        /// <summary>
        /// Int settings are converted with the invariant culture, so "30" becomes 30 and "3,5"
        /// throws.
        /// </summary>
        public int timeout { get; set; }
        public int tempoParaLote { get; set; }
        public int qtdeRPSPorLotesSinc { get; set; }
        public int qtdeRPSPorLotesAssinc { get; set; }
        public bool sincPrioritario { get; set; }
        public int tamMaximoLoteKB { get; set; }
        public bool impressaoAutomatica { get; set; }
        public bool geraPdfAutomatico { get; set; }
        public string nomeImpressora { get; set; }
        public string pastaEntrada { get; set; }
        public string pastaSaida { get; set; }
        public string pastaRecibo { get; set; }
        public string pastaNFSe { get; set; }
        public string pastaXSD { get; set; }
        public string pastaImpressao { get; set; }
    }
}
