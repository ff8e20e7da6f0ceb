/*
 * Listens on a serial port for card UIDs and raises them to subscribers. Opening happens under a
 * lock and starts one background reader thread per opened port, which runs until that port closes.
 * StopListening clears the shared _port field before closing the port, and that is how the thread
 * tells a deliberate stop from a failure. Card and error events from the port are raised on the
 * reader thread.
 */
using System.IO.Ports;

namespace TimeTracking.Services
{
    /// <summary>
    /// The NFC card reader on a serial port ("NFC" in the CardReader settings): it sends one card
    /// UID per line. Failures are raised through OnError instead of being thrown.
    /// </summary>
    public class NfcCardReader : ICardReader, IDisposable
    {
        private readonly ILogger<NfcCardReader> _logger;
        private readonly object _portLock = new();
        private SerialPort _port;

        public event Action<string> OnCardRead;
        public event Action<string> OnError;
        public event Action OnReset;

        public NfcCardReader(ILogger<NfcCardReader> logger)
        {
            _logger = logger;
        }

        public void StartListening(string portOrDevice, int baudRate = 0)
        {
            Open(portOrDevice, baudRate);
        }

        private bool Open(string portOrDevice, int baudRate)
        {
            lock (_portLock)
            {
                try
                {
                    // When the port is already open, a second StartListening keeps the existing
                    // port and thread and ignores the new port name and baud rate.
                    if (_port != null)
                        return true;

                    // ReadLine splits on "\n". The Trim in ReadLines removes a trailing "\r" from
                    // a reader that sends CRLF.
                    var port = new SerialPort(portOrDevice) { NewLine = "\n" };
                    // A baud rate of 0 or less keeps SerialPort's default of 9600.
                    if (baudRate > 0)
                        port.BaudRate = baudRate;
                    port.Open();
                    // Stored only after Open succeeds, so a failed open leaves _port null and a
                    // later call tries again.
                    _port = port;
                    new Thread(() => ReadLines(port)) { IsBackground = true, Name = "NfcCardReader" }.Start();
                    _logger.LogInformation("NFC reader listening on {Port}", portOrDevice);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "NFC reader cannot open {Port}", portOrDevice);
                    OnError?.Invoke(ex.Message);
                    return false;
                }
            }
        }

        private void ReadLines(SerialPort port)
        {
            try
            {
                while (true)
                {
                    var uid = port.ReadLine().Trim();
                    if (uid.Length > 0)
                        OnCardRead?.Invoke(uid);
                }
            }
            catch (Exception ex)
            {
                // A port closed by StopListening ends the loop quietly; anything else is a reader
                // failure.
                if (ReferenceEquals(_port, port))
                {
                    _logger.LogError(ex, "NFC reader failed");
                    OnError?.Invoke(ex.Message);
                }
            }
        }

        public void StopListening()
        {
            lock (_portLock)
            {
                var port = _port;
                // Cleared before Close so that the reader thread's exception finds _port no longer
                // matching its port and ends without raising OnError.
                _port = null;
                try
                {
                    port?.Close();
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(ex.Message);
                }
            }
        }

        public void Reset(string portOrDevice, int baudRate = 0)
        {
            StopListening();
            // OnReset fires only when the port reopened; a failed reopen has already raised
            // OnError.
            if (Open(portOrDevice, baudRate))
                OnReset?.Invoke();
        }

        public void SimulateCardRead(string testUID)
        {
            OnCardRead?.Invoke(testUID);
        }

        public void Dispose()
        {
            StopListening();
        }
    }
}
