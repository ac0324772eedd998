/*
 * Collects table-of-contents entries in bulk, either typed into an editable grid or pasted as text
 * lines, and hands them back to the opener as ParsedItems. The grid binds to Entries through
 * DataContext, starting with 30 blank rows and growing by 10 on request. Saving reads the active
 * tab: grid rows with a title are taken as they are, while pasted lines are split into a title and
 * an optional trailing page number. IsSaved reports the outcome whether the window was shown
 * modally or not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using ObsaRex.Services;

namespace ObsaRex.Views;

/// <summary>
/// A row the grid can edit in place; each setter raises PropertyChanged, and CallerMemberName
/// supplies the property name.
/// </summary>
public class BulkTocEntry : INotifyPropertyChanged
{
    private string? _title;
    public string? Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    private int? _page;
    public int? Page
    {
        get => _page;
        set { _page = value; OnPropertyChanged(); }
    }

    private bool _isFolder;
    public bool IsFolder
    {
        get => _isFolder;
        set { _isFolder = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public partial class BulkAddTocWindow : Window
{
    public bool IsSaved { get; private set; } = false;
    public ObservableCollection<BulkTocEntry> Entries { get; set; } = new ObservableCollection<BulkTocEntry>();
    /// <summary>
    /// In grid mode this holds the grid's own row objects rather than copies, so later edits to
    /// Entries also show up here.
    /// </summary>
    public List<BulkTocEntry> ParsedItems { get; private set; } = new List<BulkTocEntry>();

    public BulkAddTocWindow()
    {
        InitializeComponent();
        Loaded += (s, e) => ThemeService.ApplyTheme(this);
        // Binding to the window itself is what lets the XAML grid reach Entries.
        DataContext = this;
        AddEmptyRows(30); // Default 30 editable cells
    }

    private void AddEmptyRows(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Entries.Add(new BulkTocEntry());
        }
    }

    private void BtnAddMore_Click(object sender, RoutedEventArgs e)
    {
        AddEmptyRows(10);
        if (BulkTocDataGrid != null && Entries.Count > 0)
        {
            // Scrolls to the last new row so the added space is visible.
            BulkTocDataGrid.ScrollIntoView(Entries[^1]);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        ParsedItems.Clear();

        // Tab 0 is the grid; any other tab index is parsed as pasted text.
        if (BulkTabControl.SelectedIndex == 0) // DataGrid mode
        {
            // Rows with a blank title are dropped even if they carry a page; kept rows may have a
            // null page.
            ParsedItems = Entries.Where(x => !string.IsNullOrWhiteSpace(x.Title)).ToList();
        }
        else // Paste modes
        {
            string text = BulkTextBox.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Splitting on both CR and LF with empty entries removed stops Windows line
                // endings from producing blank lines.
                string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // A line of only spaces or tabs is blank too.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // A lazy title, whitespace, then digits at the very end; "Chapter 1 12" gives
                    // title "Chapter 1" and page 12, while "Intro 5 " with a trailing space does
                    // not match.
                    var match = Regex.Match(line, @"^(.*?)\s+(\d+)$");
                    // A number too large for int fails TryParse, and the whole line then becomes
                    // the title with no page.
                    if (match.Success && int.TryParse(match.Groups[2].Value, out int page))
                    {
                        ParsedItems.Add(new BulkTocEntry
                        {
                            Title = match.Groups[1].Value.Trim(),
                            Page = page,
                            IsFolder = false
                        });
                    }
                    else
                    {
                        // Lines without a trailing number are kept as titles with a null page
                        // rather than skipped.
                        ParsedItems.Add(new BulkTocEntry
                        {
                            Title = line.Trim(),
                            Page = null,
                            IsFolder = false
                        });
                    }
                }
            }
        }

        // The window stays open after this warning, so the user can correct the input.
        if (ParsedItems.Count == 0)
        {
            MessageBox.Show("کوئی درست آئٹم نہیں مل سکا۔ براہ کرم عنوان درج کریں۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsSaved = true;
        // Setting DialogResult throws when the window was not opened with ShowDialog; the empty
        // catch lets it close anyway, and IsSaved still carries the result.
        try { DialogResult = true; } catch { }
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        IsSaved = false;
        try { DialogResult = false; } catch { }
        Close();
    }
}
