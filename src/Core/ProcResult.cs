namespace PCSolver.Core;

public class ProcResult
{
    public bool Started { get; set; }
    public bool TimedOut { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    /// <summary>
    /// Set when processes the program started were still running after it ended.
    /// </summary>
    public bool LeftoverProcesses { get; set; }

    /// <summary>
    /// Waiting stopped before the program was known to have finished, so its
    /// outcome must not be treated as verified.
    /// </summary>
    public bool CompletionUnconfirmed { get; set; }
}
