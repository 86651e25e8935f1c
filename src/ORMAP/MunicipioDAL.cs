// Maps Municipio objects to the Municipio table.
using System;
using System.Data;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.ORMAP
{
    /// <summary>
    /// Data access for Municipio, returned by Municipio.GetDAL.
    /// </summary>
    public class MunicipioDAL : DALObject
    {
        private static MunicipioDAL _instance;

        /// <summary>
        /// Built on first access; every later call returns the same instance.
        /// </summary>
        public static MunicipioDAL Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new MunicipioDAL();
                return _instance;
            }
        }

        protected override void CreateInsertParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateUpdateParameters(businessObject, cmd);
        }

        protected override void CreateKeyParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateParameter(cmd, "@CodigoMunicipio", DbType.String, ((Municipio)businessObject).codigoMunicipio);
        }

        /// <summary>
        /// The key is bound first, then the name. Both statements use both names.
        /// </summary>
        protected override void CreateUpdateParameters(BusinessObject businessObject, IDbCommand cmd)
        {
            CreateKeyParameters(businessObject, cmd);
            CreateParameter(cmd, "@NomeMunicipio", DbType.String, ((Municipio)businessObject).nomeMunicipio);
        }

        /// <summary>
        /// Loading runs between BeginInit and EndInit, and EndInit is in finally so a failed read
        /// still leaves init mode.
        /// </summary>
        protected override void DataReaderToPersistentObject(IDataReader dataReader, BusinessObject businessObject, string radical)
        {
            Municipio municipio = (Municipio)businessObject;
            municipio.BeginInit();
            try
            {
                municipio.codigoMunicipio = Utils.FieldAsString(dataReader, "CodigoMunicipio");
                municipio.nomeMunicipio = Utils.FieldAsString(dataReader, "NomeMunicipio");
                // Marked as stored and unchanged, so a later save is an update on CodigoMunicipio.
                municipio.isRecorded = true;
                municipio.isModified = false;
            }
            finally
            {
                municipio.EndInit();
            }
        }

        protected override Type GetCollectorType()
        {
            // Municipio has no filter class.
            return null;
        }

        protected override Type GetPersistentObjectType()
        {
            return typeof(Municipio);
        }

        protected override string GetInsertStatement()
        {
            return "INSERT INTO Municipio (CodigoMunicipio, NomeMunicipio) VALUES (@CodigoMunicipio, @NomeMunicipio)";
        }

        protected override string GetUpdateStatement()
        {
            // Only the name is updated. A new code needs its own insert.
            return "UPDATE Municipio SET NomeMunicipio = @NomeMunicipio WHERE CodigoMunicipio = @CodigoMunicipio";
        }

        protected override string GetDeleteStatement()
        {
            return "DELETE FROM Municipio WHERE CodigoMunicipio = @CodigoMunicipio";
        }

        protected override string GetSelectStatement()
        {
            // The markers are SQL line comments, so the bare query returns every city, unordered.
            return @"SELECT CodigoMunicipio, NomeMunicipio
                FROM Municipio
                --<where auto>--
                --<orderby>--";
        }

        protected override string GetEntityName()
        {
            return "Municipio";
        }
    }
}
