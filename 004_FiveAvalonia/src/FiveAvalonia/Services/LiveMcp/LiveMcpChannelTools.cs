/*
 * Resolves a typed or numbered channel request to one existing WavelengthRow, then changes that
 * row's brightness, visibility or threshold settings and returns before-and-after records.
 * FindBestChannel tries sources in order: an explicit display number, then a number parsed from
 * the query, then a word score across rows. The Apply methods change the passed row in place and
 * read its old values first so the result can report both. A display number is always the row's
 * zero-based Index plus one, and all search text goes through NormalizeSearchText so query and row
 * text compare in the same form.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services.LiveMcp;

internal static class LiveMcpChannelTools
{
    /// <summary>
    /// Tokenize drops these words before scoring, so a query made only of them, such as "make the
    /// channel brighter", leaves no tokens and FindBestChannel returns the first visible row.
    /// </summary>
    private static readonly HashSet<string> IgnoredQueryWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the",
        "a",
        "an",
        "channel",
        "chanel",
        "wavelength",
        "wave",
        "wv",
        "wl",
        "brighten",
        "brighter",
        "darken",
        "darker",
        "make",
        "set",
        "please"
    };

    /// <summary>
    /// IsMitoToken matches these in both directions, so a partial token like "mit" and a longer one
    /// like "mitotrackerred" both count as mitochondrial.
    /// </summary>
    private static readonly string[] MitoNeedles =
    [
        "mito",
        "mitochondria",
        "mitochondrial",
        "mitotracker",
        "mitosox",
        "tmrm"
    ];

    public static WavelengthRow? FindBestChannel(
        IEnumerable<WavelengthRow> rows,
        string query,
        int? displayWavelength)
    {
        // Null and non-existing rows are dropped, and ordering by Index makes every later
        // FirstOrDefault and score tie prefer the lowest channel.
        var existing = (rows ?? Array.Empty<WavelengthRow>())
            .Where(row => row is not null && row.Exists)
            .OrderBy(row => row.Index)
            .ToArray();
        if (existing.Length == 0)
            return null;

        if (displayWavelength is > 0)
        {
            // The display number is 1-based, so 2 selects the row with Index 1; if no such row
            // exists, the code goes on to parse the query instead of returning null.
            var byIndex = existing.FirstOrDefault(row => row.Index + 1 == displayWavelength.Value);
            if (byIndex is not null)
                return byIndex;
        }

        var parsedDisplay = TryParseDisplayWavelength(query);
        if (parsedDisplay is > 0)
        {
            var byParsedIndex = existing.FirstOrDefault(row => row.Index + 1 == parsedDisplay.Value);
            if (byParsedIndex is not null)
                return byParsedIndex;
        }

        var tokens = Tokenize(query);
        // With no usable words there is nothing to score, so any visible row is preferred, else
        // the lowest-indexed one.
        if (tokens.Length == 0)
            return existing.FirstOrDefault(row => row.Visible) ?? existing.First();

        // Rows scoring 0 are excluded, so this returns null when no word matched any row; among
        // matches the highest score wins and ties go to the lower Index.
        return existing
            .Select(row => new { Row = row, Score = Score(row, tokens) })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Row.Index)
            .Select(candidate => candidate.Row)
            .FirstOrDefault();
    }

    public static LiveMcpBrightnessResult ApplyBrightness(
        WavelengthRow row,
        string action,
        double? whiteGain,
        int? blackPoint,
        double factor,
        bool makeVisible)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An empty action means "brighten"; any action containing "dark" divides the gain instead
        // of multiplying it.
        string normalized = string.IsNullOrWhiteSpace(action) ? "brighten" : action.Trim().ToLowerInvariant();
        double oldWhiteGain = row.WhiteGain;
        int oldBlackPoint = row.BlackPoint;
        // A factor of zero or less falls back to 1.35, so a gain of 2.0 becomes 2.7 when
        // brightened or about 1.48 when darkened.
        double effectiveFactor = factor > 0 ? factor : 1.35;

        if (whiteGain is not null)
        {
            row.WhiteGain = whiteGain.Value;
        }
        else if (normalized.Contains("dark", StringComparison.OrdinalIgnoreCase))
        {
            // The floor of 1.0 means darkening a gain of 1.2 gives 1.0, not 0.89; an explicit
            // whiteGain above skips this floor.
            row.WhiteGain = Math.Max(1.0, oldWhiteGain / effectiveFactor);
        }
        else
        {
            row.WhiteGain = Math.Max(1.0, oldWhiteGain * effectiveFactor);
        }

        if (blackPoint is not null)
            row.BlackPoint = Math.Max(0, blackPoint.Value);

        if (makeVisible)
            row.Visible = true;

        // Null text fields come back as empty strings, and the normalized action is echoed so
        // callers see which branch ran.
        return new LiveMcpBrightnessResult(
            row.Index + 1,
            row.Abbreviation ?? "",
            row.Name ?? "",
            row.Brightness ?? "",
            oldWhiteGain,
            row.WhiteGain,
            oldBlackPoint,
            row.BlackPoint,
            row.Visible,
            normalized);
    }

    public static LiveMcpVisibilityResult ApplyVisibility(WavelengthRow row, bool visible)
    {
        ArgumentNullException.ThrowIfNull(row);
        bool previous = row.Visible;
        row.Visible = visible;
        return new LiveMcpVisibilityResult(
            row.Index + 1,
            row.Abbreviation ?? "",
            row.Name ?? "",
            previous,
            row.Visible);
    }

    public static LiveMcpThresholdResult ApplyThreshold(
        WavelengthRow row,
        string? thresholdRaw,
        double? sensitivity,
        int? backgroundSubtraction)
    {
        ArgumentNullException.ThrowIfNull(row);
        string previousThresholdRaw = row.ThresholdRaw ?? "";
        double previousSensitivity = row.Sensitivity;
        string previousBackgroundSubtraction = row.BackgroundSubtraction ?? "";

        // A non-blank raw threshold takes precedence, so when both are supplied the sensitivity
        // value is left unchanged.
        if (!string.IsNullOrWhiteSpace(thresholdRaw))
            row.ThresholdRaw = thresholdRaw.Trim();
        else if (sensitivity is not null)
            row.Sensitivity = sensitivity.Value;

        if (backgroundSubtraction is not null)
        {
            // Background subtraction is kept as text; zero or negative input is stored as "0", and
            // 12 is stored as "12".
            row.BackgroundSubtraction = backgroundSubtraction.Value <= 0
                ? "0"
                : backgroundSubtraction.Value.ToString(CultureInfo.InvariantCulture);
        }

        return new LiveMcpThresholdResult(
            row.Index + 1,
            row.Abbreviation ?? "",
            row.Name ?? "",
            previousThresholdRaw,
            row.ThresholdRaw ?? "",
            previousSensitivity,
            row.Sensitivity,
            previousBackgroundSubtraction,
            row.BackgroundSubtraction ?? "",
            row.AnalysisEnabled);
    }

    private static int Score(WavelengthRow row, IReadOnlyList<string> tokens)
    {
        string abbreviation = row.Abbreviation ?? "";
        string name = row.Name ?? "";
        // The added "wv{n}" and "wavelength{n}" labels let tokens such as "wv2" match by position;
        // for a row with abbreviation "DAPI" at Index 0 the haystack is "dapi wv1 wavelength1"
        // plus the normalized name.
        string haystack = NormalizeSearchText($"{abbreviation} {name} wv{row.Index + 1} wavelength{row.Index + 1}");
        int score = 0;

        foreach (var token in tokens)
        {
            // This is a substring test, so a short token can match inside a longer word; tokens of
            // four or more characters count 8 and shorter ones 4.
            if (haystack.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                score += token.Length >= 4 ? 8 : 4;
                continue;
            }

            // The mitochondrial bonus applies only when the token was not found literally, so
            // "mitochondria" against a row abbreviated "M" scores 10.
            if (IsMitoToken(token) && IsMitoRow(abbreviation, name))
                score += 10;
        }

        // Visibility only orders rows that matched; a row no word matched stays at 0 and is not picked.
        if (row.Visible && score > 0)
            score += 1;

        return score;
    }

    private static bool IsMitoToken(string token)
    {
        return MitoNeedles.Any(needle =>
            token.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
            needle.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsMitoRow(string abbreviation, string name)
    {
        string text = NormalizeSearchText($"{abbreviation} {name}");
        if (MitoNeedles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase)))
            return true;

        // A bare abbreviation of "M" counts as a mitochondrial row even when no needle appears in
        // its text.
        return string.Equals(abbreviation.Trim(), "M", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] Tokenize(string query)
    {
        string normalized = NormalizeSearchText(query);
        if (string.IsNullOrWhiteSpace(normalized))
            return [];

        // Distinct keeps a repeated word from scoring twice for the same row.
        return normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => !IgnoredQueryWords.Contains(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static int? TryParseDisplayWavelength(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        string trimmed = query.Trim();
        // The pattern is not anchored, so "brighten channel 2 please" yields 2; a zero or
        // unparsable number falls through to the word forms.
        var prefixed = Regex.Match(
            trimmed,
            @"(?:wv|wavelength|channel|chanel)\s*(\d+)",
            RegexOptions.IgnoreCase);
        if (prefixed.Success && int.TryParse(prefixed.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
            return value;

        var wordMatch = Regex.Match(
            trimmed,
            @"(?:wv|wavelength|channel|chanel)\s+(one|two|three|four|five|six|seven|eight|nine|ten)",
            RegexOptions.IgnoreCase);
        if (wordMatch.Success)
        {
            var word = WordToNumber(wordMatch.Groups[1].Value);
            if (word is not null)
                return word;
        }

        // A bare word or bare number counts only when it is the whole trimmed query, so "two"
        // returns 2 but "dapi two" does not.
        var bareWord = WordToNumber(trimmed);
        if (bareWord is not null)
            return bareWord;

        return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bareNumber) && bareNumber > 0
            ? bareNumber
            : null;
    }

    private static int? WordToNumber(string value)
    {
        // Only the words one through ten are known; anything else returns null.
        return value.Trim().ToLowerInvariant() switch
        {
            "one" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            "six" => 6,
            "seven" => 7,
            "eight" => 8,
            "nine" => 9,
            "ten" => 10,
            _ => null
        };
    }

    private static string NormalizeSearchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        string lowered = value.Trim().ToLowerInvariant();
        // Every run of characters other than ASCII letters and digits becomes one space, so
        // "MitoTracker-Red" becomes "mitotracker red".
        string cleaned = Regex.Replace(lowered, @"[^a-z0-9]+", " ", RegexOptions.CultureInvariant);
        return Regex.Replace(cleaned, @"\s+", " ", RegexOptions.CultureInvariant).Trim();
    }
}

/// <summary>
/// Returned by ApplyVisibility, with the 1-based display number and the visibility before and after
/// the change.
/// </summary>
public sealed record LiveMcpVisibilityResult(
    int DisplayWavelength,
    string Abbreviation,
    string Name,
    bool PreviousVisible,
    bool Visible);

/// <summary>
/// Returned by ApplyThreshold; text fields that were null on the row appear as empty strings.
/// </summary>
public sealed record LiveMcpThresholdResult(
    int DisplayWavelength,
    string Abbreviation,
    string Name,
    string PreviousThresholdRaw,
    string ThresholdRaw,
    double PreviousSensitivity,
    double Sensitivity,
    string PreviousBackgroundSubtraction,
    string BackgroundSubtraction,
    bool AnalysisEnabled);
