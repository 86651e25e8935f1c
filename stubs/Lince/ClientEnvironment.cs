// Stand-in for the maker's QUAVIREX.Lince framework: holds the PostgreSQL connection string.
using System.Data;
using Npgsql;

namespace QUAVIREX.Lince
{
    public class ClientEnvironment
    {
        private readonly string _connectionString;

        public ClientEnvironment(string connectionString)
        {
            _connectionString = connectionString;
        }

        internal IDbConnection Abre()
        {
            NpgsqlConnection con = new NpgsqlConnection(_connectionString);
            con.Open();
            return con;
        }
    }
}
