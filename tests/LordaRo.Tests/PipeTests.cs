/*
 * Tests the client side of the control pipe against a raw NamedPipeServerStream that the test
 * writes to directly, so frames can be built, cut short or mismatched by hand. Payloads are framed
 * with ControlCodec's length prefix. The tests cover the size cap, a frame cut off midway, a close
 * before any data, a reply carrying another request id, and a pipe name with no server behind it.
 */
using System.IO.Pipes;
using System.Text;
using ControlProtocol2;
using LordaRo.Control;

namespace LordaRo.Tests;

/// <summary>Framing and the request-id check, against a pipe server the test holds itself.</summary>
public class PipeTests
{
    private static async Task<(NamedPipeServerStream Server, NamedPipeConnection Client)> ConnectAsync()
    {
        // A GUID in the pipe name keeps tests running in parallel from sharing a pipe.
        var name = "LordaRo.Test." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Waiting for a connection starts before the client connects. Awaiting it afterwards
        // ensures the server side is connected before anything is written.
        var accept = server.WaitForConnectionAsync();
        var client = await NamedPipeConnection.ConnectAsync(new ConnectOptions { PipeName = name }, CancellationToken.None);
        await accept;
        return (server, client);
    }

    [Fact]
    public async Task AFrameIsReadWholeAndACutOrOversizedOneIsRefused()
    {
        var (server, client) = await ConnectAsync();
        using (server)
        using (client)
        {
            await server.WriteAsync(ControlCodec.WrapWithLengthPrefix("hello"u8));
            // The 16 is the largest payload accepted, so the five bytes of hello fit.
            Assert.Equal("hello"u8.ToArray(), await client.ReceiveFrameAsync(16, CancellationToken.None));

            await server.WriteAsync(ControlCodec.WrapWithLengthPrefix(new byte[17]));
            // A 17-byte payload is one byte over the cap of 16 and is reported as InvalidResponse.
            Assert.Equal(ControlFailure.InvalidResponse, (await Assert.ThrowsAsync<ControlException>(() => client.ReceiveFrameAsync(16, CancellationToken.None))).Failure);
        }

        (server, client) = await ConnectAsync();
        using (client)
        {
            // Only the first 6 bytes of the framed message are sent before the server closes, so
            // the frame ends midway and the failure is Disconnected.
            await server.WriteAsync(ControlCodec.WrapWithLengthPrefix("hello"u8).AsMemory(0, 6));
            server.Dispose();
            Assert.Equal(ControlFailure.Disconnected, (await Assert.ThrowsAsync<ControlException>(() => client.ReceiveFrameAsync(16, CancellationToken.None))).Failure);
        }

        (server, client) = await ConnectAsync();
        using (client)
        {
            server.Dispose();
            // A close before any byte arrives is a clean end of stream, so the read gives null
            // instead of an error.
            Assert.Null(await client.ReceiveFrameAsync(16, CancellationToken.None));
        }
    }

    [Fact]
    public async Task AReplyToAnotherRequestIsRefused()
    {
        const string mine = "0123456789abcdef0123456789abcdef";
        const string other = "fedcba9876543210fedcba9876543210";
        var (server, client) = await ConnectAsync();
        using (server)
        using (client)
        {
            // The reply is well formed but carries a different request_id. The single quotes
            // become double quotes before the reply is encoded.
            var reply = "{'version':2,'request_id':'" + other + "','ok':true,'result':{'accepted':true}}";
            await server.WriteAsync(ControlCodec.WrapWithLengthPrefix(Encoding.UTF8.GetBytes(reply.Replace('\'', '"'))));
            var error = await Assert.ThrowsAsync<ControlException>(() =>
                ControlClient.ExchangeAsync(client, ControlMethod.ReportEvent, mine, "{}"u8.ToArray(), CancellationToken.None));
            // ExchangeAsync must compare the reply's id with the id it sent, and it refuses the
            // mismatch as InvalidResponse.
            Assert.Equal(ControlFailure.InvalidResponse, error.Failure);
        }
    }

    [Fact]
    public async Task NoServiceBehindThePipeIsUnreachableNotATimeout()
    {
        // A fresh GUID gives a pipe name that no server listens on.
        var client = new ControlClient(new ConnectOptions { PipeName = "LordaRo.Test.None." + Guid.NewGuid().ToString("N") });
        var error = await Assert.ThrowsAsync<ControlException>(() => client.GetStatusAsync());
        Assert.True(error.ServiceUnreachable);
        Assert.Equal(ControlFailure.PipeUnavailable, error.Failure);
    }
}
