using System.IO.Pipes;
using BelraFen.Core.Abstractions;
using BelraFen.Core.Dispatch;
using BelraFen.Core.Protocol;
using BelraFen.Core.Security;

namespace BelraFen.Host;

/// <summary>
/// The control pipe: one connection at a time, one JSON request a line in, one JSON response a
/// line out, every request handed to the one dispatcher.
/// </summary>
/// <remarks>
/// Who may give orders is decided before anything is read: a client the identity check refuses is
/// closed unanswered, so it learns nothing of the protocol.
/// </remarks>
internal sealed class ControlPipeServer(Machine machine, Dispatcher dispatcher, string agentServiceName, ISystemLog log)
{
    private const int ReadBytes = 4096;

    /// <summary>Serves connections one after another until <paramref name="stop"/> is cancelled.</summary>
    public void Serve(CancellationToken stop)
    {
        log.Log("info", $"serving the control pipe {ProtocolVersion.ControlPipeName} for {agentServiceName}");
        while (!stop.IsCancellationRequested)
        {
            using var pipe = machine.ListenControlPipe(agentServiceName);
            try
            {
                pipe.WaitForConnectionAsync(stop).GetAwaiter().GetResult();
                var client = machine.ClientOf(pipe);
                if (!ClientIdentity.IsAcceptable(client, agentServiceName))
                {
                    log.Log("warn", $"closed a control-pipe client (pid {client.ProcessId}) that is neither {agentServiceName}, SYSTEM nor an administrator");
                    pipe.Disconnect();
                    continue;
                }
                Converse(pipe, stop);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException error)
            {
                log.Log("warn", $"control-pipe connection ended: {error.Message}");
            }
        }
    }

    private void Converse(NamedPipeServerStream pipe, CancellationToken stop)
    {
        var lines = new LineAccumulator();
        var buffer = new byte[ReadBytes];
        while (true)
        {
            var read = pipe.ReadAsync(buffer, stop).AsTask().GetAwaiter().GetResult();
            if (read == 0)
            {
                return;
            }

            IEnumerable<string> complete;
            try
            {
                complete = lines.Push(buffer.AsSpan(0, read));
            }
            catch (LineAccumulator.LineTooLongException error)
            {
                log.Log("warn", $"closed a control-pipe connection: a line passed {LineAccumulator.MaxLineBytes} bytes ({error.Seen} arrived without a newline)");
                pipe.Disconnect();
                return;
            }

            foreach (var line in complete)
            {
                Response response;
                try
                {
                    response = dispatcher.Handle(MessageCodec.ParseRequest(line));
                }
                catch (MessageCodec.MalformedException error)
                {
                    response = Response.Fail("", null, "malformed_request", error.Message);
                }
                pipe.Write(LineAccumulator.Encode(MessageCodec.Encode(response)));
                pipe.Flush();
            }
        }
    }
}
