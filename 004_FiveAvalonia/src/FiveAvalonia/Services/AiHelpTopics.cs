/*
 * Holds the fixed set of suggested requests shown as buttons above the AI chat. Each entry has a
 * Label for the button, a Name that identifies it, and a Prompt with the text of the request. The
 * prompts describe a task, not specific data: they tell the assistant to inspect the current
 * plate, settings and metadata itself and to call the Five tools they name by identifier. Most
 * prompts also tell the assistant to keep existing settings, masks or annotations and to ask
 * before changing them or running an analysis. The list is built once and cannot be changed
 * through the returned interface.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// A suggested request for the buttons above the AI chat. Each prompt names
/// the task, not the current data: the assistant reads the selected plate or
/// the main window it was invoked from.
/// </summary>
public sealed record AiHelpTopic(string Label, string Name, string Prompt);

/// <summary>
/// Only exposes the static list below. To add a topic, add an entry to that list.
/// </summary>
public static class AiHelpTopics
{
    /// <summary>
    /// Seven entries, initialized once with a collection expression, and every Name is different.
    /// The prompts refer to tools by exact identifier: five_capture_window,
    /// five_set_channel_brightness, five_auto_brightness, segmentation_preview, five_time_regions,
    /// timepoint_wizard and degeneration_index_preview. If one of those tools is renamed, the
    /// matching prompt text must be changed too, because nothing here checks the names. Label
    /// capitalization differs between entries and appears on the buttons exactly as written.
    /// </summary>
    public static IReadOnlyList<AiHelpTopic> All { get; } =
    [
        new(
            "Help me view my Images",
            "HelpViewImages",
            "Help me view my images in Five by leveling the image channels. Inspect the current image and channel levels, then help adjust the black point, white gain and channel visibility so the structures are clear, faint signal is retained, and highlights are not clipped. Use five_capture_window to review the image and five_set_channel_brightness or five_auto_brightness for display adjustments. Show the result and explain the adjustments. Focus on display levels; keep the raw images and analysis parameters unchanged."),
        new(
            "Help me Segment my Images",
            "HelpSegmentImages",
            "Help me segment my images in Five. Inspect the current channels and segmentation settings, and ask which structures I want to identify if that is unclear. Use segmentation_preview to guide me through the visual setup, showing the algorithm and splitting comparisons, including Adaptive Otsu and Shape Based Splitting. Follow the wizard's questions one at a time and use my choices. Preserve existing settings as the starting point, review representative fields, and prepare the accepted settings before running the full analysis."),
        new(
            "Help Me with TimePoints",
            "HelpTimePoints",
            "Help me work with TimePoints in Five. Inspect the acquired timepoints and existing masks with five_time_regions. Help me create or refine fixed masks for stable soma or neurites, account for per-well drift, and measure raw intensities over time. Find Masks uses my accepted Segmentation settings (algorithm, splitting and filters, as the preview shows them; Adaptive Otsu until I choose some); preserve my manual masks and show previews for review. Explain the optional 0–20% collar, default 0%, as a separate ring that excludes other ROI interiors. Export collar statistics only when a collar exists, in the same results file as the ROI measurements and drift. Use timepoint_wizard when headless setup is useful. Keep masks tied to their well and field; do not assume FOV alignment or persistent cell identities."),
        new(
            "How Does Clipping Work in FiveTools?",
            "HelpClipping",
            "How does clipping work in FiveTools? Use my current plate, settings JSON and metadata to explain the clipping controls and how they affect image display, segmentation and measurements. Inspect the available Five tools and current settings before describing their behavior. Distinguish spatial clipping from brightness saturation, explain which settings apply to each channel, and walk me through a small preview on the current field. Explain what is saved and how to restore the previous settings. Ask before changing settings or running an analysis."),
        new(
            "How do Annotations work in FiveTools?",
            "HelpAnnotations",
            "How do annotations work in FiveTools? Use my current plate, settings JSON and metadata, and inspect the available Five tools to explain annotation types, how to add, review, edit and remove them, where they are saved, and how they can be used in later workflows. Explain how annotations differ from Time Region measurement masks. Walk me through an example on the current field, showing the relevant controls. Preserve my existing annotations and ask before making changes."),
        new(
            "Help me measure Degeneration Index",
            "HelpDegenerationIndex",
            "Help me measure Degeneration Index in Five. Start from my saved settings and use degeneration_index_preview to review representative fields before a batch run. Explain the independent DI bin, pixel inversion, channel clipping, Debris Removal Seg and Particle Filter. Recommend Debris Removal Seg for one or two acquired channels, but let me choose. Aggregate masking is optional and enables time-lapse IAA and IAA RETAINED. Preserve legacy settings unless I choose to change them, and use the accepted preview settings for the run."),
        new(
            "Help me with plates and batch analysis",
            "HelpPlateLibrary",
            "Help me use Five's plate library and batch analysis. Inspect the selected plates and analyses in the main-window snapshot. Ask what I want to do if needed, and explain loading plates, choosing saved settings, output folders and reviewing results. Use the selected plate paths rather than assuming an already open viewer is the target. Review a representative preview before running a batch, and ask before deleting or overwriting results.")
    ];
}
