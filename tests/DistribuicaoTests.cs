/*
 * Checks Distribuicao's text format in both directions. A status message made by CriptStatus and
 * prefixed with "12#34#" must decode through DecripMensagem with every value found again. A null
 * message must decode to null.
 */
using Xunit;

// WMI_REPOSITORIO, MSIEXEC_PRODUTOS and InfoUSB's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaTec.Tests
{
    public class DistribuicaoTests
    {
        [Fact]
        public void RespostaDeStatusVoltaPelaDecodificacao()
        {
            Distribuicao status = new Distribuicao();
            status.IdDistribuicao = 987;
            status.Acao = 3;
            status.Status = 4;
            status.Rotina = 5;
            status.SubRotina = 6;
            status.Retorno = Distribuicao.RETORNO_EXEPAROU;
            status.PguidRet = "{AB12-CD34}";

            // The two leading numbers become IdCliente and IdEquip. The status values come back
            // under other properties, such as Status as LastPguid and PguidRet, so the asserts pin
            // each field's place in the format.
            Distribuicao lida = Distribuicao.DecripMensagem("12#34#" + status.CriptStatus());

            Assert.Equal(12, lida.IdCliente);
            Assert.Equal(34, lida.IdEquip);
            Assert.Equal(987, lida.IdDistribuicao);
            Assert.Equal(3, lida.Acao);
            Assert.Equal("4", lida.LastPguid);
            Assert.Equal("5", lida.Dominio);
            Assert.Equal("6", lida.Usr);
            Assert.Equal("21", lida.Pwd);
            Assert.Equal("", lida.Pguid);
            Assert.Equal("{AB12-CD34}", lida.Arquivo);
            Assert.Equal("4", lida.PguidRet);
        }

        [Fact]
        public void MensagemNulaDaNulo()
        {
            Assert.Null(Distribuicao.DecripMensagem(null));
        }
    }
}
