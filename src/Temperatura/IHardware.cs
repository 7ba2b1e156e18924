/*
 * Contract for a named device whose Update refreshes the sensors it exposes.
 */
namespace ZaldaTec.Temperatura
{
    interface IHardware
    {
        string Name { get; }

        ISensor[] Sensors { get; }

        void Update();
    }
}
