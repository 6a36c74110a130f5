/*
 * Starts the uploader: it picks a base folder, creates the folders under it, and writes each
 * startup step to a dated startup log. A named mutex lets only one instance with a given name run.
 * The WebView2 runtime is looked up in the registry and beside the executable, and a silent
 * install is tried when nothing is found. It then builds the telemetry store, two loggers, the
 * WebView2 service and the batch worker, runs the worker until its task ends, and stops and
 * disposes them. Exit code 0 means a normal end or another running instance; 1 means install or
 * store creation failed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolreVio.GA.Uploader.Configuration;
using SolreVio.GA.Uploader.Services;

namespace SolreVio.GA.Uploader;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string gaBasePath;
        // A first argument that is not blank replaces the default folder under the user's local
        // application data, and every other path is built from this one.
        if (args.Length >= 1 && !string.IsNullOrWhiteSpace(args[0]))
        {
            gaBasePath = args[0];
        }
        else
        {
            gaBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolreVio GA Uploader", "GA");
        }
        // Database, logs and WebView2 cache all sit under the base folder, e.g. base\db\GAData.db
        // and base\logs.
        var dbPath = Path.Combine(gaBasePath, "db", "GAData.db");
        var logsDirectory = Path.Combine(gaBasePath, "logs");
        var webView2CachePath = Path.Combine(gaBasePath, "WebView2Cache");

        // Only the database's parent folder is created here; the database file itself is not
        // touched.
        SolreVio.GA.Uploader.Helpers.DirectoryHelper.EnsureParentDirectory(dbPath);
        Directory.CreateDirectory(logsDirectory);
        Directory.CreateDirectory(webView2CachePath);

        // The stamp is taken once, so all three log files of a run keep the start date even if the
        // run goes past midnight.
        var dateStamp = DateTime.Now.ToString("yyyy-MM-dd");
        var earlyLogPath = Path.Combine(logsDirectory, $"startup_{dateStamp}.log");
        // Startup lines are written straight to a file through the local helper because the
        // loggers don't exist yet; a failed write is ignored.
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Startup begin{Environment.NewLine}");

        // The mutex name is computed from the database path.
        var mutexName = Ga4Config.ComputeMutexName(dbPath);
        // With initiallyOwned true, createdNew comes back false when the named mutex already
        // exists, so this run logs and exits with 0; the using declaration keeps the handle open
        // until Main returns.
        using var mutex = new Mutex(true, mutexName, out var createdNew);
        if (!createdNew)
        {
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Another instance is already running{Environment.NewLine}");
            return 0;
        }

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Mutex acquired: {mutexName}{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Checking WebView2 Runtime...{Environment.NewLine}");
        // Null means none of the checks found a runtime.
        var webView2Status = CheckWebView2Runtime();
        if (webView2Status != null)
        {
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 Runtime found: {webView2Status}{Environment.NewLine}");
        }
        else
        {
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 Runtime NOT found - attempting to install...{Environment.NewLine}");
            // A false result ends startup with exit code 1.
            var installSuccess = await InstallWebView2Async(gaBasePath, earlyLogPath);
            if (!installSuccess)
            {
                await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Failed to install WebView2 Runtime{Environment.NewLine}");
                return 1;
            }
            // The runtime is checked again after a reported success; if it is still not found,
            // startup goes on and only logs that detection is pending.
            webView2Status = CheckWebView2Runtime();
            if (webView2Status != null)
            {
                await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 Runtime installed successfully: {webView2Status}{Environment.NewLine}");
            }
            else
            {
                await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installation completed (runtime detection pending, will verify during initialization){Environment.NewLine}");
            }
        }

        var ga4Config = new Ga4Config();
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Config loaded{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] GA base path: {gaBasePath}{Environment.NewLine}");
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DB path: {dbPath}{Environment.NewLine}");
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Logs path: {logsDirectory}{Environment.NewLine}");
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 cache path: {webView2CachePath}{Environment.NewLine}");

        // The error and activity logs also carry the date stamp, so each start date gets its own
        // files.
        var errorLogPath = Path.Combine(logsDirectory, $"error_{dateStamp}.log");
        var fileLogPath = Path.Combine(logsDirectory, $"uploader_{dateStamp}.log");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating services{Environment.NewLine}");

        Ga4TelemetryService telemetryService;
        try
        {
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating TelemetryService...{Environment.NewLine}");
            // Only this constructor is wrapped: its exception is logged with the stack trace and
            // ends the run with 1, while exceptions in the later steps leave Main unhandled.
            telemetryService = new Ga4TelemetryService(dbPath);
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] TelemetryService created, DB: {dbPath}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] TelemetryService FAILED: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}");
            return 1;
        }

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating ErrorLogger...{Environment.NewLine}");
        var errorLogger = new ErrorLogger(errorLogPath);

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating FileLogger...{Environment.NewLine}");
        var fileLogger = new FileLogger(fileLogPath);

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Loggers created{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating WebViewService...{Environment.NewLine}");
        // A navigation that gets no answer within 30 seconds counts as no response.
        var webViewService = new WebView2ReportService(ga4Config, fileLogger, webView2CachePath, 30, ga4Config.WebView2PoolSize);
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebViewService created, pool size: {ga4Config.WebView2PoolSize}{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Creating UploadWorker...{Environment.NewLine}");
        // The worker gets every service built above and shares one file logger with the WebView2
        // service.
        var uploadWorker = new BatchUploadWorker(telemetryService, errorLogger, ga4Config, fileLogger, webViewService);

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] All services created{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Initializing WebView2{Environment.NewLine}");
        // WebView2 is initialized before the worker starts, so the worker's first send finds it
        // ready.
        await webViewService.InitializeAsync();
        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 initialized{Environment.NewLine}");

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] All services started{Environment.NewLine}");
        uploadWorker.Start();

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Upload worker started{Environment.NewLine}");

        // Start has set the worker task, so this waits for the polling loop, which ends on its own
        // after enough empty polls.
        await uploadWorker.GetWorkerTask();

        // StopAsync runs before the disposals so no loop code is still writing to a logger whose
        // semaphore is gone; the loop has already ended here, so it only cancels and returns.
        await uploadWorker.StopAsync();
        telemetryService.Dispose();
        errorLogger.Dispose();
        fileLogger.Dispose();

        await AppendAllTextAsync(earlyLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Shutdown complete{Environment.NewLine}");
        return 0;
    }

    /// <summary>
    /// Each call opens the file, appends UTF-8 text and closes it again; any exception is swallowed
    /// so a logging failure never stops startup.
    /// </summary>
    private static async Task AppendAllTextAsync(string path, string contents)
    {
        try
        {
            using var writer = new StreamWriter(path, append: true, encoding: System.Text.Encoding.UTF8);
            await writer.WriteAsync(contents);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a label naming where a runtime was found, or null. Checks in order: a key in the
    /// 32-bit machine registry view, a second machine key, then that second key under the current
    /// user, each by a non-empty string value "pv"; then an EBWebView2 folder beside the
    /// executable; then WebView2Loader.dll beside it. The first hit wins, and any exception gives
    /// null.
    /// </summary>
    private static string? CheckWebView2Runtime()
    {
        try
        {
            using var fixedVersionKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            if (fixedVersionKey != null)
            {
                // A missing or non-string value becomes null through "as", and an empty string
                // counts as absent, so the search moves on to the next source.
                var version = fixedVersionKey.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(version))
                    return $"Fixed Version {version}";
            }

            using var systemInstalledKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}");
            if (systemInstalledKey != null)
            {
                var version = systemInstalledKey.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(version))
                    return $"System Installed {version}";
            }

            using var userInstalledKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}");
            if (userInstalledKey != null)
            {
                var version = userInstalledKey.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(version))
                    return $"User Installed {version}";
            }

            var runtimeFolder = Path.Combine(AppContext.BaseDirectory, "EBWebView2");
            if (Directory.Exists(runtimeFolder))
                return "Fixed Version (EBWebView2 folder found)";

            var dllPath = Path.Combine(AppContext.BaseDirectory, "WebView2Loader.dll");
            if (File.Exists(dllPath))
            {
                var runtimesPath = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x86", "native");
                var runtimesPathX64 = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native");
                var runtimesPathArm64 = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-arm64", "native");
                // The DLL alone isn't enough; at least one of the x86, x64 or arm64 native folders
                // must also exist.
                if (Directory.Exists(runtimesPath) || Directory.Exists(runtimesPathX64) || Directory.Exists(runtimesPathArm64))
                    return "Fixed Version (runtimes folder found)";
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Returns true when the installer exits with code 0 within five minutes, or when an installer
    /// process is already running; returns false, with a log line, when the setup file is missing,
    /// on a non-zero exit, on timeout or on any exception.
    /// </summary>
    private static async Task<bool> InstallWebView2Async(string gaBasePath, string logPath)
    {
        try
        {
            if (IsWebView2InstallerRunning())
            {
                await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installer is already running, waiting...{Environment.NewLine}");
                // Waits a fixed 30 seconds for the installer that is already running and reports
                // success; Main checks the runtime again afterwards.
                await Task.Delay(TimeSpan.FromSeconds(30));
                return true;
            }

            // The setup file is looked for first in the base folder, then beside the executable;
            // when neither exists the log names the second path.
            var setupPath = Path.Combine(gaBasePath, "MicrosoftEdgeWebview2Setup.exe");
            if (!File.Exists(setupPath))
            {
                setupPath = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
            }

            if (!File.Exists(setupPath))
            {
                await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 setup executable not found at: {setupPath}{Environment.NewLine}");
                return false;
            }

            await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Starting WebView2 installer: {setupPath}{Environment.NewLine}");

            using var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = setupPath;
            // The installer runs directly, without a shell or a window, with the silent install
            // arguments.
            process.StartInfo.Arguments = "/silent /install";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            process.Start();
            await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installer started, waiting for completion...{Environment.NewLine}");

            var timeout = TimeSpan.FromMinutes(5);
            // WaitForExit blocks, so it runs on a pool thread; five minutes is 300000 ms. ExitCode
            // is read only when the process exited in time, because reading it earlier throws.
            var result = await Task.Run(() => process.WaitForExit((int)timeout.TotalMilliseconds));

            if (result)
            {
                await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installer finished with exit code: {process.ExitCode}{Environment.NewLine}");
                return process.ExitCode == 0;
            }
            else
            {
                await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installer timeout after {timeout.TotalMinutes} minutes{Environment.NewLine}");
                return false;
            }
        }
        catch (Exception ex)
        {
            await AppendAllTextAsync(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 installation failed with exception: {ex.Message}{Environment.NewLine}");
            return false;
        }
    }

    private static bool IsWebView2InstallerRunning()
    {
        try
        {
            // The name is given without the .exe extension; an error while listing processes
            // counts as not running.
            var processes = System.Diagnostics.Process.GetProcessesByName("MicrosoftEdgeWebview2Setup");
            return processes.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
