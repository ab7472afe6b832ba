/*
 * Walks the first-run setup wizard headless over a player rig, clicking Next through its steps and
 * filling the named boxes. Wizard records each completed flag raised by SetupFinished, so a test
 * can check that finishing reports true once and that closing early reports false once. The first
 * test checks what the finish step saves and that it starts the trial; the second checks that bad
 * input is refused either on its own step or when the finish step saves.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Signage.Linux;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Player;
using Xunit;
using static Signage.Tests.HeadlessUi;

namespace Signage.Tests;

public sealed class SetupWindowTests
{
    /// <summary>The setup wizard over AppServices on a temporary root, shown headless.</summary>
    private sealed class Wizard : IAsyncDisposable
    {
        public PlayerRig Player { get; private set; } = null!;
        public SetupWindow Window { get; private set; } = null!;
        /// <summary>
        /// One entry per SetupFinished event, in the order raised.
        /// </summary>
        public List<bool> Reports { get; } = [];
        private LinuxKioskController _kiosk = null!;

        public static async Task<Wizard> OpenAsync()
        {
            var wizard = new Wizard { Player = await PlayerRig.OpenAsync(new AvaloniaMediaValidator(), loopsWaitForever: false) };
            wizard._kiosk = new LinuxKioskController(wizard.Player.Services.Log);
            wizard.Window = new SetupWindow(wizard.Player.Services, wizard.Player.Host, wizard._kiosk, PlayerSettings.Default);
            wizard.Window.SetupFinished += (_, completed) => wizard.Reports.Add(completed);
            wizard.Window.Show();
            return wizard;
        }

        public void Next(int times = 1)
        {
            for (var i = 0; i < times; i++) Click(Window, "NextButton");
        }

        public async ValueTask DisposeAsync()
        {
            Window.Close();
            _kiosk.Dispose();
            await Player.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task WizardChecksTheFolderTakesAPinAndFinishesWithTheTrialStarted()
    {
        await using var wizard = await Wizard.OpenAsync();
        var pictures = Directory.CreateDirectory(wizard.Player.Dir.File("pictures")).FullName;
        // Only the first signature bytes are written, yet the preview counts both files.
        File.WriteAllBytes(Path.Combine(pictures, "a.jpg"), [0xFF, 0xD8]);
        File.WriteAllBytes(Path.Combine(pictures, "b.png"), [0x89, 0x50]);
        // Before setup the trial reads as expired, so the later unexpired result shows the wizard
        // started it.
        Assert.True((await wizard.Player.Services.Trial.EvaluateAsync(CancellationToken.None)).IsExpired);

        // One Next moves from the welcome step to the folder step.
        wizard.Next();
        Get<TextBox>(wizard.Window, "FolderOneBox").Text = pictures;
        Click(wizard.Window, "FolderOnePreviewButton");
        await UntilAsync(() => Text(wizard.Window, "FolderOneStatus") == "Folder on this PC: 2 image(s) found.");

        wizard.Next();
        Get<TextBox>(wizard.Window, "DurationBox").Text = "12";
        // Two clicks pass a step whose defaults are kept and reach the PIN step.
        wizard.Next(2);
        Get<TextBox>(wizard.Window, "PinBox").Text = "4821";
        Get<TextBox>(wizard.Window, "PinConfirmBox").Text = "4821";
        // Two more clicks pass the PIN step and reach the finish step, where the settings are
        // saved.
        wizard.Next(2);
        await UntilAsync(() => Text(wizard.Window, "StepTitle") == "You're set");

        var saved = await wizard.Player.Services.Settings.LoadAsync(CancellationToken.None);
        Assert.Equal([pictures], saved.FolderUrls);
        Assert.Equal(TimeSpan.FromSeconds(12), saved.SlideDuration);
        // The stored PIN is checked through MatchesPin rather than compared as text.
        Assert.True(MaintenanceAccess.MatchesPin(saved.Pin!, "4821"));
        Assert.True(saved.FirstSetupCompleted);
        var trial = await wizard.Player.Services.Trial.EvaluateAsync(CancellationToken.None);
        Assert.False(trial.IsExpired);
        Assert.True(trial.Remaining > TimeSpan.Zero);
        // The trial starts at the rig clock's current time.
        Assert.Equal(wizard.Player.Clock.UtcNow, trial.State.ServerStartUtc);
        Assert.StartsWith("Trial: ", Text(wizard.Window, "FinishTrialText"));

        // Next on the last step reports true, once.
        wizard.Next();
        Assert.Equal([true], wizard.Reports);
    }

    [AvaloniaFact]
    public async Task WizardRefusesAMismatchedPinAnUnknownLinkAndBadSecondsAndReportsFalseOnClose()
    {
        await using var wizard = await Wizard.OpenAsync();

        Get<TextBox>(wizard.Window, "FolderOneBox").Text = wizard.Player.Dir.File("no-such-folder");
        Click(wizard.Window, "FolderOnePreviewButton");
        // A path that does not exist is not taken as a local folder and gets the unrecognised link
        // message.
        await UntilAsync(() =>
            Text(wizard.Window, "FolderOneStatus") == "That link was not recognised as a Google Drive or pCloud folder.");

        // Four clicks from the welcome step land on the PIN step; the refused folder does not stop
        // them.
        wizard.Next(4);
        Get<TextBox>(wizard.Window, "PinBox").Text = "4821";
        Get<TextBox>(wizard.Window, "PinConfirmBox").Text = "4822";
        wizard.Next();
        Assert.Equal("The two PINs do not match.", Text(wizard.Window, "PinStatus"));
        // A mismatch keeps the wizard on the PIN step.
        Assert.Equal("Maintenance PIN", Text(wizard.Window, "StepTitle"));

        // Zero seconds goes onto a step already passed, so it is caught only when the finish step
        // saves.
        Get<TextBox>(wizard.Window, "DurationBox").Text = "0";
        Get<TextBox>(wizard.Window, "PinConfirmBox").Text = "4821";
        wizard.Next(2);
        await UntilAsync(() => Text(wizard.Window, "FinishStatus")?.StartsWith("Seconds per image must be between") == true);
        // The refused save leaves first setup incomplete.
        Assert.False((await wizard.Player.Services.Settings.LoadAsync(CancellationToken.None)).FirstSetupCompleted);

        // Closing before finishing reports false exactly once.
        wizard.Window.Close();
        Assert.Equal([false], wizard.Reports);
    }
}
