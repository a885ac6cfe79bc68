/*
 * Runs the headless TimePoint wizard from the command line: it parses arguments, loads optional
 * options JSON, applies any operation forced by the command name, then awaits the runner and
 * writes one JSON object to stdout. Progress lines go to stderr through StderrProgress, so stdout
 * carries only the result or error object. Ctrl+C is turned into token cancellation. Exit codes
 * are 0 for success or help, 1 for errors and 2 for cancellation.
 */
using System.Text.Json;
using FiveAvalonia.Services;

namespace FiveAvalonia.Cli;

/// <summary>
/// Headless TimePoint Segmentation Assist: settings, preview, live-find measurement, and clear-well actions.
/// </summary>
internal static class TimePointCommands
{
    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            string? plateFolder = null;
            string? optionsPath = null;
            // Scanning starts at 1 because args[0] is the command name, which is read again
            // further down to force the operation.
            for (int index = 1; index < args.Length; index++)
            {
                string argument = args[index];
                // These flags are accepted but have no effect, since output is JSON in every
                // outcome.
                if (argument is "--json" or "--json-only")
                    continue;
                // A trailing "--options" with no value is not taken here; it falls through to the
                // default branch and throws as an unknown argument.
                if (argument == "--options" && index + 1 < args.Length)
                {
                    optionsPath = args[++index];
                    continue;
                }

                switch (argument)
                {
                    case "--help":
                    case "-h":
                        Console.Error.WriteLine("FiveAvalonia.Cli timepoint-wizard <plate-folder> --options <options.json> --json-only");
                        Console.Error.WriteLine("Operations: inspect (default), find, configure, preview, measure, run (find then measure), clear (Clear Well: Well, optional Fov), draw (Well, Fov, Shape, box), remove (RoiIds), edit (RoiIds with MoveX/MoveY, or one RoiId with a new box). timepoint-measure forces measure; timepoint-run forces run.");
                        Console.Error.WriteLine("Options: DefinitionJson, SettingsJson, FindScope (Globally/PerWell/Field), Well, Fov (zero-based), Timepoint, Wavelength (one-based), MinimumSizePixels/MaximumSizePixels (optional full-resolution area), ClearSizeOverrides, SubtractBackground (true: split touching cells, including clumps up to 5x MaximumSizePixels, using a background-subtracted pass; pieces must fit the size limits), CollarPercent (0–20), DriftScope, DriftEvery, DriftModel, MaxParallel (0=automatic CPU budget, minimum 8), PrefetchParallelism (0=automatic image readers, independent of compute), OutputFolder. Editing: Shape (Ellipse default, Rectangle, Triangle, NGon, Circle, Line), Sides (NGon, 3-64), Left/Top/Width/Height (box in full-resolution field pixels; a Line runs from (Left,Top) to (Left+Width,Top+Height)), MoveX/MoveY, RoiIds, Name and Class (draw/edit; empty clears the label, omitted fields are kept). Custom classes remain in the saved definition. RotateDegrees (0/90/180/270) turns the preview image.");
                        return 0;
                    default:
                        // The first argument without a leading dash becomes the plate folder; a
                        // second one throws, so exactly one positional argument is allowed.
                        if (!args[index].StartsWith('-') && plateFolder is null)
                            plateFolder = args[index];
                        else
                            throw new ArgumentException("Unknown TimePoint argument: " + args[index]);
                        break;
                }
            }

            if (plateFolder is null) throw new ArgumentException("Provide a plate folder.");
            // With no options file the defaults are used. Property names match case-insensitively,
            // but any unknown property throws. A file containing only JSON null is also rejected.
            TimePointWizardOptions options = optionsPath is null
                ? new() : JsonSerializer.Deserialize<TimePointWizardOptions>(
                      File.ReadAllText(optionsPath),
                      new JsonSerializerOptions
                      {
                          PropertyNameCaseInsensitive = true,
                          UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
                      })
                  ?? throw new ArgumentException("Options cannot be null.");
            // The command name overrides any Operation given in the options file; for example,
            // "timepoint-run" with Operation "clear" still runs "run".
            if (args[0].Equals("timepoint-measure", StringComparison.OrdinalIgnoreCase))
                options = options with { Operation = "measure" };
            if (args[0].Equals("timepoint-run", StringComparison.OrdinalIgnoreCase))
                options = options with { Operation = "run" };

            using CancellationTokenSource cancellation = new();
            // Setting e.Cancel keeps the process alive, so the runner can observe the token and
            // the catch block can still print the cancelled JSON.
            ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
            Console.CancelKeyPress += cancel;
            try
            {
                object result = await new HeadlessToolRunner().RunTimePointWizardAsync(plateFolder, options, new StderrProgress(), cancellation.Token);
                Console.Out.WriteLine(JsonSerializer.Serialize(new { success = true, result }));
                return 0;
            }
            finally { Console.CancelKeyPress -= cancel; }
        }
        catch (Exception ex)
        {
            // Argument errors end up here too. Every failure therefore still prints JSON on
            // stdout, with the flag telling cancellation apart from other errors.
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message, cancelled = ex is OperationCanceledException }));
            return ex is OperationCanceledException ? 2 : 1;
        }
    }

    private sealed class StderrProgress : IProgress<string>
    {
        /// <summary>
        /// Null reports are written as empty lines.
        /// </summary>
        public void Report(string? value) => Console.Error.WriteLine(value);
    }
}
