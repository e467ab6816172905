/*
 * Dialog that edits a shared PatcherConfig: the constructor copies its values into the controls,
 * and Save writes trimmed edits back into that same object, persists it and returns true, while
 * Cancel returns false and leaves it unchanged.
 */
using System.Windows;

namespace UOPatcher
{
    public partial class SettingsWindow : Window
    {
        private readonly PatcherConfig _config;

        public SettingsWindow(PatcherConfig config)
        {
            // Must run before LoadConfig, which fills the controls created here.
            InitializeComponent();
            _config = config;
            LoadConfig();
        }

        private void LoadConfig()
        {
            TxtUoDir.Text           = _config.UoDirectory;
            TxtClientVersion.Text   = _config.ClientVersion;
            TxtPlugins.Text         = _config.Plugins;
            TxtPatchUrl.Text        = _config.PatchBaseUrl;
            ChkAutoUpdate.IsChecked = _config.AutoUpdate;
            ChkSaveAccount.IsChecked = _config.SaveAccount;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            _config.UoDirectory   = TxtUoDir.Text.Trim();
            _config.ClientVersion = TxtClientVersion.Text.Trim();
            _config.Plugins       = TxtPlugins.Text.Trim();
            _config.PatchBaseUrl  = TxtPatchUrl.Text.Trim();
            // IsChecked is a nullable bool, so an indeterminate (null) state is stored as false.
            _config.AutoUpdate    = ChkAutoUpdate.IsChecked == true;
            _config.SaveAccount   = ChkSaveAccount.IsChecked == true;
            _config.Save();

            // The caller sees true only after the config has been saved.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Starts a drag, so the window follows the mouse while the left button is held.
            DragMove();
        }
    }
}
