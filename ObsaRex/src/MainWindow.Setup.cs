using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObsaRex.Database;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Views;

namespace ObsaRex
{
    /// <summary>
    /// The main window: the library sidebar, the home tab and a tab per open book. Its parts are
    /// spread over the MainWindow partial files.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly VelvivioDatabase _database;
        private ObservableCollection<CategoryNode> _allCategories;
        private List<Book> _allBooksCache;
        private SearchBooksDialog _searchDialog;
        private Window _searchHostWindow;
        private AppUpdateInfo? _availableUpdate;
        private CategoryNode? _lastSelectedFolderNode;
        private DispatcherTimer _noteClickTimer;
        private Note _pendingClickNote;

        public MainWindow()
        {
            // The library is Velvivio.db beside the executable, as the splash screen reads it.
            _database = new VelvivioDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velvivio.db"));
            InitializeComponent();
            // Windows such as AuthorsWindow open books through the application's main window.
            Application.Current.MainWindow = this;

            ApplyMainTheme(_database.GetSetting("MainWindowTheme") ?? "RoyalBrown");
            ApplyHomeSectionVisibility();
            LoadLibrary();
            LoadHomeScreenData();
            _ = CheckForAppUpdateAsync();

            // Until a PDF folder is chosen, each start offers to open the settings for it.
            if (string.IsNullOrWhiteSpace(_database.GetSetting("PdfFolderPath")))
            {
                ContentRendered += (s, e) =>
                {
                    if (new PdfFolderPromptWindow { Owner = this }.ShowDialog() == true)
                    {
                        BtnSettings_Click(this, new RoutedEventArgs());
                    }
                };
            }
        }

        private void ShowMainSnackbar(string message)
        {
            MainSnackbar.MessageQueue?.Enqueue(message, null, null, null, false, true, TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// The look of a reader toolbar button. The brushes are named window resources, which
        /// ApplyMainTheme replaces, so the button follows theme changes; null keeps the default.
        /// </summary>
        private static void ApplyPrimaryStyle(Button button, string? backgroundKey, string? foregroundKey)
        {
            button.Padding = new Thickness(10, 4, 10, 4);
            button.Margin = new Thickness(3);
            button.Cursor = Cursors.Hand;
            if (backgroundKey != null) button.SetResourceReference(BackgroundProperty, backgroundKey);
            if (foregroundKey != null) button.SetResourceReference(ForegroundProperty, foregroundKey);
        }

        /// <summary>
        /// The books in a folder and all its subfolders, counted as the exports visit them.
        /// </summary>
        private static int CountBooks(CategoryNode node)
        {
            return node.Items.OfType<BookNode>().Count(b => b.BookData != null)
                 + node.Items.OfType<CategoryNode>().Sum(CountBooks);
        }
    }
}
