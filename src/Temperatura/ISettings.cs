/*
 * Contract for a store of named string settings, taken by the hardware group constructors.
 */
namespace ZaldaTec.Temperatura
{
    interface ISettings
    {
        bool Contains(string name);

        void SetValue(string name, string value);

        string GetValue(string name, string value);

        void Remove(string name);
    }
}
