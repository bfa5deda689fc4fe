/*
 * Owns one serial port and raises BarcodeReceived with each trimmed, non-blank line read from it.
 * Start and Stop share a lock, so opening and closing never interleave. The port raises
 * DataReceived on a thread other than the UI thread, so subscribers run there too.
 */
using System.IO.Ports;

namespace BrireLor.Services
{
    public class SerialScannerService
    {
        private SerialPort? _port;
        private readonly object _lock = new();

        public event Action<string>? BarcodeReceived;

        public void Start(string port = "COM3", int baudRate = 9600)
        {
            lock (_lock)
            {
                // An open port makes Start return, even when a different port or baud rate is
                // asked for.
                if (_port != null && _port.IsOpen)
                    return;

                // ReadLine gives up after 500 ms with an exception, and the handler swallows that
                // exception.
                _port = new SerialPort(port, baudRate)
                {
                    NewLine = "\r\n",
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };

                // Subscribed before Open, so data that arrives just after opening reaches the
                // handler.
                _port.DataReceived += OnDataReceived;
                // If Open throws, the exception reaches the caller and _port holds a closed port,
                // so a later Start builds a new one.
                _port.Open();
            }
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Local copy, because the handler does not take the lock and Stop may set _port to
                // null at the same time.
                var p = _port;
                if (p == null || !p.IsOpen) return;

                // ReadLine waits for the whole NewLine-terminated code, so a code that arrives in
                // several chunks is not split into partial codes.
                string data = p.ReadLine();

                // Blank lines such as a bare "\r\n" raise no event.
                if (!string.IsNullOrWhiteSpace(data))
                {
                    BarcodeReceived?.Invoke(data.Trim());
                }
            }
            catch (Exception)
            {
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // Does nothing if Start never ran or Stop already ran.
                if (_port == null) return;

                try
                {
                    // Unsubscribed first, so no handler runs against a port that is closing.
                    _port.DataReceived -= OnDataReceived;

                    if (_port.IsOpen)
                        _port.Close();

                    _port.Dispose();
                }
                catch { }

                // Cleared even when closing threw, so the next Start opens a new port.
                _port = null;
            }
        }
    }
}
