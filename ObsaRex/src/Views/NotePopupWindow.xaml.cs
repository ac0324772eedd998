/*
 * Read-only view of a Note that shows the book, page, content and tags, with a header tinted by
 * the note's color. Edit opens NoteEditorWindow on the same note. If that editor saves, the popup
 * sets NeedsUpdate and closes, so whoever opened it can tell that a change was made.
 */
using System.Windows;
using ObsaRex.Models;

namespace ObsaRex.Views
{
    public partial class NotePopupWindow : Window
    {
        public Note CurrentNote { get; private set; }
        public bool NeedsUpdate { get; private set; }

        public NotePopupWindow(Note note)
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            CurrentNote = note;

            TxtBookInfo.Text = $"{note.BookName} - صفحہ {note.PageNumber}";
            TxtContent.Text = note.Content;
            TxtTags.Text = !string.IsNullOrEmpty(note.Tags) ? $"ٹیگز: {note.Tags}" : "";

            // ConvertFromString throws on an unrecognized color string. The empty case and the
            // catch both fall back to the same default color, so the header always gets a brush.
            try
            {
                if (!string.IsNullOrEmpty(note.Color))
                {
                    HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(note.Color));
                }
                else
                {
                    HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF59D"));
                }
            }
            catch
            {
                HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF59D"));
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var editor = new NoteEditorWindow(CurrentNote);
            // The editor shares this popup's owner rather than being owned by the popup, which
            // closes right after a successful save. ShowDialog blocks until the editor closes, so
            // IsSaved is final when it is checked.
            editor.Owner = this.Owner;
            editor.ShowDialog();

            if (editor.IsSaved)
            {
                // The editor modifies the same Note object, so this assignment keeps the same
                // reference; NeedsUpdate is the actual signal to the caller.
                CurrentNote = editor.CurrentNote;
                NeedsUpdate = true;
                this.Close();
            }
        }
    }
}
