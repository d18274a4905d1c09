/*
 * Acts as the service client against a real named pipe: each Send connects, writes UTF-8 text and
 * closes on dispose, which ends the watcher's read of that message.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace NorsaVio.Tests;

public class AlertWatcherTests
{
    private static void Send(string text, int timeoutMs = 5000)
    {
        using var client = new NamedPipeClientStream(".", AlertWatcher.PipeName, PipeDirection.Out);
        client.Connect(timeoutMs);
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        client.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void DeliversEachServiceSignalUntilDisposed()
    {
        var received = new BlockingCollection<string>();
        var watcher = new AlertWatcher(received.Add);

        Send("anydesk (AnyDesk.exe)");
        Assert.True(received.TryTake(out string? first, 5000));
        Assert.Equal("anydesk (AnyDesk.exe)", first);

        // Whitespace-only text trims to empty and is not passed on, so the next item taken is the
        // trimmed second message.
        Send("   ");
        Send(" teamviewer (TeamViewer.exe)\n");
        Assert.True(received.TryTake(out string? second, 5000));
        Assert.Equal("teamviewer (TeamViewer.exe)", second);

        watcher.Dispose();
        // Once Dispose has closed the server, nothing listens on the pipe, so Connect gives up
        // after 500 ms.
        Assert.Throws<TimeoutException>(() => Send("rustdesk", 500));
    }
}
