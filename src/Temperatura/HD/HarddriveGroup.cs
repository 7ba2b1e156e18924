using System;
using System.Collections.Generic;
using System.Management;

namespace ZaldaTec.Temperatura.HD
{
    /// <summary>
    /// One hardware per Win32_DiskDrive; its sensors come from the drive's SMART attributes.
    /// </summary>
    class HarddriveGroup
    {
        private readonly IHardware[] hardware;

        public HarddriveGroup(ISettings settings)
        {
            List<IHardware> lista = new List<IHardware>();
            foreach (ManagementObject drive in new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive").Get())
            {
                string pnp = Convert.ToString(drive["PNPDeviceID"]);
                if (pnp == "" || DadosSmart(pnp) == null)
                    lista.Add(new HDHardware("Generic Hard Disk", null));
                else
                    lista.Add(new HDHardware(Convert.ToString(drive["Model"]), pnp));
            }
            this.hardware = lista.ToArray();
        }

        public IHardware[] Hardware
        {
            get { return hardware; }
        }

        public void Close()
        {
        }

        /// <summary>
        /// The failure-predict data whose InstanceName starts with the drive's PNPDeviceID, or null.
        /// </summary>
        private static ManagementObject DadosSmart(string pnp)
        {
            foreach (ManagementObject dados in new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSStorageDriver_FailurePredictData").Get())
            {
                if (Convert.ToString(dados["InstanceName"]).StartsWith(pnp, StringComparison.OrdinalIgnoreCase))
                    return dados;
            }
            return null;
        }

        private class HDHardware : Hardware
        {
            // Attribute ids and the sensor names Computer reads: the first is a temperature, the
            // second a level (the current value), the rest factors (the raw value).
            private static readonly byte[] ids = { 0xC2, 0xE7, 0x05, 0x07, 0x0A, 0xC4, 0xC5, 0xC6, 0x09 };
            private static readonly string[] nomes = { "Temperature", "RemainingLife", "ReallocatedSectorsCount",
                "SeekErrorRate", "SpinRetryCount", "ReallocationEventCount", "CurrentPendingSectorCount",
                "UncorrectableSectorCount", "PowerOnHours" };

            private readonly string pnp;

            public HDHardware(string name, string pnp) : base(name)
            {
                this.pnp = pnp;
            }

            /// <summary>
            /// VendorSpecific holds 12-byte attributes from offset 2: id, two flag bytes, current,
            /// worst, six raw bytes (little-endian) and one reserved; an id of 0 ends the list.
            /// </summary>
            public override void Update()
            {
                if (pnp == null)
                    return;
                ManagementObject dados = DadosSmart(pnp);
                byte[] atributos = (dados == null) ? null : dados["VendorSpecific"] as byte[];
                if (atributos == null)
                    return;

                for (int i = 2; i + 12 <= atributos.Length && atributos[i] != 0; i += 12)
                {
                    int k = Array.IndexOf(ids, atributos[i]);
                    if (k < 0)
                        continue;

                    long raw = 0;
                    for (int b = 10; b >= 5; b--)
                        raw = (raw << 8) | atributos[i + b];

                    Sensor sensor = sensors.Find(s => s.Name == nomes[k]);
                    if (sensor == null)
                    {
                        sensor = new Sensor(nomes[k], k == 0 ? SensorType.Temperature : k == 1 ? SensorType.Level : SensorType.Factor);
                        sensors.Add(sensor);
                    }
                    sensor.Value = (k == 0) ? atributos[i + 5] : (k == 1) ? atributos[i + 3] : raw;
                }
            }
        }
    }
}
