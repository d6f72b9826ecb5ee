/*
 * This window lists Microsoft Update Catalog packages for a single Hardware ID, and SubText acts
 * as its status line throughout. Once the window loads, CatalogService fills the observable
 * collection bound to the grid. Download resolves the selected row's Guid to a URL and hands it to
 * the shell. Download-and-expand fetches the file through BackupService with progress, expands the
 * cab, reports the INF count and opens the output folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using BrivaVio.Services;

namespace BrivaVio
{
    /// <summary>
    /// Диалог каталога: ищет Hardware ID в каталоге Microsoft Update, показывает
    /// найденные пакеты и даёт скачать / скачать и распаковать нужный пакет.
    /// </summary>
    public partial class CatalogDialog : Window
    {
        private readonly string _hardwareId;
        /// <summary>
        /// Bound to the grid once in the constructor, so later Clear and Add calls update the rows
        /// in place.
        /// </summary>
        private readonly ObservableCollection<CatalogItem> _items = new ObservableCollection<CatalogItem>();

        public CatalogDialog(string hardwareId)
        {
            _hardwareId = hardwareId;
            InitializeComponent();
            ResultsGrid.ItemsSource = _items;
            SubText.Text = "Hardware ID: " + hardwareId + " — поиск…";
            // The search starts on Loaded, so the window appears with its "searching" status
            // before results arrive.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var list = await CatalogService.SearchAsync(_hardwareId);
                // Clearing first keeps a repeated load from duplicating rows.
                _items.Clear();
                foreach (var it in list) _items.Add(it);
                SubText.Text = $"Hardware ID: {_hardwareId} — найдено {list.Count}.";
            }
            catch (Exception ex) { SubText.Text = "Ошибка поиска: " + ex.Message; }
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute must be true so the shell opens a URL or folder with its associated
            // handler instead of trying to run it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private async void OnDownload(object sender, RoutedEventArgs e)
        {
            var it = ResultsGrid.SelectedItem as CatalogItem;
            if (it == null) { MessageBox.Show(this, "Выбери строку в списке.", "BrivaVio", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SubText.Text = "Получаю ссылку на файл…";
            // A null result means no link was found, so only the status line changes and nothing
            // is opened.
            var url = await CatalogService.ResolveDownloadUrlAsync(it.Guid);
            if (url == null) { SubText.Text = "Не удалось получить ссылку на скачивание."; return; }
            SubText.Text = "Скачивание: " + url;
            OpenUrl(url);
        }

        private async void OnDownloadAndExpand(object sender, RoutedEventArgs e)
        {
            var it = ResultsGrid.SelectedItem as CatalogItem;
            if (it == null) { MessageBox.Show(this, "Выбери строку в списке.", "BrivaVio", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SubText.Text = "Получаю ссылку…";
            var url = await CatalogService.ResolveDownloadUrlAsync(it.Guid);
            if (url == null) { SubText.Text = "Не удалось получить ссылку."; return; }
            // The Progress is created on the UI thread, so its callbacks run there and can set
            // SubText; for example, 5,242,880 bytes shows as 5.0 МБ.
            var progress = new Progress<long>(bytes => SubText.Text = $"Скачивание: {bytes / 1024.0 / 1024.0:F1} МБ…");
            var cab = await BackupService.DownloadFileAsync(url, progress);
            if (cab == null) { SubText.Text = "Ошибка скачивания."; return; }
            SubText.Text = "Распаковка…";
            var (dir, infs) = await BackupService.ExpandCabAsync(cab);
            SubText.Text = $"Распаковано: {dir}. INF-файлов: {infs.Count}.";
            MessageBox.Show(this, $"Скачано и распаковано:\n{dir}\n\nINF-файлов: {infs.Count}.\n\nДальше: «Восстановить из INF…» → выбрать нужный INF.", "BrivaVio — каталог", MessageBoxButton.OK, MessageBoxImage.Information);
            // Opening the folder is best effort, because the user has already been told where the
            // files are.
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
        }

        private void OnRowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click reuses the Download path, since MouseButtonEventArgs is a
            // RoutedEventArgs.
            OnDownload(sender, e);
        }

        private void OnOpenCatalogPage(object sender, RoutedEventArgs e)
        {
            // Escaping is needed because Hardware IDs contain URL-significant characters, so
            // PCI\VEN_8086&DEV_1234 becomes PCI%5CVEN_8086%26DEV_1234.
            OpenUrl("https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(_hardwareId));
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
