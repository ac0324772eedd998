/*
 * Lists all notes from the database, filters them in memory by the search box, and shows the
 * selected note in a detail pane. From there the user can jump to the note's book page through a
 * callback or delete the note. LoadNotes re-reads the full list and then filters it, while typing
 * in the search box only re-filters the cached list. After each filter the first match is
 * selected, which fills the detail pane through SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views
{
    /// <summary>
    /// وہ ونڈو جہاں صارف تمام نوٹوں کو دیکھ سکتا ہے، تلاش کر سکتا ہے اور ڈیلیٹ کر سکتا ہے۔
    /// </summary>
    public partial class AllNotesWindow : Window
    {
        private readonly VelvivioDatabase _database;
        /// <summary>
        /// Cache of every note from the last LoadNotes call; filtering never queries the database.
        /// </summary>
        private List<Note> _allNotes;
        /// <summary>
        /// Mirrors the list selection and is null when nothing is selected. The open and delete
        /// handlers check it before acting.
        /// </summary>
        private Note _selectedNote;

        /// <summary>
        /// صفحے پر جمپ کرنے کا کال بیک (BookName, PageNumber)
        /// </summary>
        public Action<string, int> OnNavigateToNote { get; set; }

        public AllNotesWindow(VelvivioDatabase database)
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);
            _database = database;
            _allNotes = new List<Note>();
            LoadNotes();
        }

        private void LoadNotes()
        {
            _allNotes = _database.GetAllNotes();
            FilterNotes();
        }

        private void FilterNotes()
        {
            // Matching is case-insensitive substring search over content, tags and book name, and
            // a null field counts as no match. For example, " Quran " becomes "quran" and matches
            // the book name "Quran Notes".
            string query = TxtSearch.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(query))
            {
                // An empty query binds the cached list directly instead of a filtered copy.
                NotesListView.ItemsSource = _allNotes;
            }
            else
            {
                NotesListView.ItemsSource = _allNotes.Where(n =>
                    (n.Content?.ToLower().Contains(query) ?? false) ||
                    (n.Tags?.ToLower().Contains(query) ?? false) ||
                    (n.BookName?.ToLower().Contains(query) ?? false)
                ).ToList();
            }

            // ڈیٹیل ویو صاف کریں
            if (NotesListView.Items.Count > 0)
            {
                // Setting the index raises SelectionChanged, and that handler fills the detail
                // pane.
                NotesListView.SelectedIndex = 0;
            }
            else
            {
                // With no matches, the pane is hidden and the selection cleared so that open and
                // delete do nothing.
                DetailViewGrid.Visibility = Visibility.Collapsed;
                _selectedNote = null;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterNotes();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadNotes();
        }

        private void NotesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NotesListView.SelectedItem is Note selected)
            {
                _selectedNote = selected;
                DetailViewGrid.Visibility = Visibility.Visible;
                
                DetailBookName.Text = selected.BookName;
                DetailPageNumber.Text = selected.PageNumber.ToString();
                DetailDate.Text = selected.FormattedDate;
                // A null or empty tag string shows placeholder text instead of a blank field.
                DetailTags.Text = string.IsNullOrEmpty(selected.Tags) ? "کوئی ٹیگ نہیں" : selected.Tags;
                DetailContent.Text = selected.Content;
            }
            else
            {
                _selectedNote = null;
                DetailViewGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnOpenBook_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedNote != null)
            {
                // The callback is optional; the window closes even if no callback is set.
                OnNavigateToNote?.Invoke(_selectedNote.BookName, _selectedNote.PageNumber);
                Close();
            }
        }

        private void BtnDeleteDetail_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedNote != null)
            {
                var result = MessageBox.Show(
                    "کیا آپ واقعی یہ نوٹ حذف کرنا چاہتے ہیں؟",
                    "تصدیق",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Reloading from the database removes the deleted note from the cache. The
                    // current search text is kept and the first remaining match is selected.
                    _database.DeleteNote(_selectedNote.Id);
                    LoadNotes();
                }
            }
        }
    }
}
