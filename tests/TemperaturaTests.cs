/*
 * Feeds Computer a fake WMI repository, which is a temp file of tab-separated instances named by
 * WMI_REPOSITORIO, and checks the CPU and disk readings it derives. The helpers build processor,
 * thermal zone and disk lines. Each test writes them, calls Update, and inspects the returned
 * StatusComputer and its StatusHD list.
 */
using System;
using System.IO;
using Xunit;
using ZaldaTec.Temperatura;

namespace ZaldaTec.Tests
{
    public class TemperaturaTests : IDisposable
    {
        private const string Cpu = "Win32_Processor\tDeviceID=CPU0\tName=CPU de teste\n";
        private readonly string repositorio = Path.GetTempFileName();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORIO", null);
            File.Delete(repositorio);
        }

        private void Grava(string conteudo)
        {
            File.WriteAllText(repositorio, conteudo);
            Environment.SetEnvironmentVariable("WMI_REPOSITORIO", repositorio);
        }

        private static string Zona(int n, int decimosKelvin)
        {
            // Values are tenths of a kelvin, so 3132 is expected back as 3132 / 10 - 273.15 =
            // 40.05 °C.
            return "MSAcpi_ThermalZoneTemperature\tInstanceName=ACPI\\ThermalZone\\TZ0" + n + "_0\tCurrentTemperature=" + decimosKelvin + "\n";
        }

        // One 12-byte SMART attribute: id, two flag bytes, current, worst, six raw bytes little-endian, reserved.
        private static string Atributo(int id, int atual, long raw)
        {
            // Worst is half the current value. The raw value is spread over six bytes, lowest
            // first, so 38 + (20 << 16) gives 38,0,20,0,0,0.
            string s = id + ",0,0," + atual + "," + (atual / 2);
            for (int b = 0; b < 6; b++)
                s += "," + ((raw >> (8 * b)) & 0xFF);
            return s + ",0";
        }

        // A drive and its SMART data, whose InstanceName is the PNPDeviceID in another case plus "_0".
        private static string Disco(string modelo, string pnp, params string[] atributos)
        {
            // VendorSpecific starts with two bytes before the first attribute, and an all-zero
            // attribute is appended to end the list.
            return "Win32_DiskDrive\tDeviceID=\\\\.\\PHYSICALDRIVE0\tModel=" + modelo + "\tPNPDeviceID=" + pnp + "\n" +
                "MSStorageDriver_FailurePredictData\tInstanceName=" + pnp.ToLowerInvariant() + "_0\tVendorSpecific={16,0," +
                string.Join(",", atributos) + "," + Atributo(0, 0, 0) + "}\n";
        }

        [Fact]
        public void Temperatura_LeCpuEDisco()
        {
            // The SMART InstanceName is the lowercased PNPDeviceID, so the drive must be matched
            // to its data regardless of case.
            Grava(Cpu + Zona(0, 3132) + Disco("Disco A", "SCSI\\DISK&VEN_A\\1", Atributo(0xC2, 100, 38)));

            StatusComputer status = new Computer(true).Update(true, true);

            Assert.Equal(40.05, status.CpuTemperatureValue, 2);
            Assert.Equal(40.05, status.CpuTemperatureMax, 2);
            StatusHD hd = Assert.Single(status.LstStatusHD);
            Assert.Equal("Disco A", hd.NomeHD);
            Assert.Equal(38, hd.HdTemperatureValue);
        }

        [Fact]
        public void Temperatura_ZonaMaisQuenteVenceEMaxGuardaOMaiorVisto()
        {
            // The zones read 30.05, 50.05 and 40.05 °C, and the hottest, 50.05, becomes the CPU
            // value. In the second reading the hottest is 3002, or 27.05, while the max kept by
            // the same Computer stays 50.05.
            Grava(Cpu + Zona(0, 3032) + Zona(1, 3232) + Zona(2, 3132));
            Computer computer = new Computer(true);
            StatusComputer primeiro = computer.Update(false, true);

            Grava(Cpu + Zona(0, 2982) + Zona(1, 3002) + Zona(2, 2932));
            StatusComputer segundo = computer.Update(false, true);

            Assert.Equal(50.05, primeiro.CpuTemperatureValue, 2);
            Assert.Equal(50.05, primeiro.CpuTemperatureMax, 2);
            Assert.Equal(27.05, segundo.CpuTemperatureValue, 2);
            Assert.Equal(50.05, segundo.CpuTemperatureMax, 2);
        }

        [Fact]
        public void Temperatura_AtributosSmartVaoParaOsCamposCertos()
        {
            // The byte 20 above the low word of the temperature raw must be ignored, giving 38.
            // Remaining life takes the current value 97, not the raw 5. Seek error rate takes the
            // whole raw 0x0102030405 as a float.
            Grava(Cpu + Zona(0, 3132) + Disco("Disco A", "SCSI\\DISK&VEN_A\\1",
                Atributo(0x01, 100, 999),
                Atributo(0xC2, 100, 38 + (20L << 16)),
                Atributo(0xE7, 97, 5),
                Atributo(0x05, 100, 3),
                Atributo(0x07, 90, 0x0102030405L),
                Atributo(0x0A, 100, 4),
                Atributo(0xC4, 100, 6),
                Atributo(0xC5, 100, 7),
                Atributo(0xC6, 100, 8),
                Atributo(0x09, 86, 12345),
                Atributo(0, 0, 0),
                Atributo(0xC2, 100, 99)));

            StatusHD hd = Assert.Single(new Computer(true).Update(true, true).LstStatusHD);

            // 38, not 99: the later 0xC2 after the zero-id attribute is not read.
            Assert.Equal(38, hd.HdTemperatureValue);
            Assert.Equal(97, hd.HdRemainingLife);
            Assert.Equal(3, hd.HdBadBlocks);
            Assert.Equal((float)0x0102030405L, hd.HdSeekErrorRate);
            Assert.Equal(4, hd.HdSpinRetryCount);
            Assert.Equal(6, hd.HdReallocationEventCount);
            Assert.Equal(7, hd.HdCurrentPendingSectorCount);
            Assert.Equal(8, hd.HdUncorrectableSectorCount);
            Assert.Equal(12345, hd.HdPowerOnHours);
        }

        /// <summary>
        /// A raw count above zero in attribute 0x05, 0xC5 or 0xC6 sets the alert; a zero count, or
        /// any count in 0x07 or 0xC4, does not.
        /// </summary>
        [Theory]
        [InlineData(0x05, 1, true)]
        [InlineData(0xC5, 2, true)]
        [InlineData(0xC6, 300, true)]
        [InlineData(0x05, 0, false)]
        [InlineData(0x07, 5, false)]
        [InlineData(0xC4, 5, false)]
        public void Temperatura_AlertaPorSetoresRuins(int id, long raw, bool alerta)
        {
            Grava(Cpu + Zona(0, 3132) + Disco("Disco A", "SCSI\\DISK&VEN_A\\1", Atributo(0xC2, 100, 38), Atributo(id, 100, raw)));

            StatusHD hd = Assert.Single(new Computer(true).Update(true, true).LstStatusHD);

            Assert.Equal(alerta, hd.HdAlerta);
        }

        [Fact]
        public void Temperatura_DiscoSemSmartFicaDeFora()
        {
            // The USB drive has no FailurePredictData line, so the single expected entry is the
            // SCSI disk.
            Grava(Cpu + Zona(0, 3132) +
                "Win32_DiskDrive\tDeviceID=\\\\.\\PHYSICALDRIVE1\tModel=Disco USB\tPNPDeviceID=USBSTOR\\DISK&VEN_B\\2\n" +
                Disco("Disco A", "SCSI\\DISK&VEN_A\\1", Atributo(0xC2, 100, 38)));

            StatusHD hd = Assert.Single(new Computer(true).Update(true, true).LstStatusHD);

            Assert.Equal("Disco A", hd.NomeHD);
        }
    }
}
