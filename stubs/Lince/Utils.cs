// Stand-in for the maker's QUAVIREX.Lince framework: data reader helpers.
using System;
using System.Data;

namespace QUAVIREX.Lince
{
    public static class Utils
    {
        public static string FieldAsString(IDataReader dataReader, string column)
        {
            object valor = dataReader[column];
            return valor == DBNull.Value ? "" : Convert.ToString(valor);
        }
    }
}
