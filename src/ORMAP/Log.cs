// Error message logged by the automation for a company; Id and time are set by the database.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class Log : BusinessObject
    {
        public int id { get; set; }
        public string empresa { get; set; }
        public string mensagem { get; set; }

        public override DALObject GetDAL()
        {
            return LogDAL.Instance;
        }

        public override string GetKeyString()
        {
            return string.Format("{0}", id);
        }

        public override void SetKey(string keyString)
        {
            id = int.Parse(keyString);
        }

        public override string GetObjectDescription()
        {
            return mensagem;
        }
    }
}
