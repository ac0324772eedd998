/*
 * Shows copies of a folder's books in an editable grid and hands them back through EditedBooks,
 * which the caller should read only when DialogResult is true. Save commits any pending grid edit,
 * rejects a blank or whitespace name, and then closes with true. Cancel closes with false.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views;

public partial class BulkEditBooksWindow : Window
{
    public ObservableCollection<Book> EditedBooks { get; private set; }

    public BulkEditBooksWindow(string folderName, List<Book> booksToEdit)
    {
        InitializeComponent();
        
        this.Loaded += (s, e) =>
        {
            ThemeService.ApplyTheme(this);
        };

        TxtHeading.Text = $"'{folderName}' کی کتب میں تدوین";
        
        EditedBooks = new ObservableCollection<Book>();
        // Each book is copied field by field, so grid edits change only these copies and never the
        // caller's list.
        foreach (var b in booksToEdit)
        {
            EditedBooks.Add(new Book
            {
                Id = b.Id,
                Name = b.Name,
                Author = b.Author,
                Publisher = b.Publisher,
                Path = b.Path,
                Category = b.Category,
                Parent = b.Parent,
                FolderId = b.FolderId
            });
        }

        GridBooks.ItemsSource = EditedBooks;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Commits the row still being edited, so a just-typed value reaches its Book before the
        // name check.
        GridBooks.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        
        foreach (var b in EditedBooks)
        {
            if (string.IsNullOrWhiteSpace(b.Name))
            {
                System.Windows.MessageBox.Show("کتاب کا نام خالی نہیں ہو سکتا۔ براہ کرم تمام کتب کے نام درج کریں۔", "غلطی", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning here keeps the dialog open for correction.
                return;
            }
        }
        
        this.DialogResult = true;
        this.Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
