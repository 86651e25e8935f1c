// NFS-e emitted for an RPS, with its XML and its cancellation data.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class NFSe : BusinessObject
    {
        /// <summary>
        /// Links the note to its RPS. It is stored and updatable but is not part of the key.
        /// </summary>
        public int idRPS { get; set; }
        public string empresa { get; set; }
        public string numeroNFSe { get; set; }
        public string xmlNFSe { get; set; }
        public TipoCodigoSituacaoNFSe codigoSituacao { get; set; }
        public string substituidaPor { get; set; }
        public string xmlCancelamento { get; set; }
        public string xmlCancelamentoRetorno { get; set; }
        public string erroCancelamento { get; set; }

        public override DALObject GetDAL()
        {
            return NFSeDAL.Instance;
        }

        public override string GetKeyString()
        {
            // The key is the note number plus company, joined by '|'. Number "150" of company
            // "ABC" gives "150|ABC".
            return string.Format("{0}|{1}", numeroNFSe, empresa);
        }

        public override void SetKey(string keyString)
        {
            // numeroNFSe stays text here, so "00150|ABC" keeps its leading zeros.
            string[] chave = keyString.Split('|');
            numeroNFSe = chave[0];
            empresa = chave[1];
        }

        public override string GetObjectDescription()
        {
            return "NFS-e " + numeroNFSe;
        }
    }
}
