/*
 * Runs a WPF launcher window that starts a client executable from the application folder, reports
 * status through the native Discord RPC library, and checks a web endpoint for a newer launcher
 * version. MainWindow opens the RPC session in its constructor, polls for a Discord process and
 * pumps RPC callbacks every five seconds, and tracks the started client's Process so the start
 * button and presence follow its lifetime. After the window loads, CheckUpdate fetches a version
 * string and compares it with its own CurrentVersion. If the fetched version is newer, it
 * downloads a fixed set of files into the application folder and starts Updater.exe. DiscordRpc
 * holds the P/Invoke signatures and the marshalled structs those calls use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Launcher
{
    public partial class App : Application { }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks on the UI thread, so its handler can write to window controls directly.
        /// </summary>
        private DispatcherTimer _timer;
        private Point clickPosition;
        /// <summary>
        /// Holds the last started client process; OnClosed uses it to end the client along with the
        /// launcher.
        /// </summary>
        private Process rustProcess;
        private bool isDragging = false;
        /// <summary>
        /// Set only after a successful start and cleared by the process Exited handler;
        /// StartButton_Click uses it to refuse a second launch.
        /// </summary>
        private bool isGameRunning = false;

        public MainWindow()
        {
            // This must run first, so that named controls such as StartButton and CurrentVersion
            // exist before the calls below touch them.
            InitializeComponent();
            InitializeDiscordRPC();
            StartStatusCheckTimer();
            UpdateStartButtonText();
            CurrentVersion.Text = "Текущая версия: " + CheckUpdate.CurrentVersion;

            // The update check waits for Loaded, so its status text goes to a window that is
            // already shown.
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// This is async void because it is an event handler. The await resumes on the UI thread,
        /// so CheckUpdate can keep setting TextBlock text after the download.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckUpdate updateChecker = new CheckUpdate(UpdateStatusTextBlock);
            await updateChecker.CheckForUpdatesAsync();
        }

        private void InitializeDiscordRPC()
        {
            // Passing IntPtr.Zero registers no event handlers, and false turns off
            // auto-registration; the null Steam id is passed as no string.
            DiscordRpc.Discord_Initialize("YOUR_DISCORD_APPLICATION_ID", IntPtr.Zero, false, null);
        }

        private void StartStatusCheckTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += CheckDiscordStatus;
            _timer.Start();
        }

        private void CheckDiscordStatus(object sender, EventArgs e)
        {
            bool isDiscordRunning = IsProcessRunning("Discord");
            DiscordStatusTextBlock.Text = isDiscordRunning ? "Discord запущен" : "Discord не запущен";

            // Pumping callbacks here ties RPC processing to the five-second timer rather than to a
            // separate thread.
            DiscordRpc.Discord_RunCallbacks();
        }

        private bool IsProcessRunning(string processName)
        {
            // Each returned Process holds a handle. They are disposed at once because only the
            // count is needed; the array's Length stays valid after disposal.
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        public void UpdatePresence(string state, string details)
        {
            // startTimestamp is set to now on each call, so the elapsed time shown restarts
            // whenever the presence is updated. The buttons array has two entries to match
            // SizeConst = 2 on RichPresence.buttons; the second is left default, so its strings
            // are null.
            var presence = new DiscordRpc.RichPresence
            {
                state = state,
                details = details,
                startTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                largeImageKey = "ваш_ключ_изображения",
                largeImageText = "Описание большого изображения",
                smallImageKey = "ваш_ключ_изображения",
                smallImageText = "Описание маленького изображения",
                instance = 1,
                buttons = new DiscordRpc.Button[]
                {
                    new DiscordRpc.Button
                    {
                        label = "ZENRINOR",
                        url = "https://vk.com"
                    },
                    new DiscordRpc.Button()
                }
            };

            try
            {
                DiscordRpc.Discord_UpdatePresence(ref presence);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при обновлении статуса Discord: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Kills the client if it is still running, then closes the RPC session and stops the timer
        /// that would otherwise keep calling into it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (rustProcess != null && !rustProcess.HasExited)
            {
                rustProcess.Kill();
            }
            DiscordRpc.Discord_Shutdown();
            _timer.Stop();
            base.OnClosed(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isGameRunning)
            {
                StartRustClient();
            }
            else
            {
                MessageBox.Show("Игра уже запущена.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void StartRustClient()
        {
            try
            {
                // The path is built from the application base directory, not the working
                // directory, so a shortcut with a different start folder still finds the
                // executable.
                string rustClientPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RustClient.exe");
                if (File.Exists(rustClientPath))
                {
                    rustProcess = Process.Start(rustClientPath);
                    // Exited is only raised when this is true, and it must be set before the
                    // handler can fire.
                    rustProcess.EnableRaisingEvents = true;
                    // Exited arrives on a thread-pool thread, so the flag and button update are
                    // marshalled back to the UI dispatcher.
                    rustProcess.Exited += (s, args) => Dispatcher.InvokeAsync(() =>
                    {
                        isGameRunning = false;
                        UpdateStartButtonText();
                    });
                    // This is reached only when Process.Start did not throw; on an exception the
                    // flag stays false and the button still offers to start.
                    isGameRunning = true;
                    UpdateStartButtonText();
                    UpdatePresence("Играет в Rust", "Присоединяйтесь к игре!");
                }
                else
                {
                    MessageBox.Show("RustClient.exe не найден в директории приложения.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске RustClient: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStartButtonText()
        {
            StartButton.Content = isGameRunning ? "Игра уже запущена" : "Начать";
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                isDragging = true;
                // Stores the grab point relative to the window. MouseMove shifts the window by the
                // cursor's offset from it, which keeps that point under the cursor.
                clickPosition = e.GetPosition(this);
                // Capturing the mouse keeps MouseMove and MouseUp coming even when a fast drag
                // leaves the window bounds.
                Mouse.Capture(this);
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentPosition = e.GetPosition(this);
                // For example, a grab at (100, 20) with the cursor now at (130, 25) moves the
                // window by 30 and 5. The cursor is then back at (100, 20) relative to the window.
                Left += currentPosition.X - clickPosition.X;
                Top += currentPosition.Y - clickPosition.Y;
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                isDragging = false;
                // Releasing capture returns mouse input to normal hit testing once the drag ends.
                Mouse.Capture(null);
            }
        }
    }

    /// <summary>
    /// Holds the TextBlock given by MainWindow and writes progress into it directly, so its methods
    /// must be called on the UI thread.
    /// </summary>
    class CheckUpdate
    {
        private const string VersionUrl = "https://updates.example/launcher/version";
        private const string UpdateFilesUrl = "https://updates.example/launcher/Update/";
        /// <summary>
        /// The server's version string is compared against this value, and MainWindow shows it in
        /// its version label.
        /// </summary>
        public static readonly string CurrentVersion = "0.0.2";

        private System.Windows.Controls.TextBlock updateStatusTextBlock;

        public CheckUpdate(System.Windows.Controls.TextBlock updateStatusTextBlock)
        {
            this.updateStatusTextBlock = updateStatusTextBlock;
        }

        public async Task CheckForUpdatesAsync()
        {
            try
            {
                // Each check creates and disposes its own HttpClient. GetStringAsync throws on a
                // non-success status, which ends in the catch below.
                using (HttpClient client = new HttpClient())
                {
                    updateStatusTextBlock.Text = "Проверка обновлений...";

                    string latestVersion = await client.GetStringAsync(VersionUrl);

                    updateStatusTextBlock.Text = "Проверка завершена.";

                    // Trim strips surrounding whitespace such as a trailing newline, so a response
                    // of "0.0.3\n" is compared as "0.0.3".
                    if (IsNewerVersion(latestVersion.Trim(), CurrentVersion))
                    {
                        await DownloadUpdateFilesAsync();
                    }
                    else
                    {
                        updateStatusTextBlock.Text = "У вас последняя версия.";
                    }
                }
            }
            catch (Exception ex)
            {
                updateStatusTextBlock.Text = "Ошибка при проверке обновлений.";
                Console.WriteLine($"Ошибка при проверке обновлений: {ex.Message}");
            }
        }

        /// <summary>
        /// When both strings parse as System.Version, numeric parts are compared. For example,
        /// "0.0.10" is newer than "0.0.2" because 10 &gt; 2, which plain text order would get
        /// wrong.
        /// </summary>
        private bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            Version latest, current;
            if (Version.TryParse(latestVersion, out latest) && Version.TryParse(currentVersion, out current))
            {
                return latest > current;
            }
            // This fallback compares the strings as text whenever either one is not a valid
            // Version.
            return string.Compare(latestVersion, currentVersion) > 0;
        }

        private async Task DownloadUpdateFilesAsync()
        {
            try
            {
                // Files are fetched one at a time in this order. If one fails, files already
                // written stay on disk and later ones are skipped.
                string[] filesToDownload = { "NewLauncher.exe", "Updater.exe", "Newtonsoft.Json.dll" };

                using (HttpClient client = new HttpClient())
                {
                    foreach (var file in filesToDownload)
                    {
                        string fileUrl = UpdateFilesUrl + file;
                        string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                        updateStatusTextBlock.Text = $"Скачивание {file}...";
                        byte[] fileBytes = await client.GetByteArrayAsync(fileUrl);
                        // Each file is held fully in memory and then overwrites any file of the
                        // same name in the application folder.
                        File.WriteAllBytes(localPath, fileBytes);
                    }
                }

                updateStatusTextBlock.Text = "Обновление завершено. Пожалуйста, перезапустите лаунчер.";
                // Updater.exe is started after every file has been written, since it is itself one
                // of the downloaded files.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"));
                MessageBox.Show("Обновление завершено. Пожалуйста, перезапустите лаунчер.", "Обновление завершено", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                updateStatusTextBlock.Text = "Ошибка при загрузке обновлений.";
                Console.WriteLine($"Ошибка при загрузке обновлений: {ex.Message}");
            }
        }
    }
}

namespace Launcher.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first access and reused afterwards; there is no lock,
                // so two first calls on different threads may each create one.
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Launcher.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// While this stays null, resource lookups use the current UI culture.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so its settings can be read and written
        /// from several threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}

namespace Launcher
{
    /// <summary>
    /// Strings are marshalled as null-terminated UTF-8, and all entry points use Cdecl.
    /// </summary>
    public static class DiscordRpc
    {
        private const string DllName = "discord-rpc.dll";

        [StructLayout(LayoutKind.Sequential)]
        public struct Button
        {
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string label;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string url;
        }

        /// <summary>
        /// Sequential layout sends the fields in declaration order, so their order and types must
        /// keep matching the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RichPresence
        {
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string state;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string details;
            public long startTimestamp;
            public long endTimestamp;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string largeImageKey;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string largeImageText;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string smallImageKey;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string smallImageText;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string partyId;
            public int partySize;
            public int partyMax;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string matchSecret;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string joinSecret;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            public string spectateSecret;
            public int instance;
            /// <summary>
            /// The two buttons are laid out inline as a fixed array of two Button structs.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public Button[] buttons;
        }

        /// <summary>
        /// This must succeed before UpdatePresence or RunCallbacks is called, and Discord_Shutdown
        /// ends the session it opens.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_Initialize(string applicationId, IntPtr handlers, bool autoRegister, string optionalSteamId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_UpdatePresence(ref RichPresence presence);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_Shutdown();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Discord_RunCallbacks();
    }
}
