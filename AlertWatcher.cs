using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorsaVio
{
    /// <summary>
    /// Receives the NorsaVio Service's signal that it closed remote tools: the service connects
    /// to the pipe, writes the blocked tools' text in UTF-8 and closes.
    /// </summary>
    public sealed class AlertWatcher : IDisposable
    {
        public const string PipeName = "NorsaVio.Alerts";

        private readonly Action<string> _onBlocked;
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _listening;

        public AlertWatcher(Action<string> onBlocked)
        {
            _onBlocked = onBlocked;
            _listening = Task.Run(ListenAsync);
        }

        /// <summary>
        /// One server instance serves every message; it disconnects after each and waits again.
        /// Any failure other than Dispose is logged and ends the listening.
        /// </summary>
        private async Task ListenAsync()
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                while (true)
                {
                    await server.WaitForConnectionAsync(_cts.Token);

                    string text;
                    using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true))
                    {
                        text = (await reader.ReadToEndAsync(_cts.Token)).Trim();
                    }

                    server.Disconnect();

                    if (text.Length > 0)
                        _onBlocked(text);
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                EventLogger.Write("AlertWatcher stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits a short while for the pipe to close, so no client connects after Dispose returns.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();

            try { _listening.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
    }
}
