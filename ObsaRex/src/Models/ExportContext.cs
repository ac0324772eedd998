namespace ObsaRex.Models;

/// <summary>
/// Progress of an export. ReportProgress is called from the worker thread; the IProgress
/// callbacks pass the values on to the UI.
/// </summary>
public class ExportContext
{
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public IProgress<int> ProgressPercentage { get; set; }
    public IProgress<string> ProgressMessage { get; set; }

    public void ReportProgress(string message)
    {
        ProcessedItems++;
        ProgressMessage?.Report(message);
        if (TotalItems > 0)
        {
            ProgressPercentage?.Report(Math.Min(100, ProcessedItems * 100 / TotalItems));
        }
    }
}
