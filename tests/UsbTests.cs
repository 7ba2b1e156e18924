/*
 * Drives InfoUSB against registry keys under HKLM and a fake WMI repository file. The tests check
 * how it disables and enables USB storage, watches for newly plugged devices, and ejects USB
 * disks. Maquina describes an internal IDE disk holding C:, a removable USB disk holding E: and
 * F:, an external SCSI disk holding G:, two storage devices and a USB input device. Each test
 * rewrites the repository, calls InfoUSB, then reads device properties back from the file and
 * messages from GetLogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZaldaTec.USB;

namespace ZaldaTec.Tests
{
    public class UsbTests : IDisposable
    {
        private const string UsbStor = "SYSTEM\\CurrentControlSet\\Services\\USBSTOR";
        private const string Politica = "SOFTWARE\\Policies\\Microsoft\\Windows";
        private const string Pendrive = @"USB\VID_0781&PID_5567\1";
        private const string DiscoUsbStor = @"USBSTOR\DISK&VEN_X\2";
        private const string Teclado = @"USB\VID_046D&PID_C31C\3";

        // '|' stands for the repository's tab.
        private const string Maquina = @"
            Win32_DiskDrive|DeviceID=\\.\PHYSICALDRIVE0|InterfaceType=IDE|MediaType=Fixed hard disk media
            Win32_DiskDrive|DeviceID=\\.\PHYSICALDRIVE1|InterfaceType=USB|MediaType=Removable media
            Win32_DiskDrive|DeviceID=\\.\PHYSICALDRIVE2|InterfaceType=SCSI|MediaType=External hard disk media
            Win32_DiskPartition|DeviceID=Disk #0, Partition #0
            Win32_DiskPartition|DeviceID=Disk #1, Partition #0
            Win32_DiskPartition|DeviceID=Disk #2, Partition #0
            Win32_DiskDriveToDiskPartition|Antecedent=\\.\PHYSICALDRIVE0|Dependent=Disk #0, Partition #0
            Win32_DiskDriveToDiskPartition|Antecedent=\\.\PHYSICALDRIVE1|Dependent=Disk #1, Partition #0
            Win32_DiskDriveToDiskPartition|Antecedent=\\.\PHYSICALDRIVE2|Dependent=Disk #2, Partition #0
            Win32_LogicalDisk|DeviceID=C:|Name=C:
            Win32_LogicalDisk|DeviceID=E:|Name=E:
            Win32_LogicalDisk|DeviceID=F:|Name=F:
            Win32_LogicalDisk|DeviceID=G:|Name=G:
            Win32_LogicalDiskToPartition|Antecedent=Disk #0, Partition #0|Dependent=C:
            Win32_LogicalDiskToPartition|Antecedent=Disk #1, Partition #0|Dependent=E:
            Win32_LogicalDiskToPartition|Antecedent=Disk #1, Partition #0|Dependent=F:
            Win32_LogicalDiskToPartition|Antecedent=Disk #2, Partition #0|Dependent=G:
            Win32_Volume|DeviceID=VC|DriveLetter=C:
            Win32_Volume|DeviceID=VE|DriveLetter=E:
            Win32_Volume|DeviceID=VG|DriveLetter=G:
            Win32_PnPEntity|DeviceID=USB\VID_0781&PID_5567\1|Name=USB Mass Storage Device|PNPClass=USB|Status=OK
            Win32_PnPEntity|DeviceID=USBSTOR\DISK&VEN_X\2|Name=Disk drive|PNPClass=USB|Status=Degraded
            Win32_PnPEntity|DeviceID=USB\VID_046D&PID_C31C\3|Name=USB Input Device|PNPClass=USB|Status=OK
            Win32_USBHub|DeviceID=USB\ROOT_HUB30\1";

        private readonly string repositorio = Path.GetTempFileName();

        public UsbTests()
        {
            // The keys must exist before the tests read values from them; CreateSubKey opens them
            // if they are already there.
            Registry.LocalMachine.CreateSubKey(UsbStor).Close();
            Registry.LocalMachine.CreateSubKey(Politica).Close();
            Environment.SetEnvironmentVariable("WMI_REPOSITORIO", repositorio);
            // Draining the log here means each test sees only the messages from its own calls.
            InfoUSB.GetLogs();
        }

        public void Dispose()
        {
            // Stopping the watcher keeps it from acting on the next test's repository.
            InfoUSB.ActionUSBStop();
            Environment.SetEnvironmentVariable("WMI_REPOSITORIO", null);
            File.Delete(repositorio);
        }

        private void Escrever(string instancias, bool acrescentar = false)
        {
            // Lines are trimmed to drop the verbatim string's indentation, and '|' becomes a tab.
            // Appending adds instances to the existing file, the way a plugged-in device would
            // appear.
            string texto = String.Join("\n", instancias.Trim().Split('\n').Select(l => l.Trim().Replace('|', '\t'))) + "\n";
            if (acrescentar)
                File.AppendAllText(repositorio, texto);
            else
                File.WriteAllText(repositorio, texto);
        }

        private string Propriedade(string deviceId, string nome)
        {
            // Contains on the split fields needs a whole field equal to "DeviceID=...", so an id
            // that is only a prefix of another does not match. First and Single throw if the
            // device or property is absent.
            string[] partes = File.ReadAllLines(repositorio).Select(l => l.Split('\t')).First(p => p.Contains("DeviceID=" + deviceId));
            return partes.Single(p => p.StartsWith(nome + "=")).Substring(nome.Length + 1);
        }

        private static int Registro(string chave, string nome)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(chave))
                return (int)key.GetValue(nome);
        }

        [Fact]
        public void DesabilitaEHabilitaUsb()
        {
            Escrever(Maquina);

            // Disabling sets USBSTOR Start to 4 and Deny_All to 1, and moves both storage devices
            // to Error, including the degraded one. It leaves the input device OK and clears the
            // drive letter of E:.
            InfoUSB.DisableUSB();
            Assert.Equal(4, Registro(UsbStor, "Start"));
            Assert.Equal(1, Registro(Politica + "\\RemovableStorageDevices", "Deny_All"));
            Assert.Equal("Error", Propriedade(Pendrive, "Status"));
            Assert.Equal("Error", Propriedade(DiscoUsbStor, "Status"));
            Assert.Equal("OK", Propriedade(Teclado, "Status"));
            Assert.Equal("", Propriedade("VE", "DriveLetter"));
            List<string> logs = InfoUSB.GetLogs();
            // A storage device is logged with its name in upper case, and a skipped device is
            // logged with a star and the whole line in lower case. Reading the log empties it.
            Assert.Contains("USB MASS STORAGE DEVICE " + Pendrive, logs);
            Assert.Contains(("* USB Input Device " + Teclado).ToLower(), logs);
            Assert.Equal("USB desabilitada", logs.Last());
            Assert.Empty(InfoUSB.GetLogs());

            // Enabling sets the registry values to 3 and 0 and returns both storage devices to OK.
            InfoUSB.EnableUSB();
            Assert.Equal(3, Registro(UsbStor, "Start"));
            Assert.Equal(0, Registro(Politica + "\\RemovableStorageDevices", "Deny_All"));
            Assert.Equal("OK", Propriedade(Pendrive, "Status"));
            Assert.Equal("OK", Propriedade(DiscoUsbStor, "Status"));
            Assert.Equal("USB habilitada", InfoUSB.GetLogs().Last());
        }

        [Fact]
        public void DispositivoJaNoEstadoPedidoNaoEhTocado()
        {
            Escrever("Win32_PnPEntity|DeviceID=" + Pendrive + "|Name=USB Mass Storage Device|PNPClass=USB|Status=Error");
            // An old write time shows whether DisableUSB or EnableUSB rewrote the file. A device
            // already in the requested state is still logged, but the file keeps that time.
            DateTime antes = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(repositorio, antes);

            InfoUSB.DisableUSB();
            Assert.Equal(antes, File.GetLastWriteTimeUtc(repositorio));
            Assert.Contains("USB MASS STORAGE DEVICE " + Pendrive, InfoUSB.GetLogs());

            InfoUSB.EnableUSB();
            Assert.Equal("OK", Propriedade(Pendrive, "Status"));
            File.SetLastWriteTimeUtc(repositorio, antes);
            InfoUSB.EnableUSB();
            Assert.Equal(antes, File.GetLastWriteTimeUtc(repositorio));
        }

        [Fact]
        public void WatcherReaplicaARegraAteParar()
        {
            Escrever(Maquina);
            InfoUSB.DisableUSB();
            InfoUSB.GetLogs();

            // Appending a new hub and device simulates a plug-in. The loop polls up to 50 times
            // every 200 ms, about 10 seconds in all, for the watcher to switch the device to Error
            // and log "Espetou USB".
            Escrever(@"Win32_USBHub|DeviceID=USB\ROOT_HUB30\2
                Win32_PnPEntity|DeviceID=USB\VID_1\NOVO|Name=USB Mass Storage Device|PNPClass=USB|Status=OK", true);
            for (int i = 0; i < 50 && Propriedade(@"USB\VID_1\NOVO", "Status") == "OK"; i++)
                Thread.Sleep(200);
            Assert.Equal("Error", Propriedade(@"USB\VID_1\NOVO", "Status"));
            InfoUSB.ActionUSBStop();
            Assert.Contains("Espetou USB", InfoUSB.GetLogs());

            Escrever(@"Win32_USBHub|DeviceID=USB\ROOT_HUB30\3
                Win32_PnPEntity|DeviceID=USB\VID_2\NOVO|Name=USB Mass Storage Device|PNPClass=USB|Status=OK", true);
            // After ActionUSBStop, a second plug-in must still be OK, with no "Espetou USB" log,
            // 4.5 seconds later.
            Thread.Sleep(4500);
            Assert.Equal("OK", Propriedade(@"USB\VID_2\NOVO", "Status"));
            Assert.DoesNotContain("Espetou USB", InfoUSB.GetLogs());
        }

        [Fact]
        public void EjetaDiscosUsbELogaDriveSemVolume()
        {
            Escrever(Maquina);

            // E: on the USB disk and G: on the external SCSI disk lose their letters while C:
            // keeps its letter. F: has no Win32_Volume, so the log must show one "HD error: " line
            // right after "* HD: F:" and end with "Fim HDs".
            InfoUSB.EjectAll();
            Assert.Equal("", Propriedade("VE", "DriveLetter"));
            Assert.Equal("", Propriedade("VG", "DriveLetter"));
            Assert.Equal("C:", Propriedade("VC", "DriveLetter"));
            List<string> logs = InfoUSB.GetLogs();
            int erro = logs.FindIndex(l => l.StartsWith("HD error: "));
            Assert.Equal("* HD: F:", logs[erro - 1]);
            Assert.Single(logs, l => l.StartsWith("HD error: "));
            Assert.DoesNotContain("* HD: C:", logs);
            Assert.Equal("Fim HDs", logs.Last());
        }
    }
}
