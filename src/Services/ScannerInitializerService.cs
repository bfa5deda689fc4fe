/*
 * On Windows only, starts the serial barcode scanner on the port saved under "ScannerPort", and
 * only if that port is present now; otherwise it does nothing.
 */
using System.IO.Ports;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;

namespace BrireLor.Services
{
    public class ScannerInitializerService
    {
        private readonly SerialScannerService _scanner;

        public ScannerInitializerService(SerialScannerService scanner)
        {
            _scanner = scanner;
        }

        public void Init()
        {
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                var ports = SerialPort.GetPortNames();

                string saved = Preferences.Get("ScannerPort", "");

                // The port match ignores case, so a saved "com4" matches "COM4"; an empty saved
                // value skips the start.
                if (!string.IsNullOrWhiteSpace(saved) &&
                    ports.Length > 0 &&
                    ports.Contains(saved, StringComparer.OrdinalIgnoreCase))
                {
                    _scanner.Start(saved);
                }
            }
        }
    }
}
