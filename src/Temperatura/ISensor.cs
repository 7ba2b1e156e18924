/*
 * Sensor kinds, and a read-only view of one reading whose Value and Max are nullable.
 */
namespace ZaldaTec.Temperatura
{
    enum SensorType
    {
        Temperature,
        Level,
        Factor
    }

    interface ISensor
    {
        string Name { get; }

        SensorType SensorType { get; }

        float? Value { get; }

        float? Max { get; }
    }
}
