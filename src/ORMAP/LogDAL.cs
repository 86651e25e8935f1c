// Maps Log objects to the Log table; the insert returns the new row so Id comes back.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Data access for Log, returned by Log.GetDAL.
    /// </summary>
    public class LogDAL : DALObject
    {
        private static LogDAL _instance;

        public static LogDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new LogDAL();
                return _instance;
            }
        }

        /// <summary>
        /// Id is not bound on insert. It comes back from the inserted row.
        /// </summary>
        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            Log log = (Log)businessObject;
            CreateParameter(cmd, "@Empresa", DbType.String, log.empresa);
            CreateParameter(cmd, "@Mensagem", DbType.String, log.mensagem);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateParameter(cmd, "@Id", DbType.Int32, ((Log)businessObject).id);
        }

        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateKeyParameters(businessObject, cmd);
            CreateInsertParameters(businessObject, cmd);
        }

        /// <summary>
        /// Id is read with Convert.ToInt32, so any numeric column type the database returns for Id
        /// is accepted. The text fields go through Utils.FieldAsString.
        /// </summary>
        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            Log log = (Log)businessObject;
            log.BeginInit();
            try
            {
                log.id = Convert.ToInt32(dataReader["Id"]);
                log.empresa = Utils.FieldAsString(dataReader, "Empresa");
                log.mensagem = Utils.FieldAsString(dataReader, "Mensagem");
                // Marks the row as stored and unchanged, so editing the object afterwards leads to
                // an update keyed on this Id.
                log.isRecorded = true;
                log.isModified = false;
            }
            finally
            {
                log.EndInit();
            }
        }

        protected override Type GetCollectorType()
        {
            // No filter class is given for Log, unlike LoteDAL.
            return null;
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(Log);
        }

        protected override string GetInsertStatement()
        {
            return "INSERT INTO Log (Empresa, Mensagem) VALUES (@Empresa, @Mensagem) RETURNING *";
        }

        protected override string GetUpdateStatement()
        {
            return "UPDATE Log SET Empresa = @Empresa, Mensagem = @Mensagem WHERE Id = @Id";
        }

        protected override string GetDeleteStatement()
        {
            return "DELETE FROM Log WHERE Id = @Id";
        }

        protected override string GetSelectStatement()
        {
            // Both markers are SQL line comments, so if left as they are the query returns every
            // log row, unordered.
            return @"SELECT Id, Empresa, Mensagem
                FROM Log
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "Log";
        }
    }
}
