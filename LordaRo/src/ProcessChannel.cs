namespace LordaRo;

/// <summary>Where a process list or snapshot came from; each reports its own scope.</summary>
internal enum ProcessChannel
{
    BundledCli,
    ServicePipe,
}
