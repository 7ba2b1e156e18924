/*
 * Holds one reading: the CPU's current and highest temperature, plus a list of StatusHD, one per
 * drive. The list starts empty rather than null, so callers can add to it straight away.
 */
using System.Collections.Generic;

namespace ZaldaTec.Temperatura
{
    class StatusComputer
    {
        private float cpuTemperatureValue;

        public float CpuTemperatureValue
        {
            get { return cpuTemperatureValue; }
            set { cpuTemperatureValue = value; }
        }
        private float cpuTemperatureMax;

        public float CpuTemperatureMax
        {
            get { return cpuTemperatureMax; }
            set { cpuTemperatureMax = value; }
        }
        private List<StatusHD> lstStatusHD = new List<StatusHD>();

        public List<StatusHD> LstStatusHD
        {
            get { return lstStatusHD; }
            set { lstStatusHD = value; }
        }
    }
}
