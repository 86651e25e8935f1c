// Filter type named by SubitemListaServicoDAL.GetCollectorType; no filters are used.
namespace QUAVIREX.NFSe.Business
{
    public class SubitemListaServicoQry
    {
    }
}
