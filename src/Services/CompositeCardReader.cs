/*
 * Presents any number of physical card readers and an optional emulator as one ICardReader. The
 * constructor hooks every reader's card, error and reset events and re-raises them as this
 * object's events, while the emulator contributes only card reads, each of them logged. Start,
 * stop and reset calls go out to all physical readers first and then to the emulator.
 */
using Microsoft.Extensions.Logging;

namespace TimeTracking.Services
{
    public class CompositeCardReader : ICardReader, IDisposable
    {
        private readonly IReadOnlyList<ICardReader> _physicalReaders;
        private readonly CardReaderEmulator? _emulator;
        private readonly ILogger<CompositeCardReader> _logger;

        public event Action<string>? OnCardRead;
        public event Action<string>? OnError;
        public event Action? OnReset;

        public CompositeCardReader(
            IEnumerable<ICardReader> physicalReaders,
            CardReaderEmulator? emulator,
            ILogger<CompositeCardReader> logger)
        {
            // Copies the sequence so it is enumerated once and every later loop visits the same
            // readers.
            _physicalReaders = new List<ICardReader>(physicalReaders);
            _emulator = emulator;
            _logger = logger;

            foreach (var reader in _physicalReaders)
            {
                // Each lambda reads this object's event at the moment it is raised, so handlers
                // added after construction still receive forwarded events.
                reader.OnCardRead += cardId => OnCardRead?.Invoke(cardId);
                reader.OnError += error => OnError?.Invoke(error);
                reader.OnReset += () => OnReset?.Invoke();
            }

            if (_emulator != null)
            {
                _emulator.OnCardEmulated += cardId =>
                {
                    _logger.LogInformation("🟡 Emulated card forwarded: {CardId}", cardId);
                    OnCardRead?.Invoke(cardId);
                };
            }
        }

        /// <summary>
        /// Every physical reader gets the same port and baud rate, while the emulator starts
        /// without either.
        /// </summary>
        public void StartListening(string portOrDevice, int baudRate = 0)
        {
            foreach (var reader in _physicalReaders)
                reader.StartListening(portOrDevice, baudRate);

            _emulator?.Start();
        }

        public void StopListening()
        {
            foreach (var reader in _physicalReaders)
                reader.StopListening();

            _emulator?.Stop();
        }

        public void Reset(string portOrDevice, int baudRate = 0)
        {
            foreach (var reader in _physicalReaders)
                reader.Reset(portOrDevice, baudRate);

            _emulator?.Stop();
            _emulator?.Start();
        }

        public void SimulateCardRead(string testUID)
        {
            // Null, empty or whitespace IDs, such as "  ", raise nothing and log nothing.
            if (string.IsNullOrWhiteSpace(testUID))
                return;

            _logger.LogInformation("🧪 [SIMULATION] CompositeCardReader forwarding: {CardId}", testUID);
            OnCardRead?.Invoke(testUID);
        }

        public void Dispose()
        {
            foreach (var reader in _physicalReaders)
            {
                // Readers are stopped before disposal, and ones that do not implement IDisposable
                // are only stopped.
                reader.StopListening();

                if (reader is IDisposable disposable)
                    disposable.Dispose();
            }

            _emulator?.Dispose();
        }
    }
}
