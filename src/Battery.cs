/*
 * Plain data holder for one battery's manufacturer, serial number, design and full-charge
 * capacities and an Achou flag; each property just reads or writes its backing field with no
 * checks, so the code that fills it decides units and defaults.
 */
using System.Management;

namespace ZaldaTec
{
    class Battery
    {
        private string manufacture;

        public string Manufacture
        {
            get { return manufacture; }
            set { manufacture = value; }
        }
        private string serialNumber;

        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }
        /// <summary>
        /// Both capacities are long and stay 0 until set.
        /// </summary>
        private long designCapacity;

        public long DesignCapacity
        {
            get { return designCapacity; }
            set { designCapacity = value; }
        }
        private long fullChargeCapacity;

        public long FullChargeCapacity
        {
            get { return fullChargeCapacity; }
            set { fullChargeCapacity = value; }
        }

        private bool achou;

        public bool Achou
        {
            get { return achou; }
            set { achou = value; }
        }

    }
}
