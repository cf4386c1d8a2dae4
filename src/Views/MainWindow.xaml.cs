using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using RsaKeyGenerationStudio.ViewModels;
using WinForms = System.Windows.Forms;

namespace RsaKeyGenerationStudio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _isKeySecretVisible;
        private bool _isSynchronizingKeySecret;

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The theme is applied once for the initial value. After that it is reapplied only
            // when IsDarkTheme changes.
            ApplyThemeMode(viewModel.IsDarkTheme);

            viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainViewModel.IsDarkTheme))
                {
                    ApplyThemeMode(viewModel.IsDarkTheme);
                }
            };
        }

        private void ApplyThemeMode(bool isDarkTheme)
        {
            ThemeMode = isDarkTheme ? ThemeMode.Dark : ThemeMode.Light;
        }

        private void GeneratedFilesList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedGeneratedFile();
        }

        private void GeneratedFilesOpenFile_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedGeneratedFile();
        }

        private void GeneratedFilesOpenFileLocation_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedGeneratedFileLocation();
        }

        private void GeneratedFilesCopyKey_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            // Honours CanExecute so a disabled command is never run from the menu.
            if (!viewModel.CopySelectedFileContentCommand.CanExecute(null))
            {
                return;
            }

            viewModel.CopySelectedFileContentCommand.Execute(null);
        }

        private async void GeneratedFilesVerify_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel || string.IsNullOrWhiteSpace(viewModel.SelectedGeneratedFile))
            {
                return;
            }

            if (!File.Exists(viewModel.SelectedGeneratedFile))
            {
                viewModel.StatusMessage = "The selected file could not be found.";
                await viewModel.ShowTransientToastAsync("Verify failed: file not found.", false);
                return;
            }

            var fileName = Path.GetFileName(viewModel.SelectedGeneratedFile);
            // Case-insensitive suffix check. Any name ending in these characters qualifies, with
            // or without a preceding dot.
            var isPrivatePem = fileName.EndsWith("Private.pem", StringComparison.OrdinalIgnoreCase);
            var isPrivateXml = fileName.EndsWith("Private.xml", StringComparison.OrdinalIgnoreCase);

            if (!isPrivatePem && !isPrivateXml)
            {
                viewModel.StatusMessage = "Verify is only supported for .Private.pem and .Private.xml files.";
                await viewModel.ShowTransientToastAsync("Verify skipped: unsupported file type.", false);
                return;
            }

            // The secret is asked for before the file type is branched on, so XML files are
            // prompted too, although only the PEM path uses the secret.
            if (!TryPromptForKeySecret(out var keySecret))
            {
                viewModel.StatusMessage = "Verification canceled.";
                return;
            }

            // Both verifiers throw on unreadable or malformed input, and this catch turns that
            // into a failed status. An exception escaping this async void handler would not be
            // caught here.
            try
            {
                var verified = isPrivatePem
                    ? VerifyPrivatePem(viewModel.SelectedGeneratedFile, keySecret)
                    : VerifyPrivateXml(viewModel.SelectedGeneratedFile);

                if (verified)
                {
                    viewModel.StatusMessage = $"Verification succeeded for {fileName}.";
                    await viewModel.ShowTransientToastAsync("Verify succeeded.", true);
                }
                else
                {
                    viewModel.StatusMessage = $"Verification failed for {fileName}.";
                    await viewModel.ShowTransientToastAsync("Verify failed.", false);
                }
            }
            catch (Exception ex)
            {
                viewModel.StatusMessage = $"Verification failed: {ex.Message}";
                await viewModel.ShowTransientToastAsync("Verify failed.", false);
            }
        }

        /// <summary>
        /// Selects the item under the pointer on right-click, so the context-menu handlers, which
        /// read SelectedGeneratedFile, act on that item rather than on the previous selection.
        /// </summary>
        private void GeneratedFilesItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBoxItem listBoxItem)
            {
                return;
            }

            listBoxItem.IsSelected = true;
            listBoxItem.Focus();
            e.Handled = true;
        }

        private void OpenSelectedGeneratedFile()
        {
            if (DataContext is not MainViewModel viewModel || string.IsNullOrWhiteSpace(viewModel.SelectedGeneratedFile))
            {
                return;
            }

            if (!File.Exists(viewModel.SelectedGeneratedFile))
            {
                viewModel.StatusMessage = "The selected file could not be found.";
                return;
            }

            // The path is quoted so that a path containing spaces reaches notepad as a single
            // argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "notepad.exe",
                Arguments = $"\"{viewModel.SelectedGeneratedFile}\"",
                UseShellExecute = true
            });
        }

        private void OpenSelectedGeneratedFileLocation()
        {
            if (DataContext is not MainViewModel viewModel || string.IsNullOrWhiteSpace(viewModel.SelectedGeneratedFile))
            {
                return;
            }

            if (!File.Exists(viewModel.SelectedGeneratedFile))
            {
                viewModel.StatusMessage = "The selected file could not be found.";
                return;
            }

            // GetDirectoryName returns null for a root path, which this check also rejects.
            var location = Path.GetDirectoryName(viewModel.SelectedGeneratedFile);
            if (string.IsNullOrWhiteSpace(location) || !Directory.Exists(location))
            {
                viewModel.StatusMessage = "The selected file location could not be found.";
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{location}\"",
                UseShellExecute = true
            });
        }

        private void BrowseOutputDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            using var dialog = new WinForms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;

            // The dialog starts at the current output directory only when that directory still
            // exists.
            if (!string.IsNullOrWhiteSpace(viewModel.OutputDirectory) && Directory.Exists(viewModel.OutputDirectory))
            {
                dialog.InitialDirectory = viewModel.OutputDirectory;
            }

            var result = dialog.ShowDialog();
            if (result != WinForms.DialogResult.OK)
            {
                return;
            }

            viewModel.OutputDirectory = dialog.SelectedPath;
            viewModel.StatusMessage = $"Output directory set to {dialog.SelectedPath}.";
        }

        private void KeySecretPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel || sender is not PasswordBox passwordBox)
            {
                return;
            }

            // Setting the other control raises its change event synchronously. The flag stops that
            // event from writing back, which would otherwise bounce between the two boxes.
            if (!_isSynchronizingKeySecret && KeySecretTextBox.Text != passwordBox.Password)
            {
                _isSynchronizingKeySecret = true;
                KeySecretTextBox.Text = passwordBox.Password;
                _isSynchronizingKeySecret = false;
            }

            // The view model is updated on every change, including the echo raised while
            // synchronizing, so it always holds the latest text.
            viewModel.KeySecret = passwordBox.Password;
        }

        private void KeySecretTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel || sender is not TextBox textBox)
            {
                return;
            }

            if (!_isSynchronizingKeySecret && KeySecretPasswordBox.Password != textBox.Text)
            {
                _isSynchronizingKeySecret = true;
                KeySecretPasswordBox.Password = textBox.Text;
                _isSynchronizingKeySecret = false;
            }

            viewModel.KeySecret = textBox.Text;
        }

        /// <summary>
        /// The value is copied into the control being shown before the visibility swap, so the
        /// visible box never shows a stale secret.
        /// </summary>
        private void ToggleKeySecretVisibility_OnClick(object sender, RoutedEventArgs e)
        {
            _isKeySecretVisible = !_isKeySecretVisible;

            if (_isKeySecretVisible)
            {
                _isSynchronizingKeySecret = true;
                KeySecretTextBox.Text = KeySecretPasswordBox.Password;
                _isSynchronizingKeySecret = false;

                KeySecretPasswordBox.Visibility = Visibility.Collapsed;
                KeySecretTextBox.Visibility = Visibility.Visible;
                KeySecretVisibilityIcon.Text = "🙈";
                ToggleKeySecretVisibilityButton.ToolTip = "Hide Key Secret";
                KeySecretTextBox.Focus();
                // Puts the caret after the revealed text so typing continues at the end.
                KeySecretTextBox.CaretIndex = KeySecretTextBox.Text.Length;
                return;
            }

            _isSynchronizingKeySecret = true;
            KeySecretPasswordBox.Password = KeySecretTextBox.Text;
            _isSynchronizingKeySecret = false;

            KeySecretTextBox.Visibility = Visibility.Collapsed;
            KeySecretPasswordBox.Visibility = Visibility.Visible;
            KeySecretVisibilityIcon.Text = "👁";
            ToggleKeySecretVisibilityButton.ToolTip = "Show Key Secret";
            KeySecretPasswordBox.Focus();
        }

        /// <summary>
        /// Shows a modal WinForms prompt. It returns false with an empty secret unless the user
        /// confirms with OK.
        /// </summary>
        private static bool TryPromptForKeySecret(out string keySecret)
        {
            keySecret = string.Empty;

            using var form = new WinForms.Form();
            form.Text = "Verify Private Key";
            form.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            form.StartPosition = WinForms.FormStartPosition.CenterParent;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.Width = 380;
            form.Height = 170;

            var label = new WinForms.Label
            {
                Left = 12,
                Top = 14,
                Width = 340,
                Text = "Enter KeySecret for private key verification:"
            };

            var textBox = new WinForms.TextBox
            {
                Left = 12,
                Top = 42,
                Width = 340,
                UseSystemPasswordChar = true
            };

            var okButton = new WinForms.Button
            {
                Text = "OK",
                Left = 196,
                Width = 75,
                Top = 78,
                DialogResult = WinForms.DialogResult.OK
            };

            var cancelButton = new WinForms.Button
            {
                Text = "Cancel",
                Left = 277,
                Width = 75,
                Top = 78,
                DialogResult = WinForms.DialogResult.Cancel
            };

            form.Controls.Add(label);
            form.Controls.Add(textBox);
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);

            // Enter triggers OK and Esc triggers Cancel. Each button's DialogResult closes the
            // form with that result.
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;

            var dialogResult = form.ShowDialog();
            if (dialogResult != WinForms.DialogResult.OK)
            {
                return false;
            }

            keySecret = textBox.Text;
            return true;
        }

        private static bool VerifyPrivatePem(string filePath, string keySecret)
        {
            var pemText = File.ReadAllText(filePath);
            // Each label is searched with its full "-----BEGIN label-----" marker, so "PRIVATE
            // KEY" does not match inside the ENCRYPTED or RSA markers.
            var encryptedDer = GetPemBytes(pemText, "ENCRYPTED PRIVATE KEY");
            var pkcs8Der = GetPemBytes(pemText, "PRIVATE KEY");
            var rsaPrivateDer = GetPemBytes(pemText, "RSA PRIVATE KEY");

            using var rsa = RSA.Create();
            var pemBytesRead = 0;

            // The encrypted form is tried first, and only the first block found is imported. A
            // wrong secret or corrupt data throws CryptographicException, which reaches the
            // caller's catch instead of returning false.
            if (encryptedDer != null)
            {
                rsa.ImportEncryptedPkcs8PrivateKey(Encoding.UTF8.GetBytes(keySecret), encryptedDer, out pemBytesRead);
                return pemBytesRead > 0;
            }

            if (pkcs8Der != null)
            {
                rsa.ImportPkcs8PrivateKey(pkcs8Der, out pemBytesRead);
                return pemBytesRead > 0;
            }

            if (rsaPrivateDer != null)
            {
                rsa.ImportRSAPrivateKey(rsaPrivateDer, out pemBytesRead);
                return pemBytesRead > 0;
            }

            return false;
        }

        /// <summary>
        /// Reads an RSAKeyValue document. The root name is compared case-insensitively, but the
        /// child element names must match exactly.
        /// </summary>
        private static bool VerifyPrivateXml(string filePath)
        {
            var xml = File.ReadAllText(filePath);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return false;
            }

            var root = XDocument.Parse(xml).Root;
            if (root == null || !string.Equals(root.Name.LocalName, "RSAKeyValue", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var rsaParameters = new RSAParameters
            {
                Modulus = ReadBase64Element(root, "Modulus"),
                Exponent = ReadBase64Element(root, "Exponent"),
                P = ReadBase64Element(root, "P"),
                Q = ReadBase64Element(root, "Q"),
                DP = ReadBase64Element(root, "DP"),
                DQ = ReadBase64Element(root, "DQ"),
                InverseQ = ReadBase64Element(root, "InverseQ"),
                D = ReadBase64Element(root, "D")
            };

            // Only D, Modulus and Exponent are required here. The CRT values may be absent, and
            // ImportParameters throws if the set it gets is inconsistent.
            if (rsaParameters.D == null || rsaParameters.Modulus == null || rsaParameters.Exponent == null)
            {
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportParameters(rsaParameters);
            return true;
        }

        /// <summary>
        /// Returns the decoded body of the first BEGIN/END block with this exact label, or null
        /// when either marker is missing, the END precedes the BEGIN, or the body is blank.
        /// Malformed base64 throws FormatException, which the verify handler reports as a failure.
        /// </summary>
        private static byte[]? GetPemBytes(string pemText, string label)
        {
            var beginMarker = $"-----BEGIN {label}-----";
            var endMarker = $"-----END {label}-----";
            var beginIndex = pemText.IndexOf(beginMarker, StringComparison.Ordinal);
            var endIndex = pemText.IndexOf(endMarker, StringComparison.Ordinal);
            if (beginIndex < 0 || endIndex < 0 || endIndex <= beginIndex)
            {
                return null;
            }

            var bodyStart = beginIndex + beginMarker.Length;
            var body = pemText.Substring(bodyStart, endIndex - bodyStart);
            // Drops PEM header lines such as "Proc-Type: ..." by looking for a colon. The base64
            // alphabet has no colon, so key data lines are kept.
            var compact = string.Concat(body
                .Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !line.Contains(':')));

            if (string.IsNullOrWhiteSpace(compact))
            {
                return null;
            }

            return Convert.FromBase64String(compact);
        }

        /// <summary>
        /// Returns null rather than an empty array for a missing or blank element, so the caller
        /// can tell "absent" from "present".
        /// </summary>
        internal static byte[]? ReadBase64Element(XElement rootElement, string name)
        {
            var value = rootElement.Element(name)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Convert.FromBase64String(value);
            }

            return null;
        }
    }
}
