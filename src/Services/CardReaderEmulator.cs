namespace TimeTracking.Services
{
    /// <summary>
    /// Reads card UIDs typed on the program's standard input, one per line, and raises
    /// OnCardEmulated for each non-blank one while started. The input is read by one background
    /// thread for the life of the process, so Stop followed by Start keeps reading.
    /// </summary>
    public class CardReaderEmulator : IDisposable
    {
        private Thread _readerThread;
        private volatile bool _isStarted;

        public event Action<string> OnCardEmulated;

        public void Start()
        {
            _isStarted = true;
            if (_readerThread != null)
                return;

            _readerThread = new Thread(ReadInput) { IsBackground = true, Name = "CardReaderEmulator" };
            _readerThread.Start();
        }

        public void Stop()
        {
            _isStarted = false;
        }

        private void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (_isStarted && !string.IsNullOrWhiteSpace(line))
                    OnCardEmulated?.Invoke(line.Trim());
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
