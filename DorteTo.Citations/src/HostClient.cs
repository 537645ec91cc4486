using System.IO.Pipes;
using System.Text.Json;

namespace DorteTo.Word.Companion;

/// <summary>
/// The companion's side of the add-in's PipeServer: one request per connection to the named pipe
/// on this machine. Both ways a message is a 4-byte length in the machine's byte order followed by
/// that many UTF-8 bytes of JSON with the contract classes' property names.
/// </summary>
internal sealed class HostClient(string pipeName)
{
    /// <summary>
    /// Waits up to 10 seconds for the pipe; a response with Ok false throws its Error as an
    /// InvalidOperationException.
    /// </summary>
    public async Task<HostResponse> SendAsync(HostRequest request)
    {
        using var pipe=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        var body=JsonSerializer.SerializeToUtf8Bytes(request);
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length));
        await pipe.WriteAsync(body);
        await pipe.FlushAsync();
        var length=new byte[4];
        await pipe.ReadExactlyAsync(length);
        var answer=new byte[BitConverter.ToInt32(length)];
        await pipe.ReadExactlyAsync(answer);
        var response=JsonSerializer.Deserialize<HostResponse>(answer)!;
        if(!response.Ok)throw new InvalidOperationException(response.Error);
        return response;
    }
}
