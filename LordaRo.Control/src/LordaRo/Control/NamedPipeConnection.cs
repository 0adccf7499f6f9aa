using System.Buffers.Binary;
using System.IO.Pipes;
using System.ServiceProcess;
using ControlProtocol2;

namespace LordaRo.Control;

/// <summary>
/// One framed connection on the control pipe: each frame is a 4-byte little-endian length and
/// then the body.
/// </summary>
internal sealed class NamedPipeConnection : IDisposable
{
    /// <summary>
    /// How long a connect waits for a free pipe instance before the service counts as unreachable.
    /// </summary>
    private const int ConnectWaitMilliseconds = 1_000;

    private readonly PipeStream pipe;

    internal NamedPipeConnection(PipeStream pipe) => this.pipe = pipe;

    internal static async Task<NamedPipeConnection> ConnectAsync(ConnectOptions options, CancellationToken cancellation)
    {
        var pipe = new NamedPipeClientStream(".", options.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectWaitMilliseconds, cancellation).ConfigureAwait(false);
            return new NamedPipeConnection(pipe);
        }
        catch (Exception exception) when (exception is System.TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            throw new ControlException(Unreachable());
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    // No pipe server answered: the service controller tells an absent or stopped service apart.
    private static ControlFailure Unreachable()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ControlFailure.PipeUnavailable;
        }
        try
        {
            using var service = new ServiceController(ControlProtocol.ServiceName);
            return service.Status == ServiceControllerStatus.Running
                ? ControlFailure.PipeUnavailable : ControlFailure.ServiceNotRunning;
        }
        catch (InvalidOperationException)
        {
            return ControlFailure.ServiceNotInstalled;
        }
    }

    internal async Task SendAsync(byte[] body, CancellationToken cancellation)
    {
        try
        {
            await pipe.WriteAsync(ControlCodec.WrapWithLengthPrefix(body), cancellation).ConfigureAwait(false);
            await pipe.FlushAsync(cancellation).ConfigureAwait(false);
        }
        catch (IOException)
        {
            throw new ControlException(ControlFailure.Disconnected);
        }
    }

    /// <summary>
    /// Returns null when the pipe closes before a frame starts.
    /// </summary>
    internal async Task<byte[]?> ReceiveFrameAsync(int maxBytes, CancellationToken cancellation)
    {
        var header = new byte[4];
        if (await ReadAsync(header, cancellation).ConfigureAwait(false) == 0)
        {
            return null;
        }
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length == 0 || length > (uint)maxBytes)
        {
            throw new ControlException(ControlFailure.InvalidResponse);
        }
        var body = new byte[length];
        return await ReadAsync(body, cancellation).ConfigureAwait(false) == 0
            ? throw new ControlException(ControlFailure.Disconnected) : body;
    }

    // Fills the buffer; 0 when the pipe ended before its first byte, Disconnected when it ended
    // inside.
    private async Task<int> ReadAsync(byte[] buffer, CancellationToken cancellation)
    {
        var filled = 0;
        try
        {
            while (filled < buffer.Length)
            {
                var read = await pipe.ReadAsync(buffer.AsMemory(filled), cancellation).ConfigureAwait(false);
                if (read == 0)
                {
                    return filled == 0 ? 0 : throw new ControlException(ControlFailure.Disconnected);
                }
                filled += read;
            }
        }
        catch (IOException)
        {
            throw new ControlException(ControlFailure.Disconnected);
        }
        return filled;
    }

    public void Dispose() => pipe.Dispose();
}
