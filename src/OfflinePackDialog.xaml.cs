/*
 * Modal window that collects the folder to write an offline pack into and the pack options. After
 * a true dialog result the caller reads TargetFolder and Options. OnOk sets them only once the
 * trimmed folder text is non-empty and names an existing directory, so a cancelled dialog leaves
 * both at their defaults.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using BrivaVio.Services;

namespace BrivaVio
{
    public partial class OfflinePackDialog : Window
    {
        public string TargetFolder { get; private set; } = "";
        /// <summary>
        /// Matches the record's own defaults, so a cancelled dialog still reports scope All without
        /// zip.
        /// </summary>
        public OfflinePackOptions Options { get; private set; } = new(OfflinePackScope.All, false);

        public OfflinePackDialog() { InitializeComponent(); }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Выберите папку для офлайн-пакета (например, флешку)", Multiselect = false };
            if (dlg.ShowDialog(this) == true)
                FolderBox.Text = dlg.FolderName;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var folder = FolderBox.Text.Trim();
            if (folder.Length == 0)
            {
                MessageBox.Show(this, "Выберите папку для сохранения пакета.", "BrivaVio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!Directory.Exists(folder))
            {
                MessageBox.Show(this, "Папка не найдена:\n" + folder, "BrivaVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TargetFolder = folder;
            // The radio buttons are tested in order, so NetSys is the fallback when neither of the
            // first two is checked. IsChecked is nullable, hence the comparisons with true.
            var scope = RbAll.IsChecked == true ? OfflinePackScope.All
                      : RbWithGpu.IsChecked == true ? OfflinePackScope.WithGpu
                      : OfflinePackScope.NetSys;
            Options = new OfflinePackOptions(scope, CbZip.IsChecked == true);
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
