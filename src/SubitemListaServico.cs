/*
 * Holds one service-list subitem code with its description; it is read through
 * SubitemListaServicoDAL to describe an invoice's service item.
 */
using System;
using QUAVIREX.Lince;

namespace QUAVIREX.NFSe.Business 
{
    public class SubitemListaServico : BusinessObject
    {
        private string _subItemListaServico;
        private string _descricao;

        public string subItemListaServico
        {
            get { return _subItemListaServico; }
            set { _subItemListaServico = value; }
        }

        public string descricao
        {
            get { return _descricao; }
            set { _descricao = value; }
        }

        public override DALObject GetDAL()
        {
            return SubitemListaServicoDAL.Instance;
        }

        /// <summary>
        /// The key is the subitem code alone, so that code is what Find matches. SetKey and
        /// GetObjectDescription below always throw.
        /// </summary>
        public override string GetKeyString()
        {
            return string.Format("{0}", subItemListaServico);
        }

        public override void SetKey(string keyString)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string GetObjectDescription()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
