using System.IO.Pipes;

namespace Evrilia.Windows;

/// <summary>The pipe between the launcher and the elevated flash helper it starts.</summary>
public static class FlashPipe
{
    /// <summary>The launcher's end: one client, both ways, created before the helper starts. It is not
    /// CurrentUserOnly: a helper elevated with an administrator's credentials runs as that account,
    /// and the default pipe security lets administrators in.</summary>
    public static NamedPipeServerStream CreateServer(string name) =>
        new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);

    /// <summary>The helper's end; the launcher checks the process id of whoever connects.</summary>
    public static NamedPipeClientStream Connect(string name, TimeSpan timeout)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            client.Connect(timeout);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
