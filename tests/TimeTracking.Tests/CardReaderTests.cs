/*
 * Checks the card reader with its emulator turned off. Listening on a port path that does not
 * exist yet must report exactly one error naming it. After socat makes a pseudo-terminal at that
 * path, Reset must reconnect, fire OnReset once, and forward a written line as the card UID with
 * no further error.
 */
using System.Diagnostics;
using TimeTracking.Services;

namespace TimeTracking.Tests;

public class CardReaderTests
{
    [Fact]
    public async Task NfcReader_ReportsMissingPortWithoutThrowing_ThenForwardsUidFromPtyAfterReset()
    {
        using var wiring = new ProgramWiring(new() { ["CardReader:EnableEmulator"] = "false" });
        var reader = wiring.Get<ICardReader>();
        var errors = new List<string>();
        var read = new TaskCompletionSource<string>();
        reader.OnError += errors.Add;
        reader.OnCardRead += uid => read.TrySetResult(uid);
        var dir = Directory.CreateTempSubdirectory().FullName;
        var port = Path.Combine(dir, "COM1");

        reader.StartListening(port, 115200);
        Assert.Contains("COM1", Assert.Single(errors));

        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} -") { RedirectStandardInput = true })!;
        try
        {
            // Waits up to 100 × 50 ms = 5 s for socat to create the link at the port path.
            for (int i = 0; i < 100 && !File.Exists(port); i++)
                await Task.Delay(50);
            var resets = 0;
            reader.OnReset += () => resets++;
            reader.Reset(port, 115200);
            socat.StandardInput.WriteLine("04A1B2C3D4");
            socat.StandardInput.Flush();

            Assert.Equal("04A1B2C3D4", await read.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(1, resets);
            Assert.Single(errors);
        }
        finally
        {
            reader.StopListening();
            socat.Kill();
        }
    }
}
