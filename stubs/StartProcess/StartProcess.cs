// Stand-in for the maker's StartProcess.exe, which can't be had here, written from its caller:
// arguments [limit] "command line" ...; each command line runs through /bin/sh -c, at most limit
// at once (all at once without a limit), its output going to this program's own. Exits with 9000
// when every job exited 0, else with 9001, after a line for each job that failed.
namespace StartProcess
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    class StartProcess
    {
        static int Main(string[] args)
        {
            int limit = 0;
            bool limited = args.Length > 0 && int.TryParse(args[0], out limit);
            string[] commandLines = limited ? args.Skip(1).ToArray() : args;
            SemaphoreSlim slots = new SemaphoreSlim(limited ? limit : commandLines.Length);
            int failures = 0;
            Thread[] jobs = commandLines.Select(commandLine => new Thread(() =>
            {
                slots.Wait();
                // The command line goes to the shell in single quotes, each quote in it escaped.
                Process job = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + commandLine.Replace("'", "'\\''") + "'") { UseShellExecute = false });
                job.WaitForExit();
                slots.Release();
                if (job.ExitCode != 0)
                {
                    Console.WriteLine("Job \"{0}\" failed with exit code {1}", commandLine, job.ExitCode);
                    Interlocked.Increment(ref failures);
                }
            })).ToArray();
            Array.ForEach(jobs, job => job.Start());
            Array.ForEach(jobs, job => job.Join());
            return failures == 0 ? 9000 : 9001;
        }
    }
}
