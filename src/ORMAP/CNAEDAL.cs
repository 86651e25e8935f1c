// Maps CNAE objects to the CNAE table.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Data access for CNAE, reached through Instance, which the CNAE object returns from GetDAL.
    /// </summary>
    public class CNAEDAL : DALObject
    {
        private static CNAEDAL _instance;

        /// <summary>
        /// Created on first use, then the same object is returned on every later call.
        /// </summary>
        public static CNAEDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new CNAEDAL();
                return _instance;
            }
        }

        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateUpdateParameters(businessObject, cmd);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateParameter(cmd, "@Codigo", DbType.String, ((CNAE)businessObject).codigo);
        }

        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateKeyParameters(businessObject, cmd);
            CreateParameter(cmd, "@Descricao", DbType.String, ((CNAE)businessObject).descricao);
        }

        /// <summary>
        /// BeginInit and EndInit wrap the loading, and the finally block ends init mode even if a
        /// field read throws.
        /// </summary>
        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            CNAE cnae = (CNAE)businessObject;
            cnae.BeginInit();
            try
            {
                cnae.codigo = Utils.FieldAsString(dataReader, "Codigo");
                cnae.descricao = Utils.FieldAsString(dataReader, "Descricao");
                // The object is marked as stored and unchanged, so a later save takes the update
                // path rather than the insert path.
                cnae.isRecorded = true;
                cnae.isModified = false;
            }
            finally
            {
                cnae.EndInit();
            }
        }

        /// <summary>
        /// No filter class exists for CNAE, unlike LoteDAL, which returns LoteQry.
        /// </summary>
        protected override Type GetCollectorType()
        {
            return null;
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(CNAE);
        }

        protected override string GetInsertStatement()
        {
            return "INSERT INTO CNAE (Codigo, Descricao) VALUES (@Codigo, @Descricao)";
        }

        protected override string GetUpdateStatement()
        {
            // Codigo is only matched, never set, so changing a code takes a delete and a new
            // insert.
            return "UPDATE CNAE SET Descricao = @Descricao WHERE Codigo = @Codigo";
        }

        protected override string GetDeleteStatement()
        {
            return "DELETE FROM CNAE WHERE Codigo = @Codigo";
        }

        protected override string GetSelectStatement()
        {
            // The --<where auto>-- and --<orderby>-- markers are SQL line comments, so left
            // unreplaced the query reads every row in no set order.
            return @"SELECT Codigo, Descricao
                FROM CNAE
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "CNAE";
        }
    }
}
