/*
 * Drives the field-editor dialog headlessly to check what its editors return. RunEditor opens the
 * editor owned by a shown window through AvaloniaDialogService, hands the dialog to each test to
 * edit its controls, raises OK's click and gathers any visible message text. Each test then checks
 * the returned values dictionary or the messages. All UI work runs through the headless session
 * shared with MainWindowStartupTests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using FiveAvalonia.Services;
using Xunit;

namespace FIVE.Tests.Dialogs;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these never run alongside other
/// tests in the "Avalonia headless" collection.
/// </summary>
[Collection("Avalonia headless")]
public class FieldEditorTests
{
    public sealed class HeadlessApp : Application
    {
        /// <summary>
        /// The Fluent theme supplies the control templates, without which templated controls such
        /// as TextBox have no visual parts.
        /// </summary>
        public override void Initialize() => Styles.Add(new FluentTheme());
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// The session comes from MainWindowStartupTests, so every test in the collection uses one
    /// headless application and dispatcher.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = FIVE.Tests.App.MainWindowStartupTests.Session;

    /// <summary>Opens the field editor over a window, lets act edit it, presses OK and returns the values.</summary>
    private static Task<(IReadOnlyDictionary<string, string>? Values, string[] Messages)> RunEditor(
        IReadOnlyList<(string Field, string Value)> fields,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? choices,
        Action<Window> act,
        Func<IReadOnlyDictionary<string, string>, string?>? onValidate = null) =>
        Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            // The service is given the owner window, so the editor opens in owner.OwnedWindows,
            // which is where the next lines find it.
            var service = new AvaloniaDialogService(() => owner);
            // Not awaited here: the task stays pending while the dialog is open and is awaited
            // only after OK has been pressed.
            var result = service.ShowFieldEditorAsync("Test", fields, choices: choices, onValidate: onValidate, keepOwnerInteractive: true);
            // Single requires the call to have opened exactly one owned window before it returned.
            var dialog = owner.OwnedWindows.Single();
            act(dialog);
            var ok = dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "OK"));
            ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Messages are read after OK, so a validation message that OK put on screen is
            // included.
            var messages = dialog.GetLogicalDescendants().OfType<TextBlock>()
                .Where(t => t.IsVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text!).ToArray();
            // A failed validation leaves the dialog open and the task pending; closing the dialog
            // ends it, and the test then expects a null result.
            if (!result.IsCompleted)
                dialog.Close();
            return (await result, messages);
        }, CancellationToken.None);

    [Fact]
    public async Task Values_come_back_through_the_editors_and_channel_lists_round_trip()
    {
        var fields = new List<(string, string)>
        {
            ("Name", "plate 1"),
            ("Use Mask(y)", "y"),
            ("Spot_Channels", "488=85:Lyso:2:3200:PRIMARY|COLLAR:DENSE::12:0"),
        };
        // The choices list for Spot_Channels supplies the channel values its editor offers.
        var choices = new Dictionary<string, IReadOnlyList<string>> { ["Spot_Channels"] = ["OFF", "405", "488", "561"] };
        var (values, _) = await RunEditor(fields, choices, dialog =>
        {
            var name = dialog.GetLogicalDescendants().OfType<TextBox>().First(t => t.Text == "plate 1");
            name.Text = "plate 2";
        });

        Assert.NotNull(values);
        Assert.Equal("plate 2", values!["Name"]);
        Assert.Equal("y", values["Use Mask(y)"]);
        var spot = values["Spot_Channels"];
        // The channel entry must come back with its wavelength key and its remaining
        // colon-separated fields unchanged.
        Assert.StartsWith("488=85", spot);
        Assert.Contains(":Lyso:2:3200:PRIMARY|COLLAR:DENSE::12:0", spot);
    }

    [Fact]
    public async Task The_adaptive_background_raw_box_keeps_an_exact_radius_outside_the_slider_presets()
    {
        string? shown = null;
        var (values, _) = await RunEditor([("Segmentation_Wavelength", "Nuclei"), ("Adaptive Otsu Background Subtraction (px)", "30")], null, dialog =>
        {
            // The exact-radius text box is the only TextBox inside the panel named
            // AdaptiveBackground.
            var raw = dialog.GetLogicalDescendants().OfType<StackPanel>().Single(p => p.Name == "AdaptiveBackground").Children.OfType<TextBox>().Single();
            shown = raw.Text;
            raw.Text = "3";
        });

        // The box first showed "30", and "3" comes back as typed rather than being moved to a
        // slider preset.
        Assert.Equal(("30", "3"), (shown, values!["Adaptive Otsu Background Subtraction (px)"]));
    }

    [Fact]
    public async Task A_failing_validation_keeps_the_dialog_open_and_shows_the_message()
    {
        // onValidate returns a message for any values, so OK is refused and the dialog stays open.
        var (values, messages) = await RunEditor([("Name", "x")], null, _ => { }, _ => "Name is wrong");
        Assert.Null(values);
        Assert.Contains("Name is wrong", messages);
    }
}
