// City named by its IBGE code; a reference table the user fills.
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class Municipio : BusinessObject
    {
        /// <summary>
        /// Key of the row, kept as text. SetKey stores the key string without parsing.
        /// </summary>
        public string codigoMunicipio { get; set; }
        public string nomeMunicipio { get; set; }

        public override DALObject GetDAL()
        {
            return MunicipioDAL.Instance;
        }

        public override string GetKeyString()
        {
            return string.Format("{0}", codigoMunicipio);
        }

        public override void SetKey(string keyString)
        {
            codigoMunicipio = keyString;
        }

        public override string GetObjectDescription()
        {
            // The description shown for a city is its name.
            return nomeMunicipio;
        }
    }
}
