// Stands in for the Ring0 kernel driver that Computer.Open extracts and loads; it cannot be loaded
// here, so Open and Close do nothing.
namespace ZaldaTec.Temperatura
{
    public static class Ring0
    {
        public static void Open(bool extrairDriver)
        {
        }

        public static void Close()
        {
        }
    }
}
