using System.Text;

namespace FiveAvalonia.Services
{
    /// <summary>
    /// Formats the text of a Report Issue entry. Paths are redacted the way the exception log
    /// redacts them, so a report carries no user or temp folder names.
    /// </summary>
    public static class IssueReportBuilder
    {
        public static string BuildEntry(string type, string name, string email, string description, string version, Action<StringBuilder>? appendState)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Issue Report");
            sb.AppendLine("  Time: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            sb.AppendLine("  Version: " + OneLine(version));
            sb.AppendLine("  Type: " + OneLine(type));
            sb.AppendLine("  Name: " + OneLine(name));
            sb.AppendLine("  Email: " + OneLine(email));
            sb.AppendLine("  Description:");
            foreach (string line in (description ?? "").Replace("\r\n", "\n").Split('\n'))
                sb.AppendLine("    " + RedactPath(line));
            appendState?.Invoke(sb);
            return sb.ToString();
        }

        /// <summary>The user profile goes before temp, since temp usually lies inside it.</summary>
        public static string RedactPath(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Replace(Replace(value, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%"),
                Path.GetTempPath(), "%TEMP%");
        }

        public static string OneLine(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return string.Join(' ', value.Split(new[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>At most <paramref name="max"/> items, then "(+N more)".</summary>
        public static string FormatReportList(IEnumerable<string?> items, int max)
        {
            var list = items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => OneLine(i)).ToList();
            string shown = string.Join(", ", list.Take(max));
            return list.Count > max ? $"{shown} (+{list.Count - max} more)" : shown;
        }

        private static string Replace(string value, string needle, string replacement)
        {
            if (string.IsNullOrWhiteSpace(needle)) return value;
            return value.Replace(needle.TrimEnd('/', '\\'), replacement, StringComparison.OrdinalIgnoreCase);
        }
    }
}
