/*
 * Edits the Note object passed in by the caller, changing that same object when the user saves.
 * The fields are filled from the note, and the color box selects the item whose Tag matches the
 * note's color string. After the window closes, callers check IsSaved to learn whether changes
 * were applied. Cancel leaves the note untouched.
 */
using System;
using System.Windows;
using ObsaRex.Models;

namespace ObsaRex.Views
{
    public partial class NoteEditorWindow : Window
    {
        public Note CurrentNote { get; private set; }
        public bool IsSaved { get; private set; }

        public NoteEditorWindow(Note note)
        {
            InitializeComponent();
            Loaded += (s, e) => Services.ThemeService.ApplyTheme(this);
            CurrentNote = note;

            TxtBookName.Text = note.BookName;
            TxtPageNumber.Text = note.PageNumber.ToString();
            TxtContent.Text = note.Content;
            TxtTags.Text = note.Tags;

            // Select color
            foreach (System.Windows.Controls.ComboBoxItem item in ColorPicker.Items)
            {
                // This is an exact string match on Tag. If no item matches, nothing is selected
                // and the color stays unchanged on save.
                if (item.Tag?.ToString() == note.Color)
                {
                    ColorPicker.SelectedItem = item;
                    break;
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtContent.Text))
            {
                MessageBox.Show("نوٹ خالی نہیں ہو سکتا۔", "انتباہ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The note is modified only after the empty-content check, so a rejected save changes
            // nothing.
            CurrentNote.Content = TxtContent.Text.Trim();
            CurrentNote.Tags = TxtTags.Text.Trim();
            
            // Non-numeric, zero or negative page text is ignored and the old page number is kept;
            // for example, "0" or "abc" leaves it as it was.
            if (int.TryParse(TxtPageNumber.Text, out int pg) && pg > 0)
            {
                CurrentNote.PageNumber = pg;
            }

            if (ColorPicker.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem)
            {
                // An item without a Tag falls back to the default color.
                CurrentNote.Color = selectedItem.Tag?.ToString() ?? "#FFF59D";
            }

            IsSaved = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsSaved = false;
            this.Close();
        }
    }
}
