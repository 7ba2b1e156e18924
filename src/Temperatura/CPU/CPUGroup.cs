/*
 * Lists the processors once, at construction, as one CPUHardware each, named by Win32_Processor's
 * Name. Each Update queries the ACPI thermal zones again and writes them, in result order, into
 * the inherited sensors list. A sensor is added the first time a position appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace ZaldaTec.Temperatura.CPU
{
    /// <summary>
    /// One hardware per Win32_Processor, each with one temperature sensor per ACPI thermal zone.
    /// </summary>
    class CPUGroup
    {
        private readonly IHardware[] hardware;

        public CPUGroup(ISettings settings)
        {
            List<IHardware> lista = new List<IHardware>();
            foreach (ManagementObject processador in new ManagementObjectSearcher("SELECT * FROM Win32_Processor").Get())
                lista.Add(new CPUHardware(Convert.ToString(processador["Name"])));
            this.hardware = lista.ToArray();
        }

        public IHardware[] Hardware
        {
            get { return hardware; }
        }

        public void Close()
        {
        }

        private class CPUHardware : Hardware
        {
            public CPUHardware(string name) : base(name)
            {
            }

            /// <summary>
            /// Reads every thermal zone again; CurrentTemperature is in tenths of kelvin.
            /// </summary>
            public override void Update()
            {
                // Zones map to sensors by position, so a shorter result leaves the later sensors
                // holding their previous values.
                int i = 0;
                foreach (ManagementObject zona in new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature").Get())
                {
                    if (i == sensors.Count)
                        sensors.Add(new Sensor(Convert.ToString(zona["InstanceName"]), SensorType.Temperature));
                    // Converts to Celsius: 3012 gives 301.2 − 273.15 ≈ 28.05. The Sensor setter
                    // also raises Max.
                    sensors[i].Value = (float)(Convert.ToDouble(zona["CurrentTemperature"], CultureInfo.InvariantCulture) / 10 - 273.15);
                    i++;
                }
            }
        }
    }
}
