/*
 * A window where the user picks a detected AI client, writes or assembles a prompt, and hands it
 * off together with a snapshot of the application's context. Client detection runs on a background
 * thread when the window opens, unless a list is passed in. The list fills the combo box, and each
 * selection change drives button labels, enabled states and status text through UpdateSelection.
 * Opening a request first saves a handoff, then copies its full prompt to the clipboard where
 * possible, and only then calls the open delegate for clients that can open. Connecting uses a
 * token that is cancelled when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FiveAvalonia.Services;

namespace FiveAvalonia;

public sealed class AiConnectionWindow : Window
{
    /// <summary>
    /// Detects installed clients and runs the connection check; one instance lives as long as the
    /// window.
    /// </summary>
    private readonly AiConnectionService _service = new();
    /// <summary>
    /// Cancelled by the Closed handler, so late detection results are dropped and a running
    /// ConnectAsync call is asked to stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ComboBox _clients;
    private readonly TextBox _cli;
    private readonly TextBox _prompt;
    private readonly TextBlock _status;
    private readonly Button _connect;
    private readonly Button _open;
    /// <summary>
    /// Called at each use, so every copy and every handoff gets a fresh snapshot rather than one
    /// taken at construction.
    /// </summary>
    private readonly Func<string> _contextProvider;
    /// <summary>
    /// Returns whether the client was opened with the request; OpenRequestAsync chooses its status
    /// message from this result.
    /// </summary>
    private readonly Func<AiClientChoice, AiHandoff, bool> _openPrompt;
    /// <summary>
    /// Set on every successful handoff creation; the Open context files button opens its directory.
    /// </summary>
    private AiHandoff? _lastHandoff;
    /// <summary>
    /// Kept alongside ItemsSource so SelectedClient can fall back on the selected index when
    /// SelectedItem is not a choice.
    /// </summary>
    private IReadOnlyList<AiClientChoice> _choices = Array.Empty<AiClientChoice>();
    /// <summary>
    /// Assigned after the context files button is built, so OpenRequestAsync can enable that local
    /// button without holding a field for it.
    /// </summary>
    private readonly Action _handoffCreated;

    /// <summary>
    /// Wraps the fixed string in a provider, so every snapshot returns the same text.
    /// </summary>
    public AiConnectionWindow(string context)
        : this(() => context) { }

    public AiConnectionWindow(Func<string> contextProvider)
        : this(contextProvider, null, null) { }

    /// <summary>
    /// Passing null clients defers detection to the Opened event; passing null openPrompt uses the
    /// service's default opener.
    /// </summary>
    internal AiConnectionWindow(
        string context,
        IReadOnlyList<AiClientChoice>? clients,
        Func<AiClientChoice, AiHandoff, bool>? openPrompt)
        : this(() => context, clients, openPrompt) { }

    internal AiConnectionWindow(
        Func<string> contextProvider,
        IReadOnlyList<AiClientChoice>? clients,
        Func<AiClientChoice, AiHandoff, bool>? openPrompt)
    {
        _contextProvider = contextProvider;
        _openPrompt = openPrompt ?? AiConnectionService.OpenPrompt;
        Title = "Ask for A.I. Assistance"; Width = 640; Height = 900;
        MinWidth = 500; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#202A35"));
        Foreground = Brushes.White;
        _clients = new ComboBox
        {
            Name = "AiClientChoices",
            PlaceholderText = "Looking for AI applications…",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Prefilled from FindFiveCli, or left empty when that returns null.
        _cli = new TextBox
        {
            Name = "FiveAiCliPath",
            Text = AiConnectionService.FindFiveCli() ?? "",
            Watermark = "Select FiveAvalonia.Cli",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _prompt = new TextBox
        {
            Name = "AiPrompt",
            Watermark = "Describe what you need help with, or choose a suggestion below…",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 140,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // With horizontal scrolling disabled, long lines wrap, and a vertical bar appears only
        // when the text exceeds the fixed 140 height.
        ScrollViewer.SetHorizontalScrollBarVisibility(
            _prompt, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(
            _prompt, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        _status = new TextBlock
        {
            Name = "AiConnectionStatus",
            Text = "Looking for installed desktop apps and command-line clients…",
            TextWrapping = TextWrapping.Wrap
        };
        // Stays disabled until UpdateSelection sees a selected client.
        _connect = new Button { Content = "Connect tools", Name = "ConnectSelectedAi", IsEnabled = false };
        _open = new Button
        {
            Content = OpenLabelFor(null), Name = "OpenSelectedAi", IsEnabled = false,
            Classes = { "primary" }, MinHeight = 48, FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _clients.SelectionChanged += (_, _) => UpdateSelection();
        _connect.Click += Connect;
        var browse = new Button { Content = "Browse…" };
        browse.Click += async (_, _) =>
        {
            // With AllowMultiple false, at most the first file is used; a cancelled picker returns
            // no files and leaves the path unchanged.
            var files = await StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions { Title = "Select FiveAvalonia.Cli", AllowMultiple = false });
            if (files.Count > 0) _cli.Text = files[0].TryGetLocalPath();
        };
        var cliRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8
        };
        cliRow.Children.Add(_cli); Grid.SetColumn(browse, 1); cliRow.Children.Add(browse);
        var copy = new Button { Content = "Copy setup" };
        copy.Click += async (_, _) =>
        {
            try
            {
                // Both checks throw, so the missing-path and missing-clipboard cases reach the
                // catch and appear as status text.
                if (string.IsNullOrWhiteSpace(_cli.Text))
                    throw new InvalidOperationException("Select FiveAvalonia.Cli first.");
                if (Clipboard is null)
                    throw new InvalidOperationException("Clipboard is unavailable.");
                await Clipboard.SetTextAsync(AiConnectionService.SetupJson(_cli.Text));
                _status.Text = "Local MCP setup copied. Paste it into your AI application's MCP settings.";
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        };
        var copyContext = new Button { Content = "Copy current context", Name = "CopyAiContext" };
        copyContext.Click += async (_, _) =>
        {
            try
            {
                if (Clipboard is null)
                    throw new InvalidOperationException("Clipboard is unavailable.");
                // Calls the provider on each click, so the copied context reflects the plate at
                // that moment.
                await Clipboard.SetTextAsync(_contextProvider());
                _status.Text = "Plate context copied. Paste it into your AI conversation with your question.";
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        };
        _open.Click += async (_, _) => await OpenRequestAsync();
        var guide = new Button { Content = "Open setup guide" };
        guide.Click += (_, _) =>
        {
            try
            {
                // With nothing selected, the key becomes "manual" and falls through to the general
                // local-server guide, as does any unlisted id.
                var key = SelectedClient?.Id ?? "manual";
                // UseShellExecute is required so the operating system opens the address in its
                // default handler instead of treating it as an executable.
                Process.Start(new ProcessStartInfo(
                    key == "chatgpt" ? "https://developers.openai.com/api/docs/guides/custom-mcp-server" :
                    key == "codex" ? "https://developers.openai.com/codex/mcp/" :
                    key == "claude-code" ? "https://code.claude.com/docs/en/mcp" :
                    "https://modelcontextprotocol.io/docs/develop/connect-local-servers")
                { UseShellExecute = true });
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        // Enabled only through _handoffCreated, once a handoff exists.
        var contextFiles = new Button
        {
            Content = "Open context files", Name = "OpenAiContextFiles", IsEnabled = false
        };
        contextFiles.Click += (_, _) =>
        {
            try
            {
                // Before the first handoff this does nothing; afterwards it opens the saved
                // directory with the system's default handler.
                if (_lastHandoff is not null)
                    Process.Start(new ProcessStartInfo(_lastHandoff.DirectoryPath)
                    { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _status.Text = $"Could not open the context files: {ex.Message}";
            }
        };
        var suggestions = new StackPanel { Spacing = 6 };
        suggestions.Children.Add(new TextBlock
        {
            Text = "Start with a suggestion", FontWeight = FontWeight.SemiBold
        });
        // Each suggestion button appends its fixed prompt text to the prompt box.
        suggestions.Children.Add(CreatePromptButton(
            "Help me view my Images", "HelpViewImages",
            "Help me view my images in Five by leveling the image channels. Inspect the current image and channel levels, then help adjust the black point, white gain and channel visibility so the structures are clear, faint signal is retained, and highlights are not clipped. Use five_capture_window to review the image and five_set_channel_brightness or five_auto_brightness for display adjustments. Show the result and explain the adjustments. Focus on display levels; keep the raw images and analysis parameters unchanged."));
        suggestions.Children.Add(CreatePromptButton(
            "Help me Segment my Images", "HelpSegmentImages",
            "Help me segment my images in Five. Inspect the current channels and segmentation settings, and ask which structures I want to identify if that is unclear. Use segmentation_preview to guide me through the visual setup, showing the algorithm and splitting comparisons, including Adaptive Otsu and Shape Based Splitting. Follow the wizard's questions one at a time and use my choices. Preserve existing settings as the starting point, review representative fields, and prepare the accepted settings before running the full analysis."));
        suggestions.Children.Add(CreatePromptButton(
            "Help Me with TimePoints", "HelpTimePoints",
            "Help me work with TimePoints in Five. Inspect the acquired timepoints and existing masks with five_time_regions. Help me create or refine fixed masks for stable soma or neurites, account for per-well drift, and measure raw intensities over time. Find Masks uses my accepted Segmentation settings (algorithm, splitting and filters, as the preview shows them; Adaptive Otsu until I choose some); preserve my manual masks and show previews for review. Explain the optional 0–20% collar, default 0%, as a separate ring that excludes other ROI interiors. Export collar statistics only when a collar exists, in the same results file as the ROI measurements and drift. Use timepoint_wizard when headless setup is useful. Keep masks tied to their well and field; do not assume FOV alignment or persistent cell identities."));
        suggestions.Children.Add(CreatePromptButton(
            "How Does Clipping Work in FiveTools?", "HelpClipping",
            "How does clipping work in FiveTools? Use my current plate, settings JSON and metadata to explain the clipping controls and how they affect image display, segmentation and measurements. Inspect the available Five tools and current settings before describing their behavior. Distinguish spatial clipping from brightness saturation, explain which settings apply to each channel, and walk me through a small preview on the current field. Explain what is saved and how to restore the previous settings. Ask before changing settings or running an analysis."));
        suggestions.Children.Add(CreatePromptButton(
            "How do Annotations work in FiveTools?", "HelpAnnotations",
            "How do annotations work in FiveTools? Use my current plate, settings JSON and metadata, and inspect the available Five tools to explain annotation types, how to add, review, edit and remove them, where they are saved, and how they can be used in later workflows. Explain how annotations differ from Time Region measurement masks. Walk me through an example on the current field, showing the relevant controls. Preserve my existing annotations and ask before making changes."));
        var panel = suggestions;
        // Controls are stacked in display order; the connection path is placed inside a collapsed
        // Expander.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children =
        {
            new TextBlock { Text = "Ask your AI for help with Five", FontSize = 20, FontWeight = FontWeight.SemiBold },
            new TextBlock { Text = "Write your question, then open your AI. Five includes a fresh snapshot of your plate, settings JSON, metadata and masks.", TextWrapping = TextWrapping.Wrap },
            _clients,
            new TextBlock { Text = "Your prompt", FontWeight = FontWeight.SemiBold },
            _prompt, _open,
            panel,
            new TextBlock { Text = "Suggestions fill the prompt so you can edit it. The Open button prepares your request when supported, and copies the complete request for pasting. Review and send it in your AI app.", TextWrapping = TextWrapping.Wrap, FontSize = 12 },
            new Border { Padding = new Thickness(12), Background = new SolidColorBrush(Color.Parse("#303D4B")), Child = _status },
            new Expander
            {
                Header = "Advanced connection settings", HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel { Spacing = 6, Children =
                {
                    new TextBlock { Text = "Five tool executable (runs in the background)", FontSize = 12 },
                    cliRow
                } }
            },
            new WrapPanel { Orientation = Orientation.Horizontal, Children = { _connect, copy, guide } },
            new WrapPanel { Orientation = Orientation.Horizontal, Children = { copyContext, contextFiles } },
            new TextBlock
            {
                Text = "Full settings and metadata are saved locally with the request. Your AI can read them through Five's tools. Raw image files are not copied.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12
            },
            close
        } } };
        Content = scroll;
        _handoffCreated = () => contextFiles.IsEnabled = true;
        // Cancels the shared token so pending detection and connection work stop updating a closed
        // window.
        Closed += (_, _) => _lifetime.Cancel();
        // Injected clients are applied at once; otherwise the window appears first and
        // DetectClients runs on a pool thread via Task.Run.
        if (clients is not null)
            SetClients(clients);
        else
            Opened += async (_, _) =>
            {
                var detected = await Task.Run(_service.DetectClients);
                // If the window closed during detection, the result is discarded instead of being
                // set on a closed window.
                if (!_lifetime.IsCancellationRequested)
                    SetClients(detected);
            };
    }

    /// <summary>
    /// Builds a left-aligned suggestion button; the prompt text is captured by the click handler.
    /// </summary>
    private Button CreatePromptButton(string label, string name, string prompt)
    {
        var button = new Button
        {
            Content = label, Name = name,
            MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 6)
        };
        button.Click += (_, _) =>
        {
            // An empty or whitespace prompt is replaced; otherwise trailing whitespace is trimmed
            // and a blank line is added, so "Hi  " becomes "Hi\n\n" followed by the suggestion.
            // Clicking the same suggestion twice appends it twice.
            _prompt.Text = string.IsNullOrWhiteSpace(_prompt.Text)
                ? prompt
                : $"{_prompt.Text.TrimEnd()}\n\n{prompt}";
            _prompt.Focus();
            // Names the current Open label, which differs by client, so the instruction matches
            // the button.
            _status.Text = $"Suggestion added. Edit your prompt, then choose {OpenLabelFor(SelectedClient)}.";
        };
        return button;
    }

    /// <summary>
    /// Saves a handoff, copies its full prompt, then opens the client when it can; each outcome
    /// ends in a status message.
    /// </summary>
    private async Task OpenRequestAsync()
    {
        // Whitespace-only prompts trim to empty and are rejected before any handoff is saved.
        var text = _prompt.Text?.Trim() ?? "";
        if (text.Length == 0)
        {
            _status.Text = "There is no prompt. Write your question or choose a suggestion before " +
                "opening your AI.";
            _prompt.Focus();
            return;
        }

        // Disabled while working so a second click cannot create a second handoff; the finally
        // re-enables it only if a client is still selected.
        _open.IsEnabled = false;
        AiHandoff? createdHandoff = null;
        try
        {
            // Throwing sends a missing selection to the catch while createdHandoff is still null,
            // so no "saved" note is added.
            var client = SelectedClient ?? throw new InvalidOperationException(
                "Choose an AI application first.");
            // The handoff is created before the clipboard and open steps, so a copy exists on disk
            // even if those steps fail.
            var handoff = AiHandoffService.Create(text, _contextProvider());
            createdHandoff = handoff;
            _lastHandoff = handoff;
            // Enables the Open context files button as soon as a handoff exists, even if a later
            // step fails.
            _handoffCreated();
            var clipboardCopied = false;
            // A missing or failing clipboard leaves clipboardCopied false, and the status then
            // points to prompt.txt instead.
            if (Clipboard is not null)
            {
                try
                {
                    await Clipboard.SetTextAsync(handoff.FullPrompt);
                    clipboardCopied = true;
                }
                catch
                {
                    // The prompt is also stored on disk.
                }
            }

            // Clients that cannot open stop here; their button reads "Copy request", and the
            // clipboard or disk copy is the whole result.
            if (!client.CanOpen)
            {
                _status.Text = clipboardCopied
                    ? "Full request copied. Paste it into your AI conversation."
                    : "Request saved. Use Open context files to open prompt.txt.";
                return;
            }

            // When the delegate returns false, the status still names the client but tells the
            // user to paste or to open prompt.txt, depending on the clipboard result.
            var opened = _openPrompt(client, handoff);
            _status.Text = opened
                ? $"Opened {client.Name} with your request. Review and send it there. " +
                  "Five's tools can retrieve the complete JSON and metadata."
                : $"Opened {client.Name}. " + (clipboardCopied
                    ? "Paste the full request into your conversation."
                    : "Use Open context files to open prompt.txt.");
        }
        catch (Exception ex)
        {
            // The saved-request hint is added only when createdHandoff was set before the failure.
            _status.Text = $"Could not open the prepared request: {ex.Message}" +
                (createdHandoff is null
                    ? ""
                    : " The request is saved; use Open context files to open prompt.txt.");
        }
        finally { _open.IsEnabled = SelectedClient is not null; }
    }

    /// <summary>
    /// Prefers SelectedItem; otherwise uses SelectedIndex within _choices. An index of -1 or one
    /// past the end gives null.
    /// </summary>
    private AiClientChoice? SelectedClient =>
        _clients.SelectedItem as AiClientChoice ??
        (_clients.SelectedIndex >= 0 && _clients.SelectedIndex < _choices.Count
            ? _choices[_clients.SelectedIndex]
            : null);

    /// <summary>
    /// Replaces the list, restores the remembered client, and auto-selects when exactly one choice
    /// is actionable.
    /// </summary>
    private void SetClients(IReadOnlyList<AiClientChoice> choices)
    {
        _choices = choices;
        _clients.ItemsSource = choices;
        _clients.PlaceholderText = "Choose your AI application";
        var remembered = AiConnectionService.RememberedClient();
        var actionable = 0;
        AiClientChoice? onlyActionable = null;
        foreach (var choice in choices)
        {
            // If several choices share the remembered Id, the last match stays selected.
            if (choice.Id == remembered)
                _clients.SelectedItem = choice;
            // A choice counts as actionable when it has a desktop target, an executable or a
            // config path; onlyActionable keeps the last one seen.
            if (choice.DesktopTarget is not null ||
                choice.Executable is not null ||
                choice.ConfigPath is not null)
            {
                actionable++;
                onlyActionable = choice;
            }
        }
        // For example, three choices with only one executable and no remembered match select that
        // one; two actionable choices leave the selection empty.
        if (SelectedClient is null && actionable == 1)
            _clients.SelectedItem = onlyActionable;
        // Called explicitly because when nothing is selected, no SelectionChanged fires and labels
        // and status would stay stale.
        UpdateSelection();
    }

    /// <summary>
    /// Recomputes the Open and Connect labels, their enabled states and guidance text from the
    /// current selection.
    /// </summary>
    private void UpdateSelection()
    {
        var choice = SelectedClient;
        var openLabel = OpenLabelFor(choice);
        _connect.IsEnabled = choice is not null;
        _open.IsEnabled = choice is not null;
        _open.Content = openLabel;
        // Two ids get a label for checking tools or setup; all others keep "Connect tools".
        _connect.Content = choice?.Id is "chatgpt" or "manual" ? "Check tools / setup" : "Connect tools";
        // The guidance is chosen by priority: desktop target first, then executable, then generic,
        // so a choice with both gets the desktop text.
        _status.Text = choice is null
            ? "Choose your AI application. Desktop apps and terminal clients are listed separately."
            : choice.DesktopTarget is not null
                ? $"Write your question for {choice.Name}. {openLabel} includes the current application " +
                  "snapshot; Connect tools configures Five's analysis tools separately."
                : choice.Executable is not null
                    ? $"This is a command-line client. Write your prompt, then {openLabel} launches its " +
                      "terminal and copies your request with context."
                    : $"Write your prompt. {openLabel} prepares the complete request for your selected " +
                      "application.";
    }

    /// <summary>
    /// Null gives the generic label, and CanOpen false gives "Copy request" whatever the Id. Known
    /// ids map to fixed labels, with two ids sharing one; any other id uses its Name.
    /// </summary>
    internal static string OpenLabelFor(AiClientChoice? choice)
    {
        if (choice is null)
            return "Open your AI app";
        if (!choice.CanOpen)
            return "Copy request";
        return choice.Id switch
        {
            "claude-desktop" or "claude-code" => "Open Claude",
            "chatgpt" => "Open ChatGPT",
            "codex" => "Open Codex",
            _ => $"Open {choice.Name}"
        };
    }

    /// <summary>
    /// Being an async void event handler, it catches every exception so none escapes; the status
    /// always shows the service result or the error.
    /// </summary>
    private async void Connect(object? sender, RoutedEventArgs e)
    {
        var choice = SelectedClient;
        if (choice is null) return;
        // The combo box is disabled as well, so the selection cannot change while the check runs
        // for the captured choice.
        _connect.IsEnabled = false; _clients.IsEnabled = false; _open.IsEnabled = false;
        _status.Text = "Checking Five's tools and configuring the selected AI…";
        // A null path is passed as empty text; cancellation, including from closing the window,
        // lands in the OperationCanceledException branch.
        try { _status.Text = await _service.ConnectAsync(choice, _cli.Text ?? "", _lifetime.Token); }
        catch (OperationCanceledException) { _status.Text = "Connection check cancelled or timed out. Check the selected executable and try again."; }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _connect.IsEnabled = SelectedClient is not null; _clients.IsEnabled = true; _open.IsEnabled = SelectedClient is not null; }
    }
}
