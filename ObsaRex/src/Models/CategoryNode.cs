using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ObsaRex.Models;

/// <summary>
/// A folder in the library and author trees. Items holds CategoryNode and BookNode children.
/// </summary>
public class CategoryNode : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsMainFolder { get; set; }
    public string IconKind { get; set; }
    public string IconColor { get; set; }
    public ObservableCollection<object> Items { get; set; } = [];

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
    }
}
