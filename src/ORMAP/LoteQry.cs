// Filter for LoteDAL.GetInstances and GetMax: each member set narrows the Lote rows.
namespace QUAVIREX.NFSe.ORMAP
{
    public class LoteQry
    {
        public string empresa { get; set; }
        public string codigoSituacao { get; set; }
        public string numeroLote { get; set; }
    }
}
