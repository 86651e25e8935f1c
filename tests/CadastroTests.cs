/*
 * The service-item table and the lot numbering (LoteDAL.GetMax).
 */
using System;
using QUAVIREX.NFSe.Business;
using QUAVIREX.NFSe.ORMAP;
using Xunit;

namespace QUAVIREX.NFSe.Tests
{
    public class CadastroTests : Ambiente
    {
        [Fact]
        public void SubitemListaServicoIncluiAlteraAchaENaoExclui()
        {
            // Save inserts the new key here and, further down, updates the row that key already
            // names.
            new SubitemListaServico { subItemListaServico = "7.02", descricao = "Obras" }.Save(Env);
            SubitemListaServico subitem = (SubitemListaServico)SubitemListaServicoDAL.Instance.Find("7.02", Env);
            Assert.Equal("Obras", subitem.descricao);

            subitem.descricao = "Execução de obras de construção civil";
            subitem.Save(Env);
            Assert.Equal(subitem.descricao, ((SubitemListaServico)SubitemListaServicoDAL.Instance.Find("7.02", Env)).descricao);

            // Delete throws with this message and leaves the row in place.
            Assert.Equal("Esse Registro não pode ser Excluído.", Assert.Throws<Exception>(() => SubitemListaServicoDAL.Instance.Delete(subitem, Env)).Message);
            Assert.NotNull(SubitemListaServicoDAL.Instance.Find("7.02", Env));
            // A key with no row makes Find throw rather than return null.
            Assert.Throws<Exception>(() => SubitemListaServicoDAL.Instance.Find("9.99", Env));
        }

        [Fact]
        public void ProximoLoteEhOMaiorDaEmpresaMaisUm()
        {
            new Lote { numeroLote = 5, empresa = "A" }.Save(Env);
            new Lote { numeroLote = 2, empresa = "B" }.Save(Env);

            // GetMax gives the company's greatest numeroLote plus one: A has 5 and gets 6, B has 2
            // and gets 3, and C, with no lot, gets 1; other companies' lots are not counted.
            Assert.Equal(6, LoteDAL.Instance.GetMax(new LoteQry { empresa = "A" }, Env));
            Assert.Equal(3, LoteDAL.Instance.GetMax(new LoteQry { empresa = "B" }, Env));
            Assert.Equal(1, LoteDAL.Instance.GetMax(new LoteQry { empresa = "C" }, Env));
        }
    }
}
