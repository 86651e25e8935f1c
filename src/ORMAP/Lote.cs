// Lot of RPS sent to the city's web service, with its XML, protocol and return.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class Lote : BusinessObject
    {
        /// <summary>
        /// Together with empresa, this forms the key. Each company has its own run of lot numbers.
        /// </summary>
        public int numeroLote { get; set; }
        public string empresa { get; set; }
        public TipoModoComunicacao modoComunicacao { get; set; }
        public TipoCodigoSituacaoLote codigoSituacao { get; set; }
        public string errosValidacaoXML { get; set; }
        public string xmlRetorno { get; set; }
        public string protocolo { get; set; }
        public string xmlLote { get; set; }
        public bool erroEnvio { get; set; }

        public override DALObject GetDAL()
        {
            return LoteDAL.Instance;
        }

        public override string GetKeyString()
        {
            // The key joins the lot number and company with '|'. For example, lot 12 of company
            // "ABC" gives "12|ABC".
            return string.Format("{0}|{1}", numeroLote, empresa);
        }

        /// <summary>
        /// SetKey splits on '|' and parses the first part as int, so "12|ABC" sets numeroLote 12
        /// and empresa "ABC".
        /// </summary>
        public override void SetKey(string keyString)
        {
            string[] chave = keyString.Split('|');
            numeroLote = int.Parse(chave[0]);
            empresa = chave[1];
        }

        public override string GetObjectDescription()
        {
            return "Lote " + numeroLote;
        }
    }
}
