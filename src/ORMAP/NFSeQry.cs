// Filter for NFSeDAL.GetInstances: each member set narrows the NFSe rows returned.
namespace QUAVIREX.NFSe.ORMAP
{
    public class NFSeQry
    {
        public string numeroNFSe { get; set; }
        public string empresa { get; set; }
        public string codigoSituacao { get; set; }
        public bool substituidaPor_Vazio { get; set; }
    }
}
