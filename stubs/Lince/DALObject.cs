/*
 * Stand-in for the maker's QUAVIREX.Lince framework: runs a DAL's statements on PostgreSQL.
 * A parameter "@X" names column X. Select statements carry the markers --<where auto>-- and
 * --<orderby>--; query objects fill the first from their set members.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using Npgsql;

namespace QUAVIREX.Lince
{
    public abstract class DALObject
    {
        protected abstract void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd);
        protected abstract void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd);
        protected abstract void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd);
        protected abstract void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical);
        protected abstract Type GetCollectorType();
        protected abstract Type GetPersistentObjectType();
        protected abstract string GetInsertStatement();
        protected abstract string GetUpdateStatement();
        protected abstract string GetDeleteStatement();
        protected abstract string GetSelectStatement();
        protected abstract string GetEntityName();

        protected virtual string GetMaxSelect()
        {
            return "";
        }

        protected void CreateParameter(IDbCommand cmd, string name, DbType type, object value)
        {
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = type;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        public BusinessObject Find(string key, ClientEnvironment env)
        {
            BusinessObject bo = (BusinessObject)Activator.CreateInstance(GetPersistentObjectType());
            using (IDbConnection con = env.Abre())
            {
                if (!Carrega(con, bo, key.Split('|')))
                    throw new Exception(GetEntityName() + " não encontrado(a): " + key);
            }
            return bo;
        }

        public ArrayList GetInstances(object query, ClientEnvironment env)
        {
            ArrayList lista = new ArrayList();
            using (IDbConnection con = env.Abre())
            {
                IDbCommand cmd = con.CreateCommand();
                cmd.CommandText = Filtra(GetSelectStatement(), query, cmd);
                using (IDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        BusinessObject bo = (BusinessObject)Activator.CreateInstance(GetPersistentObjectType());
                        Le(dr, bo);
                        lista.Add(bo);
                    }
                }
            }
            return lista;
        }

        public int GetMax(object query, ClientEnvironment env)
        {
            using (IDbConnection con = env.Abre())
            {
                IDbCommand cmd = con.CreateCommand();
                cmd.CommandText = Filtra(GetMaxSelect(), query, cmd);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public void Delete(BusinessObject businessObject, ClientEnvironment env)
        {
            string sql = GetDeleteStatement();
            using (IDbConnection con = env.Abre())
            {
                IDbCommand cmd = con.CreateCommand();
                cmd.CommandText = sql;
                CreateKeyParameters(businessObject, cmd);
                cmd.ExecuteNonQuery();
            }
        }

        // Inserts a new object, or updates a recorded one that changed since it was loaded or saved.
        // An insert ending in RETURNING * fills the object from the returned row, so values made by
        // the database come back.
        internal void Save(BusinessObject bo, ClientEnvironment env)
        {
            if (bo.isRecorded && !bo.isModified && Retrato(bo) == bo.retrato)
                return;
            using (IDbConnection con = env.Abre())
            {
                IDbCommand cmd = con.CreateCommand();
                if (bo.isRecorded)
                {
                    cmd.CommandText = GetUpdateStatement();
                    CreateUpdateParameters(bo, cmd);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    cmd.CommandText = GetInsertStatement();
                    CreateInsertParameters(bo, cmd);
                    using (IDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            Le(dr, bo);
                    }
                }
            }
            bo.retrato = Retrato(bo);
            bo.isRecorded = true;
            bo.isModified = false;
        }

        // Reads into bo the row whose key parameters take the values partes.
        private bool Carrega(IDbConnection con, BusinessObject bo, string[] partes)
        {
            IDbCommand cmd = con.CreateCommand();
            CreateKeyParameters(bo, cmd);
            string where = "";
            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                IDbDataParameter p = (IDbDataParameter)cmd.Parameters[i];
                p.Value = p.DbType == DbType.Int32 ? (object)int.Parse(partes[i]) : partes[i];
                string nome = p.ParameterName.TrimStart('@');
                where += (i == 0 ? "WHERE " : " AND ") + nome + " = @" + nome;
            }
            cmd.CommandText = Monta(GetSelectStatement(), where);
            using (IDataReader dr = cmd.ExecuteReader())
            {
                if (!dr.Read())
                    return false;
                Le(dr, bo);
                return true;
            }
        }

        private void Le(IDataReader dr, BusinessObject bo)
        {
            DataReaderToPersistentObject(dr, bo, "");
            bo.retrato = Retrato(bo);
        }

        private string Retrato(BusinessObject bo)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            CreateUpdateParameters(bo, cmd);
            StringBuilder sb = new StringBuilder();
            foreach (IDataParameter p in cmd.Parameters)
                sb.Append(p.Value == DBNull.Value ? "\0" : Convert.ToString(p.Value, CultureInfo.InvariantCulture)).Append('\u0001');
            return sb.ToString();
        }

        // A set string member X filters CAST(X AS VARCHAR) = @X; a true bool X_Vazio asks X empty.
        private string Filtra(string sql, object query, IDbCommand cmd)
        {
            string where = "";
            foreach (MemberInfo m in query.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object valor = m is PropertyInfo ? ((PropertyInfo)m).GetValue(query, null) : m is FieldInfo ? ((FieldInfo)m).GetValue(query) : null;
                string cond = null;
                if (valor is string)
                {
                    cond = "CAST(" + m.Name + " AS VARCHAR) = @" + m.Name;
                    CreateParameter(cmd, "@" + m.Name, DbType.String, valor);
                }
                else if (valor is bool && (bool)valor && m.Name.EndsWith("_Vazio"))
                {
                    string col = m.Name.Substring(0, m.Name.Length - 6);
                    cond = "(" + col + " IS NULL OR CAST(" + col + " AS VARCHAR) = '')";
                }
                if (cond != null)
                    where += (where == "" ? "WHERE " : " AND ") + cond;
            }
            return Monta(sql, where);
        }

        private static string Monta(string sql, string where)
        {
            return sql.Replace("--<where auto>--", where).Replace("--<orderby>--", "");
        }
    }
}
