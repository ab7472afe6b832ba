using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Signage.Linux;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Player;
using Xunit;

namespace Signage.Tests;

public sealed class SetupWindowTests
{
    /// <summary>The setup wizard over AppServices on a temporary root, shown headless.</summary>
    private sealed class Wizard : IAsyncDisposable
    {
        public TempDir Dir => _player.Dir;
        public AppServices Services => _player.Services;
        public SetupWindow Window { get; private set; } = null!;
        public List<bool> Reports { get; } = [];
        private PlayerRig _player = null!;
        private LinuxKioskController _kiosk = null!;

        public static async Task<Wizard> OpenAsync()
        {
            var wizard = new Wizard { _player = await PlayerRig.OpenAsync(new AvaloniaMediaValidator(), loopsWaitForever: false) };
            wizard._kiosk = new LinuxKioskController(wizard.Services.Log);
            wizard.Window = new SetupWindow(wizard.Services, wizard._player.Host, wizard._kiosk, PlayerSettings.Default);
            wizard.Window.SetupFinished += (_, completed) => wizard.Reports.Add(completed);
            wizard.Window.Show();
            return wizard;
        }

        public T Get<T>(string name) where T : Control => HeadlessUi.Get<T>(Window, name);

        public string? Text(string name) => HeadlessUi.Text(Window, name);

        public void Click(string name) => HeadlessUi.Click(Window, name);

        public void Next(int times = 1)
        {
            for (var i = 0; i < times; i++) Click("NextButton");
        }

        public static Task UntilAsync(Func<bool> done) => HeadlessUi.UntilAsync(done);

        public async ValueTask DisposeAsync()
        {
            Window.Close();
            _kiosk.Dispose();
            await _player.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task WizardChecksTheFolderTakesAPinAndFinishesWithTheTrialStarted()
    {
        await using var wizard = await Wizard.OpenAsync();
        var pictures = Directory.CreateDirectory(wizard.Dir.File("pictures")).FullName;
        File.WriteAllBytes(Path.Combine(pictures, "a.jpg"), [0xFF, 0xD8]);
        File.WriteAllBytes(Path.Combine(pictures, "b.png"), [0x89, 0x50]);

        wizard.Next();
        wizard.Get<TextBox>("FolderOneBox").Text = pictures;
        wizard.Click("FolderOnePreviewButton");
        await Wizard.UntilAsync(() => wizard.Text("FolderOneStatus") == "Folder on this PC: 2 image(s) found.");

        wizard.Next();
        wizard.Get<TextBox>("DurationBox").Text = "12";
        wizard.Next(2);
        wizard.Get<TextBox>("PinBox").Text = "4821";
        wizard.Get<TextBox>("PinConfirmBox").Text = "4821";
        wizard.Next(2);
        await Wizard.UntilAsync(() => wizard.Text("StepTitle") == "You're set");

        var saved = await wizard.Services.Settings.LoadAsync(CancellationToken.None);
        Assert.Equal([pictures], saved.FolderUrls);
        Assert.Equal(TimeSpan.FromSeconds(12), saved.SlideDuration);
        Assert.True(MaintenanceAccess.MatchesPin(saved.Pin!, "4821"));
        Assert.True(saved.FirstSetupCompleted);
        Assert.False((await wizard.Services.Trial.EvaluateAsync(CancellationToken.None)).IsExpired);
        Assert.StartsWith("Trial: ", wizard.Text("FinishTrialText"));

        wizard.Next();
        Assert.Equal([true], wizard.Reports);
    }

    [AvaloniaFact]
    public async Task WizardRefusesAMismatchedPinAnUnknownLinkAndBadSecondsAndReportsFalseOnClose()
    {
        await using var wizard = await Wizard.OpenAsync();

        wizard.Get<TextBox>("FolderOneBox").Text = wizard.Dir.File("no-such-folder");
        wizard.Click("FolderOnePreviewButton");
        await Wizard.UntilAsync(() =>
            wizard.Text("FolderOneStatus") == "That link was not recognised as a Google Drive or pCloud folder.");

        wizard.Next(4);
        wizard.Get<TextBox>("PinBox").Text = "4821";
        wizard.Get<TextBox>("PinConfirmBox").Text = "4822";
        wizard.Next();
        Assert.Equal("The two PINs do not match.", wizard.Text("PinStatus"));
        Assert.Equal("Maintenance PIN", wizard.Text("StepTitle"));

        wizard.Get<TextBox>("DurationBox").Text = "0";
        wizard.Get<TextBox>("PinConfirmBox").Text = "4821";
        wizard.Next(2);
        await Wizard.UntilAsync(() => wizard.Text("FinishStatus")?.StartsWith("Seconds per image must be between") == true);
        Assert.False((await wizard.Services.Settings.LoadAsync(CancellationToken.None)).FirstSetupCompleted);

        wizard.Window.Close();
        Assert.Equal([false], wizard.Reports);
    }
}
