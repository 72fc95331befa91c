/*
 * Reads the jobs of one job group from an Oracle schema and joins their command lines into a
 * single argument string. It hands that string to StartProcess.exe, found beside this executable,
 * and turns the outcome into the process exit code. Main builds the instance from the arguments,
 * calls CreateTables so the three queue tables exist, then calls Process, which runs the query,
 * starts the helper and blocks in WaitForCompletion. The helper's Exited handler runs on another
 * thread and sets succeeded and then currentStatus, which the polling loop watches. Once-only
 * queue rows are deleted only after a successful run.
 */
namespace QuavoVel
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    using ElredorEPLibrary;

    using Oracle.ManagedDataAccess.Client;

    class ProcessAdhocBatch
    {
        /// <summary>
        /// Tracks the helper process: IN_PROGRESS is set just before it starts, and COMPLETED is
        /// set only by the Exited handler.
        /// </summary>
        enum ProcessStatus
        {
            NOT_STARTED,
            IN_PROGRESS,
            COMPLETED
        }

        /// <summary>
        /// These values become the program's exit code; only REQUEST_COMPLETED, 9000, means
        /// success. Its low byte is also what the helper's exit code is checked against.
        /// </summary>
        enum ReturnCode
        {
            ARGUMENT_MISSING = -9002,
            CANNOT_COMPLETE = -9001,
            REQUEST_COMPLETED = 9000,
            REQUEST_FAILED = 9001
        }

        /// <summary>
        /// Static so that Main can still print the group after the instance fails; it stays empty
        /// if the constructor throws before reading the third argument.
        /// </summary>
        private static string jobGroup = string.Empty;

        private bool succeeded = false;

        /// <summary>
        /// -1 means no concurrency count was given, and Process then leaves the count prefix off
        /// the helper's arguments.
        /// </summary>
        private readonly int numConcurrentProcs = -1;

        private readonly string configurationPath = string.Empty;

        private readonly string dataSource = string.Empty;

        private readonly string login = string.Empty;

        /// <summary>
        /// Volatile because the Exited handler writes it on another thread while WaitForCompletion
        /// polls it.
        /// </summary>
        private volatile ProcessStatus currentStatus = ProcessStatus.NOT_STARTED;

        static int Main(string[] args)
        {
            int exitcode = (int) ReturnCode.CANNOT_COMPLETE;
            ProcessAdhocBatch processor;

            // The job group is the third argument, so fewer than three skips all work and prints
            // the usage line.
            if (args.Length < 3)
            {
                exitcode = (int) ReturnCode.ARGUMENT_MISSING;
            }
            else
            {
                try
                {
                    processor = new ProcessAdhocBatch(args);
                    processor.CreateTables();
                    exitcode = processor.Process();
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.Message);
                    exitcode = (int) ReturnCode.CANNOT_COMPLETE;
                }
            }

            // Any exception from the constructor, CreateTables or Process has already become
            // CANNOT_COMPLETE here. The message names jobGroup, which may still be empty.
            switch (exitcode)
            {
                case (int) ReturnCode.ARGUMENT_MISSING:
                    Console.WriteLine("Usage: [user] [data source] [job group] [num concurrent processes]");
                    break;

                case (int) ReturnCode.CANNOT_COMPLETE:
                    Console.WriteLine(string.Format("Cannot complete request for Job Group {0}", jobGroup));
                    break;

                case (int) ReturnCode.REQUEST_FAILED:
                    Console.WriteLine(string.Format("One or more jobs within Job Group {0} failed", jobGroup));
                    break;

                // Reached for REQUEST_COMPLETED, which includes a group that has no jobs.
                default:
                    Console.WriteLine(string.Format("Processing of Job Group {0} completed successfully", jobGroup));
                    break;
            }

            return exitcode;
        }

        private ProcessAdhocBatch(string[] args)
        {
            this.login = args[0].Trim();
            this.dataSource = args[1].Trim();
            jobGroup = args[2].Trim();

            // A fourth argument is read only when exactly four are given, so any extra arguments
            // leave the count at -1. A value that does not parse as a 16-bit integer throws and
            // ends in CANNOT_COMPLETE.
            if (args.Length == 4)
            {
                this.numConcurrentProcs = Convert.ToInt16(args[3].Trim());
            }

            // The configuration file is looked up in the directory of the running executable, not
            // the working directory.
            string processPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
            this.configurationPath = processPath + "\\EPBatchFacility.xml";
        }

        private void CreateTables()
        {
            ConfigurationManager configurationSetup = ConfigurationManager.Instance;
            configurationSetup.Initialize(this.configurationPath);

            // The password is looked up with the login as both arguments and then placed in the
            // connection string.
            var password = configurationSetup.PasswordForKey(this.login, this.login);
            string connectionString = string.Format("Data Source={0};User ID={1};Password={2}", this.dataSource, this.login, password);
            OracleConnection dbConnection = new OracleConnection(connectionString);
            // Errors here are only printed, so Main still calls Process, which fails on its own if
            // the tables are missing.
            try
            {
                dbConnection.Open();
                CreateTable(dbConnection, "CREATE TABLE ADHOC_BATCH_QUEUE (JOB_GROUP VARCHAR2(32) NOT NULL)", "ADHOC_BATCH_QUEUE");
                CreateTable(
                    dbConnection,
                    "CREATE TABLE ADHOC_QUEUE_JOBS (JOB_GROUP VARCHAR2(32) NOT NULL, JOB_NAME VARCHAR2(32) NOT NULL, ONCE_ONLY NUMBER(1) NOT NULL)",
                    "ADHOC_QUEUE_JOBS");
                CreateTable(dbConnection, "CREATE TABLE ADHOC_BATCH_JOB (JOB_NAME VARCHAR2(32) NOT NULL, COMMAND_LINE VARCHAR2(2000) NOT NULL)", "ADHOC_BATCH_JOB");
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
            finally
            {
                dbConnection.Close();
            }
        }

        private static void CreateTable(OracleConnection dbConnection, string commandText, string tableName)
        {
            var dbCommand = dbConnection.CreateCommand();
            // USER_TABLES holds the names of the connected user's tables. The check matches the
            // exact name, so callers pass upper-case names, as Oracle stores unquoted identifiers.
            dbCommand.CommandText = string.Format("SELECT COUNT(*) FROM USER_TABLES WHERE TABLE_NAME = '{0}'", tableName);

            object count = dbCommand.ExecuteScalar();
            // The CREATE runs only when the count is zero, so repeated runs leave existing tables
            // and their rows alone.
            if (count != null)
            {
                if (Convert.ToInt32(count) == 0)
                {
                    dbCommand.CommandText = commandText;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        private int Process()
        {
            int exitcode = (int) ReturnCode.CANNOT_COMPLETE;
            ConfigurationManager configurationSetup = ConfigurationManager.Instance;
            configurationSetup.Initialize(this.configurationPath);

            var password = configurationSetup.PasswordForKey(this.login, this.login);
            string connectionString = string.Format("Data Source={0};User ID={1};Password={2}", this.dataSource, this.login, password);
            OracleConnection dbConnection = new OracleConnection(connectionString);

            try
            {
                dbConnection.Open();
                OracleCommand dbCommand = dbConnection.CreateCommand();
                // Each queue row of the group is paired by JOB_NAME with its job definition,
                // giving one command line per queued job.
                dbCommand.CommandText =
                    "SELECT A.COMMAND_LINE, B. ONCE_ONLY FROM ADHOC_BATCH_JOB A, ADHOC_QUEUE_JOBS B WHERE A.JOB_NAME = B.JOB_NAME AND B.JOB_GROUP = :jobGroup";
                dbCommand.Parameters.Add(new OracleParameter("jobGroup", jobGroup));
                OracleDataReader reader = dbCommand.ExecuteReader();
                StringBuilder stringBuilder = new StringBuilder();
                int jobCount = 0;

                // Example: a count of 3 and jobs a and b give the argument string 3, then two
                // spaces, then "a" "b" with each command line wrapped in double quotes.
                if (this.numConcurrentProcs > 0)
                {
                    stringBuilder.Append(this.numConcurrentProcs);
                    stringBuilder.Append(" ");
                }

                while (reader.Read())
                {
                    stringBuilder.Append(" \"");
                    stringBuilder.Append(reader["COMMAND_LINE"].ToString());
                    stringBuilder.Append("\"");
                    jobCount++;
                }

                // A group with no jobs counts as success, so the helper is not started and no rows
                // are deleted.
                if (jobCount == 0)
                {
                    Console.WriteLine("No Jobs were found for Job Group " + jobGroup);
                    exitcode = (int) ReturnCode.REQUEST_COMPLETED;
                }
                else
                {
                    Process process = new Process();
                    string processPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
                    process.StartInfo.FileName = processPath + "\\StartProcess.exe";
                    process.StartInfo.Arguments = stringBuilder.ToString();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    // Output is redirected and read asynchronously, and each line is passed on to
                    // this console by process_OutputDataReceived.
                    process.StartInfo.RedirectStandardOutput = true;
                    process.EnableRaisingEvents = true;
                    process.Exited += this.process_Exited;
                    process.OutputDataReceived += this.process_OutputDataReceived;
                    // The status is set before Start so that an early Exited event cannot be
                    // overwritten by IN_PROGRESS afterwards.
                    this.currentStatus = ProcessStatus.IN_PROGRESS;
                    process.Start();
                    process.BeginOutputReadLine();
                    exitcode = this.WaitForCompletion();
                    if (exitcode == (int) ReturnCode.REQUEST_COMPLETED)
                    {
                        // The command still holds the jobGroup parameter added for the SELECT,
                        // which fills :jobGroup here. Rows marked once-only are removed so that
                        // later runs of the group skip them.
                        dbCommand.CommandText = "DELETE FROM ADHOC_QUEUE_JOBS WHERE ONCE_ONLY = '1' AND JOB_GROUP = :jobGroup";
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                exitcode = (int) ReturnCode.CANNOT_COMPLETE;
            }
            finally
            {
                dbConnection.Close();
            }

            return exitcode;
        }

        private int WaitForCompletion()
        {
            int exitcode = (int) ReturnCode.REQUEST_FAILED;
            // Polls every 5 seconds, so the return can lag the helper's exit by up to that much.
            // There is no timeout: the wait lasts as long as the helper runs.
            while (this.currentStatus == ProcessStatus.IN_PROGRESS)
            {
                Thread.Sleep(5000);
            }

            if (this.succeeded)
            {
                exitcode = (int) ReturnCode.REQUEST_COMPLETED;
            }

            return exitcode;
        }

        private void process_Exited(object sender, EventArgs e)
        {
            this.succeeded = false;
            // Only a helper exit code of 9000 counts as success; any other code leaves the run
            // marked failed. Linux hands on only an exit code's low byte, so the low bytes are
            // compared. The status is set last, so WaitForCompletion reads the result only once
            // it is known.
            if (((sender as Process).ExitCode & 0xFF) == ((int) ReturnCode.REQUEST_COMPLETED & 0xFF))
            {
                this.succeeded = true;
            }

            this.currentStatus = ProcessStatus.COMPLETED;
        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null or empty data, which includes the call made when the output stream closes, is
            // not printed.
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine(e.Data);
            }
        }
    }
}
