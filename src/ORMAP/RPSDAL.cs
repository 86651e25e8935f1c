// Maps RPS objects to the RPS table; Id is a serial the database fills on insert.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    public class RPSDAL : DALObject
    {
        private static RPSDAL _instance;

        /// <summary>
        /// Created on first read and reused after that; RPS.GetDAL hands out this same object.
        /// </summary>
        public static RPSDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new RPSDAL();
                return _instance;
            }
        }

        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            // Insert binds the same seven parameters as update: four key parameters and three data
            // parameters. No @Id is bound because the database fills that column.
            CreateUpdateParameters(businessObject, cmd);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            RPS rps = (RPS)businessObject;
            CreateParameter(cmd, "@NumeroRPS", DbType.String, rps.numeroRPS);
            CreateParameter(cmd, "@SerieRPS", DbType.String, rps.serieRPS);
            CreateParameter(cmd, "@Empresa", DbType.String, rps.empresa);
            CreateParameter(cmd, "@NumeroLote", DbType.Int32, rps.numeroLote);
        }

        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            RPS rps = (RPS)businessObject;
            // The key parameters are added first and the data parameters after them; together they
            // cover every name the insert and update statements use.
            CreateKeyParameters(businessObject, cmd);
            CreateParameter(cmd, "@ErrosValidacaoXML", DbType.String, rps.errosValidacaoXML);
            // Stored as the enum's int value. DataReaderToPersistentObject casts that int back to
            // TipoCodigoSituacaoRPS.
            CreateParameter(cmd, "@CodigoSituacao", DbType.Int32, (int)rps.codigoSituacao);
            CreateParameter(cmd, "@XmlRPS", DbType.String, rps.xmlRPS);
        }

        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            RPS rps = (RPS)businessObject;
            // BeginInit and EndInit bracket the loading, and the finally block makes EndInit run
            // even when a conversion throws partway through.
            rps.BeginInit();
            try
            {
                // Convert.ToInt32 throws InvalidCastException on DBNull, so Id, NumeroLote and
                // CodigoSituacao must be non-null in every row read.
                rps.id = Convert.ToInt32(dataReader["Id"]);
                rps.numeroRPS = Utils.FieldAsString(dataReader, "NumeroRPS");
                rps.serieRPS = Utils.FieldAsString(dataReader, "SerieRPS");
                rps.empresa = Utils.FieldAsString(dataReader, "Empresa");
                rps.numeroLote = Convert.ToInt32(dataReader["NumeroLote"]);
                rps.errosValidacaoXML = Utils.FieldAsString(dataReader, "ErrosValidacaoXML");
                rps.codigoSituacao = (TipoCodigoSituacaoRPS)Convert.ToInt32(dataReader["CodigoSituacao"]);
                rps.xmlRPS = Utils.FieldAsString(dataReader, "XmlRPS");
                // Marks the object as matching a stored row with no pending changes.
                rps.isRecorded = true;
                rps.isModified = false;
            }
            finally
            {
                rps.EndInit();
            }
        }

        protected override Type GetCollectorType()
        {
            // Names RPSQry as the filter type that goes with this DAL.
            return typeof(RPSQry);
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(RPS);
        }

        protected override string GetInsertStatement()
        {
            // RETURNING * makes the insert hand back the new row, including the Id the database
            // assigned.
            return @"INSERT INTO RPS (NumeroRPS, SerieRPS, Empresa, NumeroLote, ErrosValidacaoXML, CodigoSituacao, XmlRPS)
                VALUES (@NumeroRPS, @SerieRPS, @Empresa, @NumeroLote, @ErrosValidacaoXML, @CodigoSituacao, @XmlRPS)
                RETURNING *";
        }

        protected override string GetUpdateStatement()
        {
            // Only the three data columns are set, and the four key columns pick the row. If an
            // RPS has its key members changed after it was read, this statement updates a
            // different row or none.
            return @"UPDATE RPS SET ErrosValidacaoXML = @ErrosValidacaoXML, CodigoSituacao = @CodigoSituacao, XmlRPS = @XmlRPS
                WHERE NumeroRPS = @NumeroRPS AND SerieRPS = @SerieRPS AND Empresa = @Empresa AND NumeroLote = @NumeroLote";
        }

        protected override string GetDeleteStatement()
        {
            return @"DELETE FROM RPS
                WHERE NumeroRPS = @NumeroRPS AND SerieRPS = @SerieRPS AND Empresa = @Empresa AND NumeroLote = @NumeroLote";
        }

        protected override string GetSelectStatement()
        {
            // The --<where auto>-- and --<orderby>-- markers are SQL line comments. Left
            // unreplaced, the text runs as a plain select of every row.
            return @"SELECT Id, NumeroRPS, SerieRPS, Empresa, NumeroLote, ErrosValidacaoXML, CodigoSituacao, XmlRPS
                FROM RPS
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "RPS";
        }
    }
}
