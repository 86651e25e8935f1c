// Activity code (7-digit CNAE or municipal taxation code) with its description; a reference table.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class CNAE : BusinessObject
    {
        public string codigo { get; set; }
        public string descricao { get; set; }

        public override DALObject GetDAL()
        {
            return CNAEDAL.Instance;
        }

        public override string GetKeyString()
        {
            return string.Format("{0}", codigo);
        }

        public override void SetKey(string keyString)
        {
            codigo = keyString;
        }

        public override string GetObjectDescription()
        {
            return descricao;
        }
    }
}
