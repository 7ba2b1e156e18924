using System.Collections.Generic;

namespace ZaldaTec.Temperatura
{
    /// <summary>
    /// A named piece of hardware whose Update fills its sensors.
    /// </summary>
    abstract class Hardware : IHardware
    {
        private readonly string name;
        protected readonly List<Sensor> sensors = new List<Sensor>();

        protected Hardware(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public ISensor[] Sensors
        {
            get { return sensors.ToArray(); }
        }

        public abstract void Update();
    }
}
