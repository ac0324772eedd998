/*
 * Collects a title and tags for a bookmark on one page of a book, stores it through the database
 * and reports the outcome in IsSaved. The constructor shows the book name and page and suggests a
 * title built from the page number. On Loaded, focus goes to the title. Tag chip buttons append
 * their text to the tags box. Save fills in defaults and writes the record. Cancel only closes the
 * window.
 */
using System;
using System.Windows;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;

namespace ObsaRex.Views
{
    public partial class AddBookmarkDialog : Window
    {
        private readonly VelvivioDatabase _database;
        private readonly int _bookId;
        private readonly string _bookName;
        private readonly int _pageNumber;

        /// <summary>
        /// Only BtnSave_Click sets this to true, after AddBookmark returns, so it stays false on
        /// cancel or when the window is closed any other way.
        /// </summary>
        public bool IsSaved { get; private set; } = false;

        public AddBookmarkDialog(VelvivioDatabase database, int bookId, string bookName, int pageNumber, string defaultTitle = "")
        {
            InitializeComponent();
            Loaded += (s, e) => ThemeService.ApplyTheme(this);
            _database = database;
            _bookId = bookId;
            _bookName = bookName;
            _pageNumber = pageNumber;

            TxtBookName.Text = _bookName;
            TxtPageNumber.Text = $"صفحہ {_pageNumber}";
            
            // A null, empty or whitespace defaultTitle falls back to the page-number title, which
            // is the same text BtnSave_Click uses when the box is cleared.
            TxtTitle.Text = string.IsNullOrWhiteSpace(defaultTitle)
                ? $"بُک مارک صفحہ {_pageNumber}"
                : defaultTitle;

            // Selecting the suggested title once the window has loaded means the first keystroke
            // replaces it.
            Loaded += (s, e) =>
            {
                TxtTitle.Focus();
                TxtTitle.SelectAll();
            };
        }

        private void TagChip_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Content is a string act as chips, and any other sender is
            // ignored.
            if (sender is System.Windows.Controls.Button button && button.Content is string chip)
            {
                string currentText = TxtTags.Text.Trim();
                if (string.IsNullOrEmpty(currentText))
                {
                    TxtTags.Text = chip;
                }
                else
                {
                    // The duplicate check splits on the Arabic comma, comma, semicolon, pipe and
                    // space. For example, with "a, b" a chip "b" changes nothing, and a chip "c"
                    // gives "a, b، c".
                    if (!currentText.Split(new[] { '،', ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(chip))
                    {
                        // Chips are joined with the Arabic comma, which is one of the separators
                        // the check above recognises.
                        TxtTags.Text = currentText + "، " + chip;
                    }
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string title = TxtTitle.Text.Trim();
            if (string.IsNullOrEmpty(title))
            {
                title = $"بُک مارک صفحہ {_pageNumber}";
            }

            var bookmark = new Bookmark
            {
                BookId = _bookId,
                BookName = _bookName,
                PageNumber = _pageNumber,
                Title = title,
                Tags = TxtTags.Text.Trim(),
                Color = "#E3F2FD",
                CreatedDate = DateTime.Now
            };

            // If AddBookmark throws, the lines after it do not run, so the dialog stays open and
            // IsSaved stays false.
            _database.AddBookmark(bookmark);
            IsSaved = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
