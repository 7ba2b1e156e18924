using System;
using System.Management;

namespace ZaldaTec.USB
{
    class RemoveDriveTools
    {
        /// <summary>
        /// Dismounts the volume of a drive given as "E:" or "E:\"; throws when there is no such
        /// volume or the dismount fails.
        /// </summary>
        public static void RemoveDrive(string drive)
        {
            string letra = drive.Substring(0, 2).ToUpper();
            ManagementObjectSearcher volumes = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
            foreach (ManagementObject volume in volumes.Get())
            {
                if (volume["DriveLetter"] != null && volume["DriveLetter"].ToString().ToUpper() == letra)
                {
                    // Force true, Permanent false: the volume can be mounted again later.
                    object resultado = volume.InvokeMethod("Dismount", new object[] { true, false });
                    if (Convert.ToUInt32(resultado) != 0)
                        throw new Exception("Dismount " + letra + ": " + resultado);
                    return;
                }
            }
            throw new Exception("Volume " + letra + " nao encontrado");
        }
    }
}
