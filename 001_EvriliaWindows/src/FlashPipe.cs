using System.IO.Pipes;

namespace Evrilia.Windows;

/// <summary>The pipe between the launcher and the elevated flash helper it starts.</summary>
public static class FlashPipe
{
    /// <summary>The launcher's end: one client, both ways, created before the helper starts.</summary>
    public static NamedPipeServerStream CreateServer(string name) =>
        new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>The helper's end. The elevated helper's token is owned by Administrators, not the
    /// user, so it cannot ask for CurrentUserOnly; the launcher checks its process id instead.</summary>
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
