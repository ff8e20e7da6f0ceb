/*
 * Card-reader settings with defaults of type NFC, port COM1 at 115200 baud, and the emulator
 * turned off.
 */
namespace TimeTracking.Model
{
    public class CardReaderConfig
    {
        /// <summary>
        /// TCP or NFC
        /// </summary>
        public string Type { get; set; } = "NFC";
        public string ComPort { get; set; } = "COM1";
        public int BaudRate { get; set; } = 115200;
        public bool EnableEmulator { get; set; } = false;
    }
}
