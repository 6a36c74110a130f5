/*
 * Starts the built uploader as a separate dotnet process, passing a temporary BASE folder as its
 * argument, waits for it to exit and reads its single startup log from BASE/logs. Each test sets
 * up one condition, either queued rows, a held mutex, a database that cannot be opened or a
 * failing setup program, then checks the exit code and the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolreVio.GA.Uploader.Configuration;
using Xunit;

namespace SolreVio.GA.Uploader.Tests
{
    /// <summary>
    /// The built program run as a process, as a user starts it, with BASE in a temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _basePath = Directory.CreateTempSubdirectory("uploader-base-").FullName;

        private string DbPath => Path.Combine(_basePath, "db", "GAData.db");

        private (int ExitCode, string StartupLog) RunProgram(string collectUrl)
        {
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolreVio.GA.Uploader.dll"));
            startInfo.ArgumentList.Add(_basePath);
            // Ga4Config reads this variable when it is created, so the child process posts to the
            // test's URL.
            startInfo.Environment["GA4_COLLECT_URL"] = collectUrl;
            using var process = Process.Start(startInfo)!;
            // A run that has not exited within 60 s has its whole process tree killed, and the
            // test fails.
            if (!process.WaitForExit(60_000))
            {
                process.Kill(true);
                throw new TimeoutException("The uploader did not stop by itself");
            }
            // Single throws when the run wrote no startup log or more than one.
            var startupLog = Directory.GetFiles(Path.Combine(_basePath, "logs"), "startup_*.log").Single();
            return (process.ExitCode, File.ReadAllText(startupLog));
        }

        [Fact]
        public void QueuedRowsAreSentAndTheProgramStopsByItself()
        {
            using var collect = TestQueue.StartCollect(out var collectUrl);
            // The db subfolder must exist before TestQueue.Add creates the database file in it.
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            TestQueue.Add(DbPath, ("v=2&tid=G-TEST&en=page_view", 0), ("v=2&tid=G-TEST&en=scroll", 0));

            var (exitCode, startupLog) = RunProgram(collectUrl);

            Assert.Equal(0, exitCode);
            Assert.Empty(TestQueue.Ids(DbPath));
            Assert.Equal(2, collect.Hits.Count);
            Assert.EndsWith($"Shutdown complete{Environment.NewLine}", startupLog);
        }

        [Fact]
        public void StartWhileTheDatabaseMutexIsHeldStopsQuietly()
        {
            // The name is a hash of the full database path, so a program started on the same BASE
            // is expected to find it held; createdNew shows that this test holds it first.
            using var mutex = new Mutex(true, Ga4Config.ComputeMutexName(DbPath), out var createdNew);
            Assert.True(createdNew);

            var (exitCode, startupLog) = RunProgram(TestQueue.ClosedCollectUrl());

            Assert.Equal(0, exitCode);
            Assert.Contains("Another instance is already running", startupLog);
        }

        [Fact]
        public void DatabaseThatCannotBeOpenedFailsStartup()
        {
            // A directory at the database path cannot be opened as a file, so the queue service
            // constructor throws.
            Directory.CreateDirectory(DbPath);

            var (exitCode, startupLog) = RunProgram(TestQueue.ClosedCollectUrl());

            Assert.Equal(1, exitCode);
            Assert.Contains("TelemetryService FAILED", startupLog);
        }

        [Fact]
        public void FailingSetupProgramInBaseStopsStartup()
        {
            var setupPath = Path.Combine(_basePath, "MicrosoftEdgeWebview2Setup.exe");
            // A shell script that exits with 1; the execute bit set on the next line lets the
            // program start it.
            File.WriteAllText(setupPath, "#!/bin/sh\nexit 1\n");
            File.SetUnixFileMode(setupPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var (exitCode, startupLog) = RunProgram(TestQueue.ClosedCollectUrl());

            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to install WebView2 Runtime", startupLog);
        }

        public void Dispose()
        {
            Directory.Delete(_basePath, true);
        }
    }
}
