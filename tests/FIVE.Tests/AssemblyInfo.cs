// The program keeps process-wide state (ExceptionHelper's upload setup, the user settings file, Console,
// one Avalonia Application), which tests in several folders change: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
