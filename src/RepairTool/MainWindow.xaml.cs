/*
 * Hosts the repair window. The constructor opens a timestamped log file and registers a FileLogger
 * with Trace, and the Loaded handler either relaunches the program elevated or starts the repair.
 * The repair runs once from a dispatcher timer, calls RegistryRepair.Run and records the result in
 * the Stage dependency property, with failure text in ErrorMessage. The VisibleIfEqualsStage
 * converter turns Stage values into visibility, and the window binds to itself through
 * DataContext. TryRepair shows the window modally, and closing it ends the program.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace Storm.RepairTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The current phase of the window, set on the UI thread by StartRepairing.
        /// </summary>
        public static readonly DependencyProperty StageProperty =
           DependencyProperty.Register(nameof(Stage), typeof(UpdateStage), typeof(MainWindow));

        /// <summary>
        /// Failure text that StartRepairing sets together with the ErrorOutcome stage.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(MainWindow));

        /// <summary>
        /// A shared converter instance for bindings that show an element only at the stage given as
        /// the converter parameter.
        /// </summary>
        public static IValueConverter VisibleIfEqualsStage { get; }
            = new UpdateStageVisibilityConverter();
        private class UpdateStageVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Example: Stage Repairing with parameter Repairing gives Visible, and with
                // parameter SuccessOutcome gives Collapsed. Any other value or parameter type
                // returns UnsetValue, so the binding falls back to its default.
                if (value is UpdateStage stage && parameter is UpdateStage targetStage)
                {
                    return stage == targetStage ? Visibility.Visible : Visibility.Collapsed;
                }

                return DependencyProperty.UnsetValue;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Bindings that use this converter can only be one-way.
                throw new NotSupportedException();
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Bindings resolve against the window's own Stage and ErrorMessage properties.
            DataContext = this;

            // Logs go in a Logs folder under the user's roaming application data folder.
            string logDirPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GlobalView", "Logs");

            if(!Directory.Exists(logDirPath))
            {
                Directory.CreateDirectory(logDirPath);
            }

            // The file name carries the UTC time down to the millisecond. If that file already
            // exists, a random file name is used instead.
            string logFilePath = System.IO.Path.Combine(logDirPath, $"RepairTool_{DateTime.UtcNow:yyyy_MM_dd_hh_mm_ss_fff}.log");

            if(File.Exists(logFilePath))
            {
                logFilePath = System.IO.Path.Combine(logDirPath, System.IO.Path.GetRandomFileName() + ".log");
            }

            var trace = new FileLogger(logFilePath);

            // The environment header is written before the listener joins Trace.Listeners, so it
            // comes first in the file, ahead of any trace record.
            TraceEnvironmentData(trace);

            Trace.Listeners.Add(trace);

            // With AutoFlush, Trace flushes its listeners after every write.
            Trace.AutoFlush = true;

            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so the check and the repair run only on the first load.
            this.Loaded -= MainWindow_Loaded;

            // For an admin install, Run writes to HKEY_LOCAL_MACHINE, so a process that is not
            // elevated offers a relaunch instead of repairing.
            if(RegistryRepair.IsAdminInstall() && !IsElevated)
            {
                System.Diagnostics.Trace.TraceInformation("Admin ExcelTools detected, promtping user to run in elevated mode.");

                if(MessageBox.Show(this,
                    $"    Admin installation of ExcelTools is detected.\n\n    Elevated privileges are required to run repair tool.",
                    Title, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation,
                    MessageBoxResult.OK) == MessageBoxResult.OK)
                {
                    System.Diagnostics.Trace.TraceInformation("User initiated restart with elevated access.");

                    // The runas verb starts a new copy of this executable behind an elevation
                    // prompt. A Win32Exception, such as when the prompt is declined, is only
                    // logged.
                    var processInfo =
                        new ProcessStartInfo(Assembly.GetEntryAssembly().Location)
                        {
                            Verb = "runas"
                        };
                    var process = new System.Diagnostics.Process
                    {
                        StartInfo = processInfo
                    };
                    try
                    {
                        process.Start();
                    }
                    catch(Win32Exception ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("User rejected restart with elevated access.");
                }

                // The window closes in every branch here, which ends ShowDialog in TryRepair and
                // so ends this process. Repair happens only in the relaunched, elevated copy.
                this.Close();
            }
            else
            {
                StartRepairing();
            }
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role.
        /// Under UAC, an administrator running without elevation is not in that role.
        /// </summary>
        public static bool IsElevated
            => (new System.Security.Principal.WindowsPrincipal(
                    System.Security.Principal.WindowsIdentity.GetCurrent())).IsInRole(
                        System.Security.Principal.WindowsBuiltInRole.Administrator);

        /// <summary>
        /// Header lines go through WriteLineDirect, so they carry no timestamp or indent. Any
        /// failure is caught and reported through Trace.
        /// </summary>
        private static void TraceEnvironmentData(FileLogger trace)
        {
            try
            {
                trace.WriteLineDirect($"MarketView ExcelTools RepairTool Application Log");
                trace.WriteLineDirect($"--------------------------------------------------------------------");
                trace.WriteLineDirect($"Time                : {DateTimeOffset.Now}");
                trace.WriteLineDirect($"Username            : {Environment.UserName}");
                trace.WriteLineDirect($"User domain name    : {Environment.UserDomainName}");
                trace.WriteLineDirect($"Executable version  : {typeof(MainWindow).Assembly.GetName().Version}");
                trace.WriteLineDirect($"Runtime version     : {Environment.Version}");
                trace.WriteLineDirect($"OS version          : {Environment.OSVersion.VersionString}");
                trace.WriteLineDirect($"Is 64 bit process   : {Environment.Is64BitProcess}");
                trace.WriteLineDirect($"Is 64 bit OS        : {Environment.Is64BitOperatingSystem}");
                trace.WriteLineDirect($"Current culture     : {System.Globalization.CultureInfo.CurrentCulture.Name}");
                trace.WriteLineDirect($"PID                 : {System.Diagnostics.Process.GetCurrentProcess().Id}");
                trace.WriteLineDirect($"Branding            : {Storm.RepairTool.ProductBranding.FullProductName}");
                trace.WriteLineDirect($"=============================================================================================");
            }
            catch(Exception e)
            {
                Trace.TraceInformation($"ERROR tracing environment data:{Environment.NewLine}{e}");
            }
        }

        public UpdateStage Stage
        {
            get { return (UpdateStage)GetValue(StageProperty); }
            set { SetValue(StageProperty, value); }
        }

        /// <summary>
        /// A read-only wrapper. StartRepairing sets the value through SetValue.
        /// </summary>
        public string ErrorMessage
            => (string)GetValue(ErrorMessageProperty);

        public void TryRepair()
        {
            // Blocks until the window is closed.
            ShowDialog();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void StartRepairing()
        {
            // Repairing is shown while the timer waits, and the repair itself starts two seconds
            // later.
            Stage = UpdateStage.Repairing;

            DispatcherTimer timer
                = new DispatcherTimer()
                {
                    Interval = TimeSpan.FromSeconds(2),
                };

            // The tick handler runs on the UI thread, so the registry work blocks the window while
            // it runs. The timer is stopped first so the repair runs only once.
            timer.Tick += (sender, args) =>
            {
                try
                {
                    timer.Stop();

                    if(RegistryRepair.Run())
                    {
                        Stage = UpdateStage.SuccessOutcome;
                    }
                    else
                    {
                        // A false result from Run turns into a generic error carrying this
                        // message.
                        throw new Exception("Unable to find ExcelTools.");
                    }
                }
                catch(System.Security.SecurityException e)
                {
                    // Both security failures give the same advice to rerun with admin rights. Any
                    // other exception shows its own message.
                    Trace.TraceError(e.ToString());
                    SetValue(ErrorMessageProperty,
                        $"Unauthorized access. Please try running the Repair tool again with admin privileges.");
                    Stage = UpdateStage.ErrorOutcome;
                }
                catch(UnauthorizedAccessException e)
                {
                    Trace.TraceError(e.ToString());
                    SetValue(ErrorMessageProperty,
                        $"Unauthorized access. Please try running the Repair tool again with admin privileges.");
                    Stage = UpdateStage.ErrorOutcome;
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.ToString());
                    SetValue(ErrorMessageProperty, e.Message);
                    Stage = UpdateStage.ErrorOutcome;
                }
                finally
                {
                    // The button text changes to Ok whatever the outcome.
                    _cancelBtn.Content = "Ok";
                }
            };

            timer.Start();
        }
    }
}
