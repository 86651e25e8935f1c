// RPS (provisional service receipt) read from the input folder, signed and put in a lot.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class RPS : BusinessObject
    {
        public int id { get; set; }
        public string numeroRPS { get; set; }
        public string serieRPS { get; set; }
        public string empresa { get; set; }
        public int numeroLote { get; set; }
        public string errosValidacaoXML { get; set; }
        public TipoCodigoSituacaoRPS codigoSituacao { get; set; }
        public string xmlRPS { get; set; }

        /// <summary>
        /// Returns the shared RPSDAL instance.
        /// </summary>
        public override DALObject GetDAL()
        {
            return RPSDAL.Instance;
        }

        public override string GetKeyString()
        {
            // Joins the key members with '|' in the order SetKey reads them back. For example,
            // numeroRPS "15", serieRPS "A", empresa "01" and numeroLote 7 give "15|A|01|7".
            return string.Format("{0}|{1}|{2}|{3}", numeroRPS, serieRPS, empresa, numeroLote);
        }

        public override void SetKey(string keyString)
        {
            string[] chave = keyString.Split('|');
            numeroRPS = chave[0];
            serieRPS = chave[1];
            empresa = chave[2];
            // int.Parse throws on a non-numeric fourth part, and a string with fewer than four
            // parts throws IndexOutOfRangeException.
            numeroLote = int.Parse(chave[3]);
        }

        public override string GetObjectDescription()
        {
            return "RPS " + numeroRPS + " série " + serieRPS;
        }
    }
}
