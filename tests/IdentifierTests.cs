/*
 * Checks that Identifier builds slash-separated paths, compares equal by value, orders
 * identifiers, and rejects names containing a space or a slash.
 */
using System;
using Xunit;
using ZaldaTec.Temperatura;

namespace ZaldaTec.Tests
{
    public class IdentifierTests
    {
        [Fact]
        public void MontaCaminhoEOrdena()
        {
            Identifier cpu = new Identifier("cpu", "0");
            Identifier carga = new Identifier(cpu, "load");

            Assert.Equal("/cpu/0", cpu.ToString());
            Assert.Equal("/cpu/0/load", carga.ToString());
            Assert.True(new Identifier("cpu", "0") == cpu);
            Assert.True(cpu < carga);
            // "Z" sorts before "a", so the order is case-sensitive with uppercase first, as in an
            // ordinal comparison.
            Assert.True(new Identifier("Z") < new Identifier("a"));
            // null sorts below any identifier, and the operators accept null on either side.
            Assert.True(null < cpu);
            Assert.True(cpu > null);
            Assert.False(null > cpu);
        }

        [Fact]
        public void RejeitaEspacoEBarra()
        {
            Assert.Throws<ArgumentException>(() => new Identifier("cpu 0"));
            Assert.Throws<ArgumentException>(() => new Identifier(new Identifier("cpu"), "a/b"));
        }
    }
}
