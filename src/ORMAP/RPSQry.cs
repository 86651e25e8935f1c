// Filter for RPSDAL.GetInstances: each member set narrows the RPS rows returned.
namespace QUAVIREX.NFSe.ORMAP
{
    public class RPSQry
    {
        public string empresa { get; set; }
        public string numeroLote { get; set; }
    }
}
