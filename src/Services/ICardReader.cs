namespace TimeTracking.Services
{
    /// <summary>
    /// A card reader that raises the UID of every card it reads.
    /// </summary>
    public interface ICardReader
    {
        event Action<string> OnCardRead;
        event Action<string> OnError;
        event Action OnReset;

        void StartListening(string portOrDevice, int baudRate = 0);
        void StopListening();
        void Reset(string portOrDevice, int baudRate = 0);
        void SimulateCardRead(string testUID);
    }
}
