// Stands in for the Opcode CPUID code that Computer.Open loads; it cannot be loaded here, so Open
// and Close do nothing.
namespace ZaldaTec.Temperatura
{
    public static class Opcode
    {
        public static void Open()
        {
        }

        public static void Close()
        {
        }
    }
}
