// Maps Lote objects to the Lote table; GetMax gives the next lot number under a filter.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Data access for Lote, returned by Lote.GetDAL. It is the only DAL shown here that defines
    /// GetMaxSelect.
    /// </summary>
    public class LoteDAL : DALObject
    {
        private static LoteDAL _instance;

        public static LoteDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new LoteDAL();
                return _instance;
            }
        }

        /// <summary>
        /// Insert reuses the update parameter set. That set already begins with the two key
        /// parameters, so all nine INSERT columns get bound.
        /// </summary>
        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateUpdateParameters(businessObject, cmd);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            Lote lote = (Lote)businessObject;
            CreateParameter(cmd, "@NumeroLote", DbType.Int32, lote.numeroLote);
            CreateParameter(cmd, "@Empresa", DbType.String, lote.empresa);
        }

        /// <summary>
        /// Both enums are bound as their int values, and erroEnvio as Boolean. The key parameters
        /// go first.
        /// </summary>
        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            Lote lote = (Lote)businessObject;
            CreateKeyParameters(businessObject, cmd);
            CreateParameter(cmd, "@ModoComunicacao", DbType.Int32, (int)lote.modoComunicacao);
            CreateParameter(cmd, "@CodigoSituacao", DbType.Int32, (int)lote.codigoSituacao);
            CreateParameter(cmd, "@ErrosValidacaoXML", DbType.String, lote.errosValidacaoXML);
            CreateParameter(cmd, "@XmlRetorno", DbType.String, lote.xmlRetorno);
            CreateParameter(cmd, "@Protocolo", DbType.String, lote.protocolo);
            CreateParameter(cmd, "@XmlLote", DbType.String, lote.xmlLote);
            CreateParameter(cmd, "@ErroEnvio", DbType.Boolean, lote.erroEnvio);
        }

        /// <summary>
        /// Loads a row inside BeginInit and EndInit. The finally block leaves init mode even if a
        /// conversion throws.
        /// </summary>
        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            Lote lote = (Lote)businessObject;
            lote.BeginInit();
            try
            {
                lote.numeroLote = Convert.ToInt32(dataReader["NumeroLote"]);
                lote.empresa = Utils.FieldAsString(dataReader, "Empresa");
                // The int is cast to the enum without a range check, so a stored number with no
                // member still loads.
                lote.modoComunicacao = (TipoModoComunicacao)Convert.ToInt32(dataReader["ModoComunicacao"]);
                lote.codigoSituacao = (TipoCodigoSituacaoLote)Convert.ToInt32(dataReader["CodigoSituacao"]);
                lote.errosValidacaoXML = Utils.FieldAsString(dataReader, "ErrosValidacaoXML");
                lote.xmlRetorno = Utils.FieldAsString(dataReader, "XmlRetorno");
                lote.protocolo = Utils.FieldAsString(dataReader, "Protocolo");
                lote.xmlLote = Utils.FieldAsString(dataReader, "XmlLote");
                // Convert.ToBoolean accepts a bool column and also numeric values, where 0 is
                // false and anything else is true.
                lote.erroEnvio = Convert.ToBoolean(dataReader["ErroEnvio"]);
                // Stored and unchanged, so the next save of this object runs the UPDATE keyed on
                // NumeroLote and Empresa.
                lote.isRecorded = true;
                lote.isModified = false;
            }
            finally
            {
                lote.EndInit();
            }
        }

        protected override Type GetCollectorType()
        {
            // LoteQry members narrow GetInstances and GetMax. Per LoteQry's own comment, each
            // member that is set adds a filter on Lote rows.
            return typeof(LoteQry);
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(Lote);
        }

        protected override string GetInsertStatement()
        {
            return @"INSERT INTO Lote (NumeroLote, Empresa, ModoComunicacao, CodigoSituacao, ErrosValidacaoXML,
                XmlRetorno, Protocolo, XmlLote, ErroEnvio)
                VALUES (@NumeroLote, @Empresa, @ModoComunicacao, @CodigoSituacao, @ErrosValidacaoXML,
                @XmlRetorno, @Protocolo, @XmlLote, @ErroEnvio)";
        }

        protected override string GetUpdateStatement()
        {
            // The key columns are only matched, never set. Moving a lot to another number or
            // company needs a delete and an insert.
            return @"UPDATE Lote SET ModoComunicacao = @ModoComunicacao, CodigoSituacao = @CodigoSituacao,
                ErrosValidacaoXML = @ErrosValidacaoXML, XmlRetorno = @XmlRetorno, Protocolo = @Protocolo,
                XmlLote = @XmlLote, ErroEnvio = @ErroEnvio
                WHERE NumeroLote = @NumeroLote AND Empresa = @Empresa";
        }

        protected override string GetDeleteStatement()
        {
            return "DELETE FROM Lote WHERE NumeroLote = @NumeroLote AND Empresa = @Empresa";
        }

        protected override string GetSelectStatement()
        {
            // Both markers are SQL line comments, so an unreplaced query reads every lot,
            // unordered.
            return @"SELECT NumeroLote, Empresa, ModoComunicacao, CodigoSituacao, ErrosValidacaoXML,
                XmlRetorno, Protocolo, XmlLote, ErroEnvio
                FROM Lote
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "Lote";
        }

        /// <summary>
        /// The next free lot number. With no matching rows, MAX is NULL and COALESCE gives 0 + 1 =
        /// 1; if the highest is 41, it gives 42. The where marker limits which rows count, such as
        /// a single company.
        /// </summary>
        protected override string GetMaxSelect()
        {
            return "SELECT COALESCE(MAX(NumeroLote), 0) + 1 FROM Lote --<where auto>--";
        }
    }
}
