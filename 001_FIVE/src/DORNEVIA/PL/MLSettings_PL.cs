/*
 * Holds a model folder, port string and enabled flag, created through a null-tolerant factory.
 */
namespace DORNEVIA.PL
{
    public sealed class MLSettings_PL
    {
        public string ModelFolder { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public bool Enabled { get; set; } = false;

        public static MLSettings_PL SetupStartPort(
            string modelFolder,
            string port,
            bool enabled = false)
        {
            // Null folder or port become empty strings; the port is kept as text and is not
            // parsed.
            return new MLSettings_PL
            {
                ModelFolder = modelFolder ?? string.Empty,
                Port = port ?? string.Empty,
                Enabled = enabled
            };
        }
    }
}
