using System.IO.Pipes;
using BelraFen.Core.Probe;
using BelraFen.Core.Protocol;

namespace BelraFen.Host;

/// <summary>
/// The probe as the person at the terminal runs it: it starts the worker through a one-off task,
/// hands it the account over the worker's pipe, and echoes what the worker reports.
/// </summary>
internal static class ProbeParent
{
    /// <summary>How long the worker's task gets to start listening.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromMinutes(1);

    public static int Run(Machine machine, string account, string password, TextWriter output)
    {
        // One nonce names the pipe, the task and the worker's report file for this run, so probes
        // run side by side never share them. The "N" form has no hyphens.
        var nonce = Guid.NewGuid().ToString("N");
        var pipeName = ProbeRelay.PipeName(nonce);
        var task = ProbeTask.Name(nonce);
        try
        {
            // The worker is this same executable, started by the task.
            machine.StartTask(task, ProbeTask.Xml(Environment.ProcessPath!, ProbeTask.WorkerArguments(pipeName, task)));
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            // Waits up to ConnectWait for the worker to open its pipe; running out throws
            // TimeoutException, which the filter below catches.
            pipe.Connect(ConnectWait);
            return Converse(pipe, account, password, output);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or TimeoutException or UnauthorizedAccessException)
        {
            // Only the listed exceptions become this message and exit code 1; any other one
            // propagates, and the task is still deleted.
            output.WriteLine("The probe could not reach its worker: " + error.Message);
            return 1;
        }
        finally
        {
            // Runs on every path, including success, so no one-off task outlives the probe.
            machine.DeleteTask(task);
        }
    }

    /// <summary>
    /// Sends the start, then echoes the worker's progress until its report arrives.
    /// </summary>
    /// <returns>0 when the probe passed, 1 otherwise.</returns>
    public static int Converse(Stream pipe, string account, string password, TextWriter output)
    {
        // The start must go first: the worker reads exactly one line before it runs any step.
        pipe.Write(LineAccumulator.Encode(ProbeRelay.EncodeStart(account, password)));
        pipe.Flush();

        var lines = new LineAccumulator();
        var buffer = new byte[4096];
        try
        {
            int read;
            // Read returns 0 once the worker closes its pipe, which ends the loop without a
            // report.
            while ((read = pipe.Read(buffer)) > 0)
            {
                // A message can be split across reads or share one, so bytes are joined into whole
                // lines first.
                foreach (var line in lines.Push(buffer.AsSpan(0, read)))
                {
                    // Any other message kind passes without output.
                    switch (ProbeRelay.ParseWorkerMessage(line))
                    {
                        case ProbeRelay.Progress progress:
                            output.WriteLine(progress.Text);
                            break;
                        case ProbeRelay.Done done:
                            output.WriteLine();
                            output.Write(done.Report);
                            output.WriteLine("The report was written to " + done.ReportPath);
                            // Done ends the conversation; any lines after it are not read.
                            return done.Passed ? 0 : 1;
                    }
                }
            }
        }
        catch (ProbeRelay.MalformedException error)
        {
            output.WriteLine("The probe's worker sent a message this probe cannot read: " + error.Message);
            return 1;
        }

        output.WriteLine("The probe's worker closed its pipe before it finished.");
        return 1;
    }
}
