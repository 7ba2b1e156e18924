/*
 * Holds one named reading of a fixed type together with the highest value set on this object, so
 * Max lasts as long as the Sensor does.
 */
namespace ZaldaTec.Temperatura
{
    class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType)
        {
            this.name = name;
            this.sensorType = sensorType;
        }

        private readonly string name;

        public string Name
        {
            get { return name; }
        }
        private readonly SensorType sensorType;

        public SensorType SensorType
        {
            get { return sensorType; }
        }
        private float? value;

        /// <summary>
        /// A value above the highest one set so far raises Max with it.
        /// </summary>
        public float? Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Setting null clears Value but keeps Max. Setting 40, 45, then 42 leaves Value at
                // 42 and Max at 45.
                if (value.HasValue && (!max.HasValue || value.Value > max.Value))
                    max = value;
            }
        }
        private float? max;

        public float? Max
        {
            get { return max; }
        }
    }
}
