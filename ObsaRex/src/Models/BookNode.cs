/*
 * Tree node for the library view that is either a single book (BookData set) or a multi-volume
 * parent (non-empty Volumes). Derived flags decide whether a download button or downloaded text is
 * shown. The plain setters raise no change events. Callers change values and then call
 * NotifyPropertiesChanged, which raises events for stored and derived properties alike. Only the
 * IsDownloaded setter does this itself, and it also copies the flag into BookData.
 */
using System.Collections.ObjectModel;

namespace ObsaRex.Models;

public class BookNode : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = "";
    public string? TabType { get; set; }
    public int? PageOffset { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsSelected { get; set; }
    public ObservableCollection<BookNode> Volumes { get; set; } = [];
    public bool IsMultiVolume => Volumes.Count > 0;
    public Book? BookData { get; set; }
    public bool Downloaded { get; set; }
    /// <summary>
    /// With the 1 and 1 defaults, a multi-volume node counts as fully downloaded until these counts
    /// are set.
    /// </summary>
    public int DownloadedVolumes { get; set; } = 1;
    public int? TotalVolumes { get; set; } = 1;

    public void NotifyPropertiesChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(Name)));
        PropertyChanged?.Invoke(this, new(nameof(Downloaded)));
        PropertyChanged?.Invoke(this, new(nameof(DownloadedVolumes)));
        PropertyChanged?.Invoke(this, new(nameof(TotalVolumes)));
        PropertyChanged?.Invoke(this, new(nameof(IsDownloading)));
        PropertyChanged?.Invoke(this, new(nameof(IsDownloaded)));
        PropertyChanged?.Invoke(this, new(nameof(CanAttemptDownload)));
        PropertyChanged?.Invoke(this, new(nameof(NeedsDownload)));
        PropertyChanged?.Invoke(this, new(nameof(ShowDownloadButton)));
        PropertyChanged?.Invoke(this, new(nameof(ShowDownloadedText)));
        PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
    }

    /// <summary>
    /// With 5 total volumes, 2 downloaded gives true, while 0 or 5 downloaded gives false.
    /// </summary>
    public bool IsDownloading => TotalVolumes is > 0 && IsMultiVolume && DownloadedVolumes > 0 && DownloadedVolumes < TotalVolumes;

    public bool IsDownloaded
    {
        // A single node with no BookData reads as downloaded, because NeedsDownload is false for
        // it.
        get => IsMultiVolume ? Downloaded : !NeedsDownload;
        set { Downloaded = value; if (BookData != null) BookData.Downloaded = value; NotifyPropertiesChanged(); }
    }

    public bool CanAttemptDownload => !Downloaded && BookData != null && NeedsDownload;

    /// <summary>
    /// A multi-volume node with 3 of 3 volumes is done, but with TotalVolumes null it always needs
    /// download.
    /// </summary>
    public bool NeedsDownload => IsMultiVolume ? (DownloadedVolumes <= 0 || TotalVolumes is null || DownloadedVolumes < TotalVolumes) : BookData is { Downloaded: false };

    public bool ShowDownloadButton => CanAttemptDownload;

    public bool ShowDownloadedText => IsDownloaded;
}
