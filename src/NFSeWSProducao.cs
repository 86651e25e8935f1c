/*
 * Client of the city's production NFS-e web service: the same operations as NFSeWSHomol, at the
 * address under the .config key NFSeWSProducao.
 */
using System.Web.Services;

namespace QUAVIREX.NFSe.Business
{
    [WebServiceBinding(Name = "NfseSoap", Namespace = NFSeWSHomol.Ns)]
    public class NFSeWSProducao : NFSeWSHomol
    {
        public NFSeWSProducao() : base("NFSeWSProducao")
        {
        }
    }
}
