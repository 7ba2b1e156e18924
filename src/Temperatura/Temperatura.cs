/*
 * Reads CPU temperature and disk health values from hardware sensor objects, and supplies a
 * slash-separated identifier type with ordinal ordering. Computer's constructor opens Ring0 and
 * Opcode, builds a CPU group and a hard-drive group over a settings object that stores nothing,
 * then takes one reading. Update reopens the computer if needed. It keeps the highest temperature
 * of the first CPU that reports one, and it builds a StatusHD for each named disk. Close releases
 * the groups first and then Opcode and Ring0, the reverse of the order Open uses.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZaldaTec.Temperatura
{
    /// <summary>
    /// Owns the two hardware groups; every hardware access is wrapped in try/catch, so no sensor or
    /// driver failure propagates to callers.
    /// </summary>
    class Computer
    {
        private readonly ISettings settings;        

        /// <summary>
        /// Both groups stay null until Open gets past their construction, which is why Close checks
        /// for null before closing them.
        /// </summary>
        private CPU.CPUGroup cpuGroup = null;
        private HD.HarddriveGroup harddriveGroup = null;

        private bool isOpen= false;
        public bool IsOpen
        {
            get { return isOpen; }
            set { this.isOpen = value; }
        }




        /// <summary>
        /// The constructor opens the hardware at once, so a new instance has already taken one
        /// reading when it returns.
        /// </summary>
        public Computer(bool extrairDriver)
        {
            this.settings = new Computer.Settings();
            Open(extrairDriver);
        }

        /// <summary>
        /// Finalization runs Close as well, so the groups and the driver are released when the
        /// object is collected even if nobody calls Close.
        /// </summary>
        ~Computer()
        {
            Close();
        }



        /// <summary>
        /// Returns true only if both groups were constructed; failures in Ring0.Open and
        /// Opcode.Open are swallowed and do not affect the result by themselves.
        /// </summary>
        public bool Open(bool extrairDriver)
        {


            // Clearing the flag first means a failed reopen leaves IsOpen false rather than
            // keeping an older true value.
            this.IsOpen = false;

            try { Ring0.Open(extrairDriver); }
            catch (Exception) { }

            try { Opcode.Open(); }
            catch (Exception) { }
                        
            try
            {
                this.cpuGroup = new CPU.CPUGroup(settings);
                this.harddriveGroup = new HD.HarddriveGroup(settings);
                // Reached only when neither group constructor threw, so IsOpen implies both fields
                // are non-null.
                this.IsOpen = true;

            }
            catch (Exception) { }

            

            if (this.IsOpen)
            {
                // Runs an initial reading including disks and discards its result; IsOpen is
                // already true here, so Update does not call Open again.
                Update(true, extrairDriver);
            }

            return this.IsOpen;     

        }

        /// <summary>
        /// Each release step has its own try/catch so that a failure in one still lets the later
        /// steps run.
        /// </summary>
        public void Close()
        {
            this.IsOpen = false;

            try { if (this.cpuGroup != null) this.cpuGroup.Close(); }
            catch (Exception) { }
            try { if (this.harddriveGroup != null) this.harddriveGroup.Close(); }
            catch (Exception) { }

            try { Opcode.Close(); }
            catch (Exception) { }

            try { Ring0.Close(); }
            catch (Exception) { }

        }




        /// <summary>
        /// Always returns a StatusComputer; if opening fails, or every read fails, the object keeps
        /// whatever values its constructor set.
        /// </summary>
        public StatusComputer Update(bool hd, bool extrairDriver)
        {

            StatusComputer statusComputer = new StatusComputer();


            // Each call can retry opening the hardware after an earlier failure.
            if (!IsOpen) Open(extrairDriver);

            try
            {

                if (IsOpen)
                {
                    // For each CPU, its values are refreshed and then all its temperature sensors
                    // are scanned.
                    foreach (IHardware cpu in this.cpuGroup.Hardware)
                    {
                        try { cpu.Update(); }
                        catch (Exception) { }

                        try
                        {
                            Console.WriteLine(cpu.Name);
                            foreach (ISensor sensor in cpu.Sensors)
                            {
                                try
                                {
                                    if (sensor.SensorType == SensorType.Temperature)
                                    {
                                        
                                        
                                        // Sensors with no current value are skipped.
                                        if (sensor.Value.HasValue)
                                        {
                                            // Keeps the largest reading seen. For example, sensors
                                            // reading 45, 52 and 48 leave 52, along with that
                                            // sensor's Max.
                                            if (sensor.Value.Value > statusComputer.CpuTemperatureValue)
                                            {
                                                statusComputer.CpuTemperatureValue = sensor.Value.Value;
                                                // If Max has no value, this throws. The catch below
                                                // logs it with the sensor's name, and only the
                                                // temperature assigned on the line above is kept.
                                                statusComputer.CpuTemperatureMax = sensor.Max.Value;
                                            }
                                        }
                                    }
                                }
                                catch (Exception er)
                                {
                                    try
                                    {
                                        // Logging is guarded too, so a failure while writing the
                                        // log message cannot escape the sensor loop.
                                        Acao.LogMSG("Ring0.Sensor.err: " + sensor.Name + ": " + er.Message);
                                    }
                                    catch { }
                                }


                            }

                        }
                        catch (Exception) { }


                        // Stops after the first CPU whose scan produced a positive temperature, so
                        // later CPUs are not read on that call.
                        if (statusComputer.CpuTemperatureValue > 0) break;
                    }
                }
            }
            catch (Exception) { }


            try
            {

                // Disk sensors are read only when the caller asks for them through hd.
                if (IsOpen & hd)
                {
                    foreach (IHardware HD in this.harddriveGroup.Hardware)
                    {
                        try { HD.Update(); }
                        catch (Exception) { }

                        try
                        {
                            StatusHD statusHD = new StatusHD();
                            statusHD.NomeHD = HD.Name;


                            // A disk whose name is exactly "Generic Hard Disk" is neither scanned
                            // nor added to the list.
                            if (!statusHD.NomeHD.Equals("Generic Hard Disk"))
                            {

                                foreach (ISensor sensor in HD.Sensors)
                                {
                                    try
                                    {
                                        // Only the temperature sensor named "Temperature" counts;
                                        // other temperature sensors on the disk are ignored.
                                        if (sensor.SensorType == SensorType.Temperature && sensor.Name.Equals("Temperature"))
                                        {
                                            // A sensor without a value throws here. The per-sensor
                                            // catch leaves that field unchanged and moves on to
                                            // the next sensor.
                                            statusHD.HdTemperatureValue = sensor.Value.Value;
                                        }
                                        else if (sensor.SensorType == SensorType.Level && sensor.Name.Equals("RemainingLife"))
                                        {
                                            statusHD.HdRemainingLife = sensor.Value.Value;
                                        }
                                        else if (sensor.SensorType == SensorType.Factor)
                                        {
                                            // Factor sensors are matched by exact name; any name
                                            // not listed here is ignored.
                                            if (sensor.Name.Equals("ReallocatedSectorsCount"))
                                            {
                                                statusHD.HdBadBlocks = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("SeekErrorRate"))
                                            {
                                                statusHD.HdSeekErrorRate = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("SpinRetryCount"))
                                            {
                                                statusHD.HdSpinRetryCount = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("ReallocationEventCount"))
                                            {
                                                statusHD.HdReallocationEventCount = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("CurrentPendingSectorCount"))
                                            {
                                                statusHD.HdCurrentPendingSectorCount = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("UncorrectableSectorCount"))
                                            {
                                                statusHD.HdUncorrectableSectorCount = sensor.Value.Value;
                                            }
                                            else if (sensor.Name.Equals("PowerOnHours"))
                                            {
                                                statusHD.HdPowerOnHours = sensor.Value.Value;
                                            }

                                        }
                                    }
                                    catch (Exception) { }
                                }

                                // Called once all sensor fields have been assigned, and before the
                                // status is added to the result.
                                statusHD.Update();
                                statusComputer.LstStatusHD.Add(statusHD);
                            }                            
                        }
                        catch (Exception) { }

                    }
                }
            }
            catch (Exception) { }



            return statusComputer;
        }


        /// <summary>
        /// Contains always returns false, and SetValue and Remove do nothing, so GetValue always
        /// hands back the default value it was given.
        /// </summary>
        class Settings : ISettings
        {
            public bool Contains(string name)
            {
                return false;
            }

            public void SetValue(string name, string value)
            {
            }

            public string GetValue(string name, string value)
            {
                return value;
            }

            public void Remove(string name)
            {
            }
        }



    }


    /// <summary>
    /// Each part of an identifier is prefixed by '/', so the text of an identifier is enough for
    /// equality, hashing and ordering.
    /// </summary>
    public class Identifier : IComparable<Identifier>
    {
        private readonly string identifier;
        private const char Separator = '/';

        /// <summary>
        /// Throws on the first part that contains a space or the separator, so the separator can
        /// only ever mark a boundary between parts.
        /// </summary>
        private static void CheckIdentifiers(IEnumerable<string> identifiers)
        {
            foreach (string s in identifiers)
            {
                if (s.Contains(" ") || s.Contains(Separator.ToString()))
                    throw new ArgumentException("Invalid identifier");
            }
        }

        /// <summary>
        /// For example, ("cpu", "0") becomes "/cpu/0"; with no parts the identifier is an empty
        /// string.
        /// </summary>
        public Identifier(params string[] identifiers)
        {
            CheckIdentifiers(identifiers);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < identifiers.Length; i++)
            {
                builder.Append(Separator);
                builder.Append(identifiers[i]);
            }
            this.identifier = builder.ToString();
        }

        /// <summary>
        /// Appends to an existing identifier: "/cpu/0" extended by "load" becomes "/cpu/0/load".
        /// The base identifier itself is not checked again.
        /// </summary>
        public Identifier(Identifier identifier, params string[] extensions)
        {
            CheckIdentifiers(extensions);
            StringBuilder builder = new StringBuilder();
            builder.Append(identifier.ToString());
            for (int i = 0; i < extensions.Length; i++)
            {
                builder.Append(Separator);
                builder.Append(extensions[i]);
            }
            this.identifier = builder.ToString();
        }

        public override string ToString()
        {
            return this.identifier;
        }

        /// <summary>
        /// Two identifiers are equal when their built strings match, whichever constructor produced
        /// them.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            Identifier identifier = obj as Identifier;
            if (identifier == null)
                return false;
            return this.identifier == identifier.identifier;
        }

        public override int GetHashCode()
        {
            return this.identifier.GetHashCode();
        }

        /// <summary>
        /// Ordinal comparison orders identifiers by character code, not by culture; a null other
        /// counts as smaller.
        /// </summary>
        public int CompareTo(Identifier other)
        {
            if (other == null) return 1;
            return String.Compare(this.identifier, other.identifier,
              StringComparison.Ordinal);
        }

        public static bool operator ==(Identifier id1, Identifier id2)
        {
            // ReferenceEquals is used because comparing with == here would call this same operator
            // again.
            if (ReferenceEquals(id1, null))
                return ReferenceEquals(id2, null);
            return id1.Equals(id2);
        }

        public static bool operator !=(Identifier id1, Identifier id2)
        {
            return !(id1 == id2);
        }

        /// <summary>
        /// The null test uses the overloaded == above. A null is less than any non-null identifier,
        /// and two nulls are not less than each other.
        /// </summary>
        public static bool operator <(Identifier id1, Identifier id2) 
        {
            if (id1 == null)
                return id2 != null;
            return id1.CompareTo(id2) < 0;
        }

        /// <summary>
        /// A null is never greater. A non-null is greater than null because CompareTo returns 1 in
        /// that case.
        /// </summary>
        public static bool operator >(Identifier id1, Identifier id2) 
        {
            if (id1 == null)
                return false;
            return id1.CompareTo(id2) > 0;
        }
    }

}
