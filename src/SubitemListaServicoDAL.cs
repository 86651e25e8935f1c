/*
 * Maps service-list entries (a string code plus a description) between SubitemListaServico objects
 * and the SubitemListaServico table by overriding DALObject hooks. Insert and update share one
 * parameter set built from the key parameter plus the description. Rows read back are copied into
 * objects and flagged as recorded and unmodified. Asking for a delete statement throws, so entries
 * are never removed.
 */
using System;
using QUAVIREX.Lince;
using System.Data;
using System.Data.SqlClient;

namespace QUAVIREX.NFSe.Business
{
	public class SubitemListaServicoDAL : DALObject
	{
		private static SubitemListaServicoDAL _instance ;
		/// <summary>
		/// Created on first access and reused for every later call.
		/// </summary>
		public static SubitemListaServicoDAL Instance 
		{
			get 
			{ 
				if (_instance == null)
					_instance = new SubitemListaServicoDAL() ;
				return _instance ; 
			}
		}

		protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
		{
			SubitemListaServico subitemListaServico = (SubitemListaServico)businessObject ;
			// The key is added first so both insert and update bind @SubitemListaServico, and the
			// names match the statement placeholders.
			CreateKeyParameters( businessObject, cmd) ;
			CreateParameter(cmd, "@Descricao", DbType.String, subitemListaServico.descricao);
		}

		protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
		{
			SubitemListaServico subitemListaServico = (SubitemListaServico)businessObject ;
			CreateParameter(cmd, "@SubitemListaServico", DbType.String, subitemListaServico.subItemListaServico);
		}

		protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
		{
			SubitemListaServico subitemListaServico = (SubitemListaServico)businessObject ;
			CreateKeyParameters( businessObject, cmd) ;
			CreateParameter(cmd, "@Descricao", DbType.String, subitemListaServico.descricao);
		}

		protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
		{
			SubitemListaServico subitemListaServico = (SubitemListaServico)businessObject ;
	
			// EndInit sits in finally so it runs even when reading a field throws.
			subitemListaServico.BeginInit() ;
			try
			{
				subitemListaServico.subItemListaServico = QUAVIREX.Lince.Utils.FieldAsString(dataReader, "SubitemListaServico");
				subitemListaServico.descricao = QUAVIREX.Lince.Utils.FieldAsString(dataReader, "Descricao");
				// Marking the object recorded and unmodified keeps a freshly loaded entry from
				// being saved again as new or changed.
				subitemListaServico.isRecorded = true ;
				subitemListaServico.isModified = false;
			}
			finally
			{
				subitemListaServico.EndInit() ;
			}
		}

		protected override Type GetCollectorType()
		{
			return typeof(SubitemListaServicoQry);
		}

		protected override Type GetPersistentObjectType()
		{
			return typeof(SubitemListaServico);
		}

		protected override string GetInsertStatement()
		{
			return @"INSERT INTO SubitemListaServico
                    (SubitemListaServico, Descricao)
                     VALUES
                    (@SubitemListaServico, @Descricao)
                    ";
		}

		protected override string GetUpdateStatement()
		{
			// The code appears only in the WHERE clause, so an update can change the description
			// but never the code.
			return @"UPDATE SubitemListaServico
                        SET 
                            Descricao = @Descricao
                        WHERE 
                            SubitemListaServico = @SubitemListaServico";
		}

		protected override string GetDeleteStatement()
		{
			// Every request for a delete statement throws, with no condition.
			throw new Exception("Esse Registro não pode ser Excluído.");
		}

		protected override string GetSelectStatement()
		{
			// The placeholder markers are SQL comments, so if left in place the query returns
			// every row unordered.
			return @"SELECT 
                    SubitemListaServico, 
                    Descricao
                   FROM SubitemListaServico
                    --<where auto>--
                    --<orderby>--";
		}

		protected override string GetEntityName()
		{
			return @"SubitemListaServico";
		}

		protected string GetMaxSelect() 
		{
			return "";
		}
	}
}
