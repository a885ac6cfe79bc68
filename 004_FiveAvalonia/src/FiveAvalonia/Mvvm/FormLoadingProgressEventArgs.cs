/*
 * Carries one progress report for a multi-step load, clamping its inputs so Percent always lies
 * between 0 and 100.
 */
namespace FiveAvalonia.Mvvm
{
    public sealed class FormLoadingProgressEventArgs : EventArgs
    {
        public FormLoadingProgressEventArgs(int step, int totalSteps, string message)
        {
            Step = Math.Max(0, step);
            // A total below 1 becomes 1, avoiding division by zero; step 3 of 4 gives 75 percent,
            // while step 5 of 4 is clamped to 100.
            TotalSteps = Math.Max(1, totalSteps);
            Message = message ?? "";
        }

        public int Step { get; }
        public int TotalSteps { get; }
        public string Message { get; }
        public double Percent => Math.Clamp(Step / (double)TotalSteps * 100.0, 0.0, 100.0);
    }
}
