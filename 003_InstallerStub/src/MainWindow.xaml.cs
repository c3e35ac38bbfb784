/*
 * When the window loads, this code runs an installer end to end. It records system details from
 * Environment and WMI and stops on OS builds below 19041. It copies an embedded zip into a random
 * temp folder, extracts it, and runs two embedded PowerShell scripts in a separate Windows
 * PowerShell 5.1 process, with the temp folder substituted for a placeholder. The first script's
 * output is a package path that yields a version, and the second script installs. Script streams
 * go to a log file in the temp directory and drive the progress bar, while `_scriptRunning` lets
 * the value-changed handler switch to an indeterminate bar near the end. On success or a caught
 * failure an event carrying the system details is posted, and the window closes after five
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace InstallerStub
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// These constants are read only by TrackAsync: the endpoint for the POST request and the
        /// key sent as the user name of a Basic authorization header with an empty password.
        /// </summary>
        private const string DataPlaneUrl = "https://telemetry.example/v1/track";
        private const string WriteKey = "YOUR_WRITE_KEY";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Install catches most failures itself. This handler only sees exceptions that escape it,
        /// such as a failure to create the log writer or an exception thrown inside Install's catch
        /// blocks, and shows their message in the window.
        /// </summary>
        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await Install();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    Message.Text = ex.Message;
                });
            }
        }


        private async Task Install()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // A random file name makes an existing folder unlikely. The delete below clears one if
            // it does exist, so extraction starts from an empty folder.
            var tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var packageVersion = "Unknown";
            if (Directory.Exists(tempFolder))
                Directory.Delete(tempFolder, true);

            // The log has a fixed name in the temp directory, and the StreamWriter overwrites any
            // log from an earlier run.
            var logFile = Path.Combine(Path.GetTempPath(), "eryph-app-installer.log");
            using var logWriter = new StreamWriter(logFile);
            try
            {
                // AutoFlush keeps the file current, so the log is complete when ShowLog opens it
                // and lines written by script stream handlers are not held in a buffer.
                logWriter.AutoFlush = true;

                // This must run before the build check and before any TrackAsync call, since both
                // read `_systemInfo`. It uses Dictionary.Add, so a second call on the same window
                // would throw on duplicate keys.
                GetSystemInfo();

                await logWriter.WriteLineAsync("System Info:");
                foreach (var info in _systemInfo)
                {
                    await logWriter.WriteLineAsync($"{info.Key}: {info.Value}");
                }

                // If the WMI lookup returned "Unknown", Convert.ToInt32 throws a FormatException,
                // which the general catch below logs. Code 100 becomes the hresult in the help
                // link.
                if (Convert.ToInt32(_systemInfo["os_build"]) < 19041)
                {
                    await logWriter.WriteLineAsync("Windows version is not supported");
                    throw new InstallationErrorException(100, "Windows version is not supported");
                }


                await logWriter.WriteLineAsync("Starting installation...");

                Directory.CreateDirectory(tempFolder);
                await logWriter.WriteLineAsync($"Temp folder: {tempFolder}");

                Message.Text = "Extracting package...";
                // If the resource is missing, the method returns early. No event is posted, but
                // the finally block still closes the window after five seconds.
                using var stream = assembly.GetManifestResourceStream("InstallerStub.Resources.package.zip");
                if (stream == null)
                {
                    Message.Text = "Embedded Package not found";
                    return;
                }

                var tempZipPath = Path.Combine(tempFolder, "package.zip");
                using (var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write))
                {
                    // The copy fills the first 10 points of the bar. For example, 4 MB copied out
                    // of 8 MB sets the value to 5.
                    var buffer = new byte[81920]; // 80 KB buffer
                    int bytesRead;
                    long totalBytesRead = 0;
                    var totalBytes = stream.Length;
                    await logWriter.WriteLineAsync($"Copy embedded package to temp folder");
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;
                        Progress.Dispatcher.Invoke(() =>
                        {
                            Progress.Value = (double)totalBytesRead / totalBytes * 10;
                        });
                    }
                }

                await logWriter.WriteLineAsync($"Extracting package files...");
                ZipFile.ExtractToDirectory(tempZipPath, tempFolder);
                // This counts every file under the temp folder, including package.zip itself, so
                // it is one more than the number of extracted files.
                var totalEntries = Directory.GetFiles(tempFolder, "*", SearchOption.AllDirectories).Length;

                var progressStart = Progress.Value;
                // Extraction is already finished, so this loop only animates the bar by 2 more
                // points. With 50 files, each step adds 0.04, ending at 12 after a full copy.
                // Dispatcher.Invoke is synchronous, so the captured `i` is read before it
                // increments, and every tenth index (0, 10, 20, ...) is logged.
                for (var i = 0; i < totalEntries; i++)
                {
                    Progress.Dispatcher.Invoke(() =>
                    {
                        Progress.Value = progressStart + (i + 1) * 2 / (double)totalEntries;

                        if (i % 10 == 0)
                            logWriter.WriteLine($"Extracted {i + 1} of {totalEntries} files");
                    });
                }

                await logWriter.WriteLineAsync($"Starting get package script...");

                using (var packageScriptStream =
                             assembly.GetManifestResourceStream("InstallerStub.Resources.getpackage.ps1"))
                {
                    if (packageScriptStream == null)
                    {
                        Message.Text = "Embedded Script not found";
                        return;
                    }

                    var packageScriptText = await new StreamReader(packageScriptStream).ReadToEndAsync();
                    // The placeholder is replaced with the temp folder so the script can locate
                    // the extracted files.
                    packageScriptText = packageScriptText.Replace("[SCRIPT_DIR]", tempFolder);
                    var packagePath = await ExecutePowerShellInProcess("getpackage", packageScriptText, logWriter);
                    // AppendLine ends each output line with "\r\n". Trimming '\n' and then '\r'
                    // strips that ending from the last line, but any line breaks between multiple
                    // output lines remain.
                    packagePath = packagePath.Trim('\n').Trim('\r');
                    packageVersion = ParsePackageToVersion(packagePath);
                    Message.Text = "Installing...";

                    await logWriter.WriteLineAsync($"Starting installation script...");


                    using (var installScriptStream =
                                 assembly.GetManifestResourceStream("InstallerStub.Resources.install.ps1"))
                    {
                        if (installScriptStream == null)
                        {
                            Message.Text = "Embedded Script not found";
                            return;
                        }

                        var installScriptText = await new StreamReader(installScriptStream).ReadToEndAsync();
                        installScriptText = installScriptText.Replace("[SCRIPT_DIR]", tempFolder);
                        await ExecutePowerShellInProcess("install", installScriptText, logWriter);


                        // The temp folder is removed only on this success path and is left behind
                        // when an exception occurs.
                        Directory.Delete(tempFolder, true);

                        await FillUpMissingProgress();

                        Message.Text = $"Installation completed.";
                        await Task.Delay(1000);
                        SecondaryMessage.Text = "Starting eryph App...";

                        // This launches the installed app through the shell AppsFolder by its
                        // application identifier.
                        Process.Start("explorer.exe",
                            @"shell:AppsFolder\garrodexGmbH.eryphApp_bd9jfqpvxdg0r!App");
                        await TrackAsync("product_installation",
                            new Dictionary<string, string> { { "product", "eryph_app" }, { "version", packageVersion } });

                    }
                }
            }
            catch (InstallationErrorException e)
            {
                // The help page receives the HRESULT parsed from the script message. The value is
                // 0 when none was found and 100 for an unsupported OS build.
                Process.Start(new ProcessStartInfo($"https://help.example/app-errors/installation/?hresult={e.ScriptHResult}")
                    { UseShellExecute = true });
                // Closing releases the file before it is opened in the default viewer. Later
                // writes through this writer would throw.
                logWriter.Close();
                ShowLog(logFile);
                await TrackAsync("product_installation_failed",
                    new Dictionary<string, string>
                    {
                        { "product", "eryph_app" }, { "version", packageVersion }, { "hresult", $"{e.ScriptHResult}" },
                        { "message", e.Message }
                    });
            }
            catch (Exception e)
            {
                // For unexpected failures the full exception text, including the stack trace, is
                // written before the log is closed and shown.
                await logWriter.WriteLineAsync(e.ToString());
                logWriter.Close();
                ShowLog(logFile);
                await TrackAsync("product_installation_failed",
                    new Dictionary<string, string>
                         { { "product", "eryph_app" }, { "version", packageVersion }, { "message", e.Message } });
            }
            finally
            {
                // Every path, including the early returns, reaches this point. The window stays
                // open five seconds and then closes.
                await Task.Delay(5000);
                Close();
            }
        }


        /// <summary>
        /// The bar is stepped by 2 with random pauses of 0 to 90 ms until it reaches 100. Starting
        /// from 80, this takes 10 steps. The value is read back inside each Invoke, so the loop
        /// sees the bar's actual value after every step.
        /// </summary>
        private async Task FillUpMissingProgress()
        {
            if (Progress.Value < 100)
            {
                var currentProgress = Progress.Value;
                var random = new Random();
                while (currentProgress < 100)
                {
                    await Task.Delay(random.Next(10) * 10);

                    this.Dispatcher.Invoke(() =>
                    {
                        Progress.Value += 2;
                        currentProgress = Progress.Value;
                    });
                }
            }
        }

        private static string ParsePackageToVersion(string packagePath)
        {
            if (string.IsNullOrWhiteSpace(packagePath))
                return "Unknown";

            var packageNameSplit = Path.GetFileName(packagePath)?.Split('_');
            if (packageNameSplit is { Length: < 2 })
            {
                throw new Exception("Invalid package name");
            }

            var versionString = packageNameSplit?[1];

            if (versionString == null || !Version.TryParse(versionString, out var version))
                return "Unknown";

            return version.ToString();
        }

        private void ShowLog(string logFile)
        {
            Message.Text = "An error occurred. Check log for details.";
            // Passing the file to explorer.exe opens it in the application associated with its
            // extension.
            Process.Start("explorer.exe", logFile);
        }


        /// <summary>
        /// This flag is true while ExecutePowerShellInProcess runs a script.
        /// Progress_OnValueChanged reads it to decide when the bar becomes indeterminate.
        /// </summary>
        private bool _scriptRunning;

        /// <summary>
        /// The script runs in a separate PowerShell 5.1 process through an out-of-process runspace
        /// with an empty type table. Each stream's records are logged as they arrive, and
        /// successful output is returned as one line per object. Any failure goes through
        /// HandleError, which always throws, so a return means the script had no errors.
        /// </summary>
        private async Task<string> ExecutePowerShellInProcess(string name, string scriptText, StreamWriter logWriter)
        {
            _scriptRunning = true;

            try
            {
                using var powerShellProcessInstance = new PowerShellProcessInstance(new Version(5, 1), null, null, false);

                using var runspace = RunspaceFactory.CreateOutOfProcessRunspace(new TypeTable([]), powerShellProcessInstance);
                runspace.Open();

                using var powerShell = PowerShell.Create();
                powerShell.Runspace = runspace;
                powerShell.AddScript(scriptText);
                var buffer = new StringBuilder();

                await logWriter.WriteLineAsync($"Executing script: {name}");


                // The stream handlers fire on pipeline threads, so each one writes through
                // Dispatcher.Invoke to use the writer from the UI thread.
                powerShell.Streams.Error.DataAdded += (e, args) =>
                {
                    var errorRecord = powerShell.Streams.Error[args.Index];
                    Dispatcher.Invoke(() =>
                    {
                        logWriter.WriteLine($"ERROR: {errorRecord?.ToString()}");
                    });
                };

                powerShell.Streams.Information.DataAdded += (e, args) =>
                {
                    var informationRecord = powerShell.Streams.Information[args.Index];
                    Dispatcher.Invoke(() =>
                    {
                        logWriter.WriteLine($"INFO: {informationRecord.MessageData?.ToString()}");
                    });
                };

                powerShell.Streams.Verbose.DataAdded += (e, args) =>
                {
                    var verboseRecord = powerShell.Streams.Verbose[args.Index];

                    Dispatcher.Invoke(() =>
                    {
                        logWriter.WriteLine($"VERBOSE: {verboseRecord.Message}");
                    });
                };

                powerShell.Streams.Warning.DataAdded += (e, args) =>
                {
                    var warningRecord = powerShell.Streams.Warning[args.Index];
                    Dispatcher.Invoke(() =>
                    {
        logWriter.WriteLine($"WARN: {warningRecord?.ToString()}");
                    });
                };
                


                var random = new Random();
                // Records map onto the bar in three cases, checked in order. The first case covers
                // an unknown percent (-1) or a bar already past the reported percent: the bar
                // creeps by 0.25 to 0.45. The second covers a percent above 70: the bar is raised
                // to at least 70 and creeps by about 0.17 to 0.3. Otherwise the bar jumps to the
                // reported percent. For example, with the bar at 12 and a record of 40, the bar
                // jumps to 40; a later record of 30 then only adds 0.25 to 0.45.
                powerShell.Streams.Progress.DataAdded += (e, args) =>
                {
                    var progressRecord = powerShell.Streams.Progress[args.Index];
                    Dispatcher.Invoke(() =>
                    {

                        if (progressRecord.PercentComplete == -1 || Progress.Value > progressRecord.PercentComplete)
                        {
                            Progress.Value += random.Next(5, 10) / 20d;
                          logWriter.WriteLine($"PROGRESS: {Progress.Value} {progressRecord.PercentComplete} reported for {progressRecord.Activity}");
                        }
                        else if (progressRecord.PercentComplete > 70)
                        {
                            if (Progress.Value < 70)
                                Progress.Value = 70;

                            Progress.Value += random.Next(5, 10) / 30d;
                            logWriter.WriteLine($"PROGRESS: {Progress.Value} {progressRecord.PercentComplete} reported for {progressRecord.Activity}");
                        }
                        else
                        {
                            Progress.Value = progressRecord.PercentComplete;
                            logWriter.WriteLine($"PROGRESS: {Progress.Value} reported for {progressRecord.Activity}");
                        }
                    });
                };

                try
                {
                    // FromAsync wraps BeginInvoke and EndInvoke, so the UI thread is not blocked
                    // while the remote script runs.
                    var result = await Task.Factory.FromAsync(
                            powerShell.BeginInvoke(),
                            powerShell.EndInvoke);

                    foreach (var psObject in result)
                    {
                        // The log gets each output object without a line break, while the returned
                        // buffer gets one line per object.
                        await logWriter.WriteAsync(psObject.ToString());
                        buffer.AppendLine(psObject.ToString());
                    }
                }
                catch (RemoteException e)
                {
                    // A RemoteException from the remote pipeline goes to HandleError, which throws
                    // InstallationErrorException. The HadErrors check below is then skipped.
                    await HandleError(e.Message, logWriter);
                }

                if (powerShell.HadErrors)
                {
                    await HandleError(string.Join("\n",
                        powerShell.Streams.Error.Select(x => x.ToString())), logWriter);
                }
                else
                {
                    await logWriter.WriteLineAsync($"Script execution completed: {name}");
                }

                return buffer.ToString();
            }
            finally
            {
                _scriptRunning = false;
            }
        }

        /// <summary>
        /// This method always throws InstallationErrorException and never returns normally.
        /// </summary>
        private async Task HandleError(string message, StreamWriter logWriter)
        {
            var regexActivityId = new Regex("\\[ActivityId\\] ([0-9a-fA-F-]+)");
            var matches = regexActivityId.Matches(message);

            // AppX deployment errors carry an ActivityId, which is used to fetch the matching
            // deployment log into the installer log. If that nested script run fails, its own
            // HandleError throws, and that exception replaces this one.
            if (matches.Count > 0)
            {
                var activityId = matches[0].Groups[1].Value;
                await logWriter.WriteLineAsync($"ActivityId: {activityId}");

                var logResult = await ExecutePowerShellInProcess("read-appxlog",
                    $"Get-AppxLog -ActivityId {activityId} | Out-String", logWriter);
                await logWriter.WriteLineAsync(logResult);
            }

            var regex = new Regex(@"HRESULT: (0x[0-9a-fA-F]+)");
            var matchesHResult = regex.Matches(message);
            var scriptHResult = 0;
            if (matchesHResult.Count > 0)
            {
                try
                {
                    var result = matchesHResult[0].Groups[1].Value;
                    await logWriter.WriteLineAsync($"HRESULT: {result}");
                    // The "0x" prefix is dropped and the digits are parsed as hex into a signed
                    // int, so "0x80000001" becomes -2147483647. A value with more than eight
                    // digits overflows; the exception is only logged, and the HRESULT stays 0.
                    scriptHResult = int.Parse(result.Substring(2), NumberStyles.HexNumber);
                }
                catch (Exception e)
                {
                    await logWriter.WriteLineAsync(e.ToString());
                }
            }

            await logWriter.WriteLineAsync($"Script execution failed: {message}");
            throw new InstallationErrorException(scriptHResult, message);
        }

        /// <summary>
        /// All failures are swallowed, so tracking never changes the outcome of the install. The
        /// caller's dictionary is modified by adding the system details to it. A key already
        /// present makes Add throw, and then no event is sent. Values are escaped for JSON, but
        /// keys are inserted as they are, and each call sends a new random anonymousId.
        /// </summary>
        public async Task TrackAsync(string eventName, Dictionary<string, string> properties)
        {
            try
            {
                using var client = new HttpClient();

                foreach (var k in _systemInfo)
                {
                    properties.Add(k.Key, k.Value);
                }

                var jsonBody = $$"""
               {
                   "anonymousId": "{{Guid.NewGuid()}}",
                   "event": "{{eventName}}",
                   "properties": {
                      {{string.Join(",", properties.Select(kv => $"\"{kv.Key}\": \"{HttpUtility.JavaScriptStringEncode(kv.Value)}\""))}}
                   }
                   
               }
               """;

                using var request = new HttpRequestMessage();
                request.Method = HttpMethod.Post;
                request.RequestUri = new Uri(DataPlaneUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes($"{WriteKey}:"))
                );

                // Body
                request.Content = new StringContent(
                    jsonBody,
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                // ignored
            }

        }

        private readonly Dictionary<string, string> _systemInfo = new();

        /// <summary>
        /// Each value is a string. WMI lookups that fail store "Unknown" instead of throwing.
        /// </summary>
        private void GetSystemInfo()
        {
            _systemInfo.Add("os_version", System.Environment.OSVersion.VersionString);
            _systemInfo.Add("dotnet_version", System.Environment.Version.ToString());
            _systemInfo.Add("installer_version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _systemInfo.Add("os_name",GetWmiProperty("Win32_OperatingSystem","Caption"));
            _systemInfo.Add("os_arch", Environment.Is64BitOperatingSystem ? "x64" : "x86");
            _systemInfo.Add("os_build",GetWmiProperty("Win32_OperatingSystem","BuildNumber"));
            _systemInfo.Add("cpu", GetWmiProperty("Win32_Processor","Name"));
            _systemInfo.Add("cpu_count", System.Environment.ProcessorCount.ToString());
            _systemInfo.Add("ram", GetWmiProperty("Win32_ComputerSystem","TotalPhysicalMemory"));
            _systemInfo.Add("gpu",GetWmiProperty("Win32_VideoController","Name"));  //this is only the main gpu not all gpus
            _systemInfo.Add("screen_resolution", $"{SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}");
        }

        /// <summary>
        /// Only the first returned instance is read. Any failure, including no instances or a null
        /// property value, returns "Unknown".
        /// </summary>
        private static string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                string query = $"SELECT {propertyName} FROM {className}";
                using var searcher = new ManagementObjectSearcher(query);
                using var collection = searcher.Get();
                var results = collection.Cast<ManagementObject>();
                // Return the value of the specified property from the first instance.
                return results.First().Properties[propertyName].Value.ToString();

            }
            catch
            {
                // Return a default value in case of an error.
                return "Unknown";
            }
        }

        private void Progress_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // At 99 or above during a script, the bar shows the indeterminate animation instead of
            // appearing stuck. When FillUpMissingProgress changes the value after the flag is
            // cleared, the bar becomes determinate again.
            Progress.IsIndeterminate = Progress.Value >= 99 && _scriptRunning;
        }
    }
}
