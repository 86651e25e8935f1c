// Maps NFSe objects to the NFSe table.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Data access for NFSe, returned by NFSe.GetDAL.
    /// </summary>
    public class NFSeDAL : DALObject
    {
        private static NFSeDAL _instance;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static NFSeDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new NFSeDAL();
                return _instance;
            }
        }

        /// <summary>
        /// Insert reuses the update parameter set, which starts with the key. All nine columns of
        /// the INSERT are bound.
        /// </summary>
        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateUpdateParameters(businessObject, cmd);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            NFSe nfse = (NFSe)businessObject;
            CreateParameter(cmd, "@NumeroNFSe", DbType.String, nfse.numeroNFSe);
            CreateParameter(cmd, "@Empresa", DbType.String, nfse.empresa);
        }

        /// <summary>
        /// After the key, idRPS is bound as Int32 and the situation as its int value. The text
        /// columns follow in SQL order.
        /// </summary>
        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            NFSe nfse = (NFSe)businessObject;
            CreateKeyParameters(businessObject, cmd);
            CreateParameter(cmd, "@IdRPS", DbType.Int32, nfse.idRPS);
            CreateParameter(cmd, "@XmlNFSe", DbType.String, nfse.xmlNFSe);
            CreateParameter(cmd, "@CodigoSituacao", DbType.Int32, (int)nfse.codigoSituacao);
            CreateParameter(cmd, "@SubstituidaPor", DbType.String, nfse.substituidaPor);
            CreateParameter(cmd, "@XmlCancelamento", DbType.String, nfse.xmlCancelamento);
            CreateParameter(cmd, "@XmlCancelamentoRetorno", DbType.String, nfse.xmlCancelamentoRetorno);
            CreateParameter(cmd, "@ErroCancelamento", DbType.String, nfse.erroCancelamento);
        }

        /// <summary>
        /// Loads a row between BeginInit and EndInit. The finally block leaves init mode even when
        /// a conversion throws.
        /// </summary>
        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            NFSe nfse = (NFSe)businessObject;
            nfse.BeginInit();
            try
            {
                nfse.numeroNFSe = Utils.FieldAsString(dataReader, "NumeroNFSe");
                nfse.empresa = Utils.FieldAsString(dataReader, "Empresa");
                // IdRPS goes through Convert.ToInt32, so integer columns of other widths still
                // load.
                nfse.idRPS = Convert.ToInt32(dataReader["IdRPS"]);
                nfse.xmlNFSe = Utils.FieldAsString(dataReader, "XmlNFSe");
                // The stored int is cast without a range check. -2 maps to NotaSubstituida, and
                // numbers with no member still load.
                nfse.codigoSituacao = (TipoCodigoSituacaoNFSe)Convert.ToInt32(dataReader["CodigoSituacao"]);
                nfse.substituidaPor = Utils.FieldAsString(dataReader, "SubstituidaPor");
                nfse.xmlCancelamento = Utils.FieldAsString(dataReader, "XmlCancelamento");
                nfse.xmlCancelamentoRetorno = Utils.FieldAsString(dataReader, "XmlCancelamentoRetorno");
                nfse.erroCancelamento = Utils.FieldAsString(dataReader, "ErroCancelamento");
                // Stored and unchanged, so a later save updates the row keyed on NumeroNFSe and
                // Empresa.
                nfse.isRecorded = true;
                nfse.isModified = false;
            }
            finally
            {
                nfse.EndInit();
            }
        }

        protected override Type GetCollectorType()
        {
            // NFSeQry supplies the filters for GetInstances.
            return typeof(NFSeQry);
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(NFSe);
        }

        protected override string GetInsertStatement()
        {
            return @"INSERT INTO NFSe (NumeroNFSe, Empresa, IdRPS, XmlNFSe, CodigoSituacao, SubstituidaPor,
                XmlCancelamento, XmlCancelamentoRetorno, ErroCancelamento)
                VALUES (@NumeroNFSe, @Empresa, @IdRPS, @XmlNFSe, @CodigoSituacao, @SubstituidaPor,
                @XmlCancelamento, @XmlCancelamentoRetorno, @ErroCancelamento)";
        }

        protected override string GetUpdateStatement()
        {
            // The update can point the note at another RPS through IdRPS. Its number and company
            // are only matched, never changed.
            return @"UPDATE NFSe SET IdRPS = @IdRPS, XmlNFSe = @XmlNFSe, CodigoSituacao = @CodigoSituacao,
                SubstituidaPor = @SubstituidaPor, XmlCancelamento = @XmlCancelamento,
                XmlCancelamentoRetorno = @XmlCancelamentoRetorno, ErroCancelamento = @ErroCancelamento
                WHERE NumeroNFSe = @NumeroNFSe AND Empresa = @Empresa";
        }

        protected override string GetDeleteStatement()
        {
            // The delete removes only the row with this number for this company. A note with the
            // same number under another company remains.
            return "DELETE FROM NFSe WHERE NumeroNFSe = @NumeroNFSe AND Empresa = @Empresa";
        }

        protected override string GetSelectStatement()
        {
            // Both markers are SQL line comments, so the unreplaced query returns every NFS-e,
            // unordered.
            return @"SELECT NumeroNFSe, Empresa, IdRPS, XmlNFSe, CodigoSituacao, SubstituidaPor,
                XmlCancelamento, XmlCancelamentoRetorno, ErroCancelamento
                FROM NFSe
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "NFSe";
        }
    }
}
