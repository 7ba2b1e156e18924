/*
 * Pairs a drive string with an integer status through plain get/set properties that do no
 * validation.
 */
namespace ZaldaTec.Bitlocker
{
    class ItemBitlocker
    {
        private string unidade;
        private int status;

        public string Unidade
        {
            get { return unidade; }
            set { unidade = value; }
        }

        /// <summary>
        /// Any integer is stored unchecked.
        /// </summary>
        public int Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
