/*
 * Main window of a setup bundle's custom UI. Its click handlers start two MSI packages through
 * msiexec, open a fixed web address, and unpack a bundled documentation zip into a temp folder and
 * open the HTML page inside it. Every bundled file is looked up in the directory of the running
 * assembly. Before the first MSI starts, the window checks the 64-bit registry for the VC++ v14
 * x64 runtime. If the runtime is missing, its installer runs elevated and silently behind a small
 * progress window, and the installer's exit code decides whether the MSI is started. Exit closes
 * the window and asks the bootstrapper to shut down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace FIDODeviceKeyManagerUI
{
    public partial class MainWindow : Window
    {
        // Reference to the bootstrapper for proper shutdown
        private readonly CustomBootstrapperApplication _bootstrapper;

        // Property for app version
        public string AppVersion { get; set; }

        /// <summary>
        /// The version string is built before DataContext is set to this window, so bindings to
        /// AppVersion see the filled value when they first evaluate. AppVersion raises no change
        /// notification, so a later change to it would not reach the UI.
        /// </summary>
        public MainWindow(CustomBootstrapperApplication bootstrapper)
        {
            InitializeComponent();

            GetAppVersion();

            // Set data binding after initialization
            DataContext = this;

            // The bootstrapper reference is used only by OnExitClick. It may be null, and that
            // handler allows for this.
            _bootstrapper = bootstrapper;

            // Handle window closing
            Closing += OnWindowClosing;
        }

        private void GetAppVersion()
        {
            // Get app version
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = $"Ver: {version.Major}.{version.Minor}";
        }
        
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void OnLaunchHtmlClick(object sender, RoutedEventArgs e)
        {
            // Both names are fixed. The page must sit in a "Getting Started" folder inside the
            // archive, because ExtractAndOpenFile looks for it there.
            string zipName = "Getting Started.zip";
            string htmlFileName = "Getting_Started.html";

            ExtractAndOpenFile(zipName, htmlFileName);
        }

        private async void OnInstallMsi1Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled through the registry check, the optional runtime install
            // and the MSI launch, so a second click cannot start another install. The finally
            // block enables it again on every exit path, including the early returns.
            try
            {
                // Disable button during installation
                if (sender is System.Windows.Controls.Button button)
                    button.IsEnabled = false;

                // Check if VC++ Redistributable is installed
                if (!IsVCppRedistInstalled())
                {
                    // This dialog appears only when the registry check fails. Answering No returns
                    // without starting the MSI.
                    var result = System.Windows.MessageBox.Show(
                        "Microsoft Visual C++ v14 Redistributable (x64) is required for this installation.\n\n" +
                        "Do you want to install it now?",
                        "Missing Prerequisite",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Try to install VC++ Redistributable
                        bool success = await InstallVCppRedistAsync();

                        // False covers a missing installer, a refused UAC prompt, a timeout, a
                        // failing exit code or any exception inside the install. In every such
                        // case the MSI is not started.
                        if (!success)
                        {
                            System.Windows.MessageBox.Show(
                                "Failed to install Visual C++ Redistributable.\n\n" +
                                "Please install it manually and try again.",
                                "Installation Failed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // User declined to install, exit without opening FIDO installer
                        return;
                    }
                }

                // Either VC++ was already installed or we just successfully installed it
                OpenMsiFile("RALNONO FIDO Device Key Manager.msi");
            }
            catch (Exception ex)
            {
                // This mainly catches errors from IsVCppRedistInstalled, because
                // InstallVCppRedistAsync and OpenMsiFile catch their own exceptions.
                System.Windows.MessageBox.Show(
                    $"Error during installation: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable button
                if (sender is System.Windows.Controls.Button button)
                    button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The driver package is opened directly, with no runtime check and no button disabling.
        /// </summary>
        private void OnInstallMsi2Click(object sender, RoutedEventArgs e)
        {
            OpenMsiFile("RALNONO FIDO USB Driver.msi");
        }

        private void OnUrlClick(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.vendor.example");
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            // Close main window and request bootstrapper shutdown
            Close();
            // Close raises Closed, which the bootstrapper handles by shutting down the WPF
            // application. RequestExit then also requests shutdown through the dispatcher, with
            // exit code 0.
            _bootstrapper?.RequestExit(0);
        }

        private void OpenMsiFile(string filename)
        {
            // Get the directory where the MSI files are located (same as the bundle)
            string msiPath = "";
            try
            {
                // The file's existence is not checked here; msiexec receives the path exactly as
                // built.
                msiPath = Path.Combine(getMsiDirectory(), filename);

                // Use msiexec to run the MSI file
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{msiPath}\"",
                    UseShellExecute = true
                };

                // The shell starts msiexec and the call does not wait for it, so the window stays
                // responsive while the package installs.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // msiPath is still empty if the failure happened before the path was built.
                System.Windows.MessageBox.Show($"Error OpenMsiFile {msiPath}: {ex.Message}");
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // The shell opens the address with the default handler for its scheme.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error OpenUrl {url}: {ex.Message}");
            }
        }

        private void ExtractAndOpenFile(string zipName, string htmlFileName)
        {
            try
            {
                // Get the directory where the MSI files are located (same as the bundle)
                string sourceZipPath = Path.Combine(getMsiDirectory(), zipName);

                // This value is used only to build the temp folder name below.
                string zipMD5Hash = "747bae843e4742e18cc1b9e5965364d7";

                // Create temp folder named with the zip's MD5 hash to make it unique,
                // extract the zip there and open htmlFileName in the "Getting Started" folder.
                string tempFolder = Path.Combine(Path.GetTempPath(), "FidoDocs_" + zipMD5Hash);

                // Verify source zip exists
                if (!File.Exists(sourceZipPath))
                {
                    // The message shows the full path that was searched, next to the running
                    // assembly.
                    System.Windows.MessageBox.Show("Source zip not found. " + sourceZipPath);
                    return;
                }

                // Delete existing temp folder if it exists to force refresh
                if (Directory.Exists(tempFolder))
                {
                    // The folder is deleted recursively because ExtractToDirectory throws when a
                    // file it extracts already exists. Without this step, a second click would
                    // fail.
                    Directory.Delete(tempFolder, true);
                }

                // Extract zip to temp location
                ZipFile.ExtractToDirectory(sourceZipPath, tempFolder);

                // Find and open HTML file
                string htmlFilePath = Path.Combine(tempFolder, "Getting Started", htmlFileName);
                // If the archive has no file at this path, nothing opens and no message is shown.
                if (File.Exists(htmlFilePath))
                {
                    // Open with default browser
                    ProcessStartInfo startInfo = new ProcessStartInfo()
                    {
                        FileName = htmlFilePath,
                        UseShellExecute = true
                    };

                    // UseShellExecute opens the page with the program registered for .html files.
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                // A failure in deleting, extracting or launching lands here, for example when a
                // file in the old temp folder cannot be removed.
                System.Windows.MessageBox.Show($"Error updating documentation: {ex.Message}");
            }
        }

        private string getMsiDirectory()
        {
            // The MSI packages, the documentation zip and VC_redist.x64.exe are all looked up in
            // this directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Returns true only if the x64 runtime key exists, Installed is 1 and Bld is at least
        /// 23026. For example, Bld 30133 gives true and Bld 22000 gives false. A missing key, a
        /// missing Installed or Bld value, or an Installed value other than 1 gives false.
        /// </summary>
        private bool IsVCppRedistInstalled()
        {
            // Check for Visual C++ 2015-2022 Redistributable (x64)
            string keyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

            // Registry64 reads the 64-bit view even when this process runs as 32-bit, where the
            // default view would be redirected to WOW6432Node.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key != null)
                {
                    object installed = key.GetValue("Installed");
                    // DWORD registry values come back boxed as int, so they are unboxed directly.
                    if (installed != null && (int)installed == 1)
                    {
                        // Also check version - 14.x is for VS2015-2022
                        object version = key.GetValue("Bld");
                        if (version != null)
                        {
                            int buildVersion = (int)version;
                            // Minimum build version 23026
                            return buildVersion >= 23026;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the runtime installer exits with 0, 3010 or 1638, and false otherwise.
        /// All exceptions are caught and shown here, so the caller only ever sees the bool.
        /// </summary>
        private async Task<bool> InstallVCppRedistAsync()
        {
            try
            {
                string vcRedistPath = Path.Combine(getMsiDirectory(), "VC_redist.x64.exe");

                // When the installer file is missing, the method reports this and returns before
                // any progress window is created.
                if (!File.Exists(vcRedistPath))
                {
                    System.Windows.MessageBox.Show(
                        $"VC++ Redistributable installer not found at:\n{vcRedistPath}\n\n" +
                        "Please ensure VC_redist.x64.exe is present in the installation folder.",
                        "File Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                // Show a progress message
                var progressWindow = new Window
                {
                    Title = "Installing Prerequisites",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true
                };

                var textBlock = new System.Windows.Controls.TextBlock
                {
                    Text = "Installing Microsoft Visual C++ v14 Redistributable...\n\nPlease wait...",
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(20)
                };

                progressWindow.Content = textBlock;
                // The progress window is modeless. The UI thread stays free because the wait below
                // runs on a thread-pool thread. The finally block closes the window on every path.
                progressWindow.Show();
                progressWindow.Activate();
                progressWindow.Focus();

                try
                {
                    // Verb runas needs UseShellExecute and brings up the UAC prompt. /quiet hides
                    // the installer's own UI, so only the progress window is visible.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = vcRedistPath,
                        Arguments = "/quiet /norestart",
                        UseShellExecute = true,
                        Verb = "runas",                   // Run as administrator
                        WindowStyle = ProcessWindowStyle.Normal
                    };

                    using (Process process = new Process { StartInfo = startInfo })
                    {
                        // Start the process
                        try
                        {
                            // Start throws Win32Exception when elevation is refused or the file
                            // cannot be launched.
                            process.Start();
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            // User might have cancelled UAC prompt
                            progressWindow.Close();

                            if (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
                            {
                                System.Windows.MessageBox.Show(
                                    "Installation was canceled by user.",
                                    "Installation Canceled",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                                return false;
                            }
                            // Win32 errors other than cancellation go to the outer catch, which
                            // shows them and returns false.
                            throw;
                        }

                        // Wait for process to exit (with timeout)
                        bool completed = await Task.Run(() => process.WaitForExit(300000)); // 5 minute timeout

                        // If the installer has not exited after five minutes, it is killed and the
                        // method reports failure. Any error from Kill is ignored.
                        if (!completed)
                        {
                            try
                            {
                                process.Kill();
                            }
                            catch { }

                            return false;
                        }

                        // ExitCode is read only after WaitForExit has returned true, so the
                        // process has already ended.
                        int exitCode = process.ExitCode;

                        // Check exit codes
                        // 0 = Success
                        // 3010 = Success but reboot required
                        // 1638 = Already installed
                        switch (exitCode)
                        {
                            case 0:
                            case 3010:
                            case 1638:
                                // Success
                                if (exitCode == 3010)
                                {
                                    // Reboot required - ask user
                                    var result = System.Windows.MessageBox.Show(
                                        "Visual C++ Redistributable installed successfully.\n\n" +
                                        "A system reboot is required to complete the installation.\n\n" +
                                        "Would you like to restart your computer now?",
                                        "Reboot Required",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question);

                                    // Yes schedules an elevated restart in 30 seconds. Either way
                                    // the method returns true, and the caller still opens the MSI.
                                    if (result == MessageBoxResult.Yes)
                                    {
                                        // Restart the computer
                                        ProcessStartInfo restartInfo = new ProcessStartInfo
                                        {
                                            FileName = "shutdown",
                                            Arguments = "/r /t 30 /c \"Your system will restart in 30 seconds to complete the installation.\"",
                                            UseShellExecute = true,
                                            Verb = "runas"
                                        };
                                        Process.Start(restartInfo);
                                    }
                                }
                                return true;

                            // Every code other than 0, 3010 and 1638 is a failure here, for
                            // example 1603 or 1618. Its hint text comes from
                            // GetVCppRedistErrorMessage.
                            default:
                                // Installation failed
                                string errorMessage = GetVCppRedistErrorMessage(exitCode);
                                System.Windows.MessageBox.Show(
                                    $"Visual C++ Redistributable installation failed.\n\n" +
                                    $"Error Code: {exitCode}\n{errorMessage}",
                                    "Installation Failed",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                                return false;
                        }
                    }
                }
                finally
                {
                    // Close progress window
                    progressWindow.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error installing Visual C++ Redistributable:\n{ex.Message}",
                    "Installation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Maps Windows Installer exit codes to a hint for the failure dialog. A code without a
        /// case, such as 5, gets the general manual-install hint.
        /// </summary>
        private string GetVCppRedistErrorMessage(int exitCode)
        {
            switch (exitCode)
            {
                case 1602:
                    return "The installation was canceled by the user.";
                case 1603:
                    return "A fatal error occurred during installation.";
                case 1618:
                    return "Another installation is already in progress. Please wait and try again.";
                case 1641:
                    return "The installation completed but requires a reboot.";
                case 3010:
                    return "The installation completed but requires a reboot.";
                default:
                    return "Please try installing it manually from the installation folder.";
            }
        }
    }
}
