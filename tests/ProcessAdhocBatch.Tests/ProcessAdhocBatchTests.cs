/*
 * Runs ProcessAdhocBatch.exe under mono as a child process in a fresh temporary folder for each
 * test, passing user, data source, job group and an optional limit, then checks its output, its
 * exit code and the SQLite database it leaves behind. Queue seeds jobs by letting the program
 * create the database first and then inserting rows directly, and Query reads single values back.
 * Exit codes are compared masked to their low byte, because only eight bits of a process exit
 * status are reported.
 */
namespace QuavoVel.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    using Mono.Data.Sqlite;

    using Xunit;

    /// <summary>
    /// Starts ProcessAdhocBatch.exe as its users do, on a database of each test's own.
    /// </summary>
    public class ProcessAdhocBatchTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own GUID-named folder, because xUnit builds a new instance for every
        /// test, so no test sees another's database or log.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProcessAdhocBatchTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes any files the jobs wrote.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void NewDatabaseGetsTheTablesAndAnEmptyGroupSucceeds()
        {
            // The second run meets the tables the first one created and must still succeed.
            for (int run = 0; run < 2; run++)
            {
                var (output, exitCode) = this.Run("adhoc", "adhoc.db", "NIGHTLY");
                Assert.Contains("No Jobs were found for Job Group NIGHTLY", output);
                Assert.Contains("Processing of Job Group NIGHTLY completed successfully", output);
                // 9000 & 0xFF is 40, the low byte reported for exit code 9000.
                Assert.Equal(9000 & 0xFF, exitCode);
            }

            // Sorted, space-joined names, so exactly these three tables must exist.
            Assert.Equal(
                "ADHOC_BATCH_JOB ADHOC_BATCH_QUEUE ADHOC_QUEUE_JOBS",
                this.Query("SELECT group_concat(name, ' ') FROM (SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name)"));
        }

        /// <summary>
        /// Passing only two arguments gives the usage text and -9002, low byte 214; a non-numeric
        /// limit, or the user nobody, gives -9001, low byte 215.
        /// </summary>
        [Theory]
        [InlineData("Usage: [user] [data source] [job group] [num concurrent processes]", -9002, "adhoc", "adhoc.db")]
        [InlineData("Cannot complete request for Job Group NIGHTLY", -9001, "adhoc", "adhoc.db", "NIGHTLY", "two")]
        [InlineData("Cannot complete request for Job Group NIGHTLY", -9001, "nobody", "adhoc.db", "NIGHTLY")]
        public void BadRequestsAreRefused(string message, int code, params string[] args)
        {
            var (output, exitCode) = this.Run(args);
            Assert.Contains(message, output);
            Assert.Equal(code & 0xFF, exitCode);
        }

        [Fact]
        public void GroupJobsRunAndOnceOnlyJobsAreCleared()
        {
            this.Queue("once", "echo alpha", 1);
            this.Queue("always", "echo beta", 0);
            var (output, exitCode) = this.Run("adhoc", "adhoc.db", "NIGHTLY");
            Assert.Contains("alpha", output);
            Assert.Contains("beta", output);
            Assert.Contains("Processing of Job Group NIGHTLY completed successfully", output);
            Assert.Equal(9000 & 0xFF, exitCode);
            // Job once was marked once-only and always was not, so after a successful run only
            // always stays queued.
            Assert.Equal("always", this.Query("SELECT group_concat(JOB_NAME) FROM ADHOC_QUEUE_JOBS"));
        }

        [Fact]
        public void FailedJobKeepsTheOnceOnlyJobs()
        {
            this.Queue("fails", "exit 3", 1);
            var (output, exitCode) = this.Run("adhoc", "adhoc.db", "NIGHTLY");
            Assert.Contains("One or more jobs within Job Group NIGHTLY failed", output);
            Assert.Equal(9001 & 0xFF, exitCode);
            // A failed run leaves the once-only row in place.
            Assert.Equal("fails", this.Query("SELECT group_concat(JOB_NAME) FROM ADHOC_QUEUE_JOBS"));
        }

        [Fact]
        public void LimitReachesTheHelper()
        {
            // Both jobs append start, sleep a second and then append end, so with limit 1 the log
            // must read start, end, start, end.
            this.Queue("first", "echo start >> log; sleep 1; echo end >> log", 0);
            this.Queue("second", "echo start >> log; sleep 1; echo end >> log", 0);
            this.Run("adhoc", "adhoc.db", "NIGHTLY", "1");
            Assert.Equal(new[] { "start", "end", "start", "end" }, File.ReadAllLines(Path.Combine(this.folder, "log")));
        }

        private (string, int) Run(params string[] args)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProcessAdhocBatch.exe");
            // Arguments are joined with spaces and not quoted, so none of them may contain a
            // space.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args));
            // MONO_IOMAP=all makes mono ignore case and path separator differences in file names.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The relative data source adhoc.db and the jobs' log file both resolve inside the
            // test folder.
            start.WorkingDirectory = this.folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reading all output before waiting keeps a full pipe from stalling the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        private void Queue(string jobName, string commandLine, int onceOnly)
        {
            if (!File.Exists(Path.Combine(this.folder, "adhoc.db")))
            {
                // A run for group NONE, which has no queued jobs, makes the program create its
                // tables first.
                this.Run("adhoc", "adhoc.db", "NONE");
            }

            // The inserts rely on column order: job name and command line, then group, job name
            // and once-only flag.
            this.Query("INSERT INTO ADHOC_BATCH_JOB VALUES (@p0, @p1)", jobName, commandLine);
            this.Query("INSERT INTO ADHOC_QUEUE_JOBS VALUES ('NIGHTLY', @p0, @p1)", jobName, onceOnly);
        }

        private object Query(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(this.folder, "adhoc.db")))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                for (int index = 0; index < values.Length; index++)
                {
                    // Values bind by position to @p0, @p1 and so on.
                    command.Parameters.AddWithValue("@p" + index, values[index]);
                }

                // Only the first column of the first row comes back.
                return command.ExecuteScalar();
            }
        }
    }
}
