/*
 * Exercises HostClient's named-pipe exchange against a local server that speaks the
 * length-prefixed UTF-8 framing. Serve is started first and not awaited, so it waits for the
 * client to connect. It then reads one request, writes the canned response and hands back the
 * request text for inspection. The first exchange checks that fields and non-ASCII text survive
 * whole, and that the response's document is read. The second checks that an Ok of false becomes
 * an exception.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DorteTo.Word;
using DorteTo.Word.Companion;
using Xunit;

namespace DorteTo.Citations.Tests;

public class HostClientTests
{
    [Fact]
    public async Task SendAsyncSendsTheRequestWholeAndReadsTheResponse()
    {
        // A fresh GUID in "N" form gives each run its own pipe name, so runs cannot connect to
        // each other's servers.
        var name = "dorteto-test-" + Guid.NewGuid().ToString("N");
        var client = new HostClient(name);
        var served = Serve(name, """{"Ok":true,"Error":"","Message":"","Document":{"SessionId":"s1","Title":"Paper","Citations":[{"Id":"c1","Items":[{"Source":{"id":"berg2019"},"Locator":"4"}]}]}}""");
        var response = await client.SendAsync(new HostRequest
        {
            Command = "navigate", SessionId = "s1", EditId = "c1",
            Citations = { new Citation { Id = "c1", Items = { new CitationItem { Source = new() { ["id"] = "berg2019", ["title"] = "Læsning – ein Überblick" }, Locator = "4" } } } }
        });
        var request = JsonDocument.Parse(await served).RootElement;
        Assert.Equal(("navigate", "s1", "c1"), (request.GetProperty("Command").GetString(), request.GetProperty("SessionId").GetString(), request.GetProperty("EditId").GetString()));
        var item = request.GetProperty("Citations")[0].GetProperty("Items")[0];
        // The non-ASCII title arrives intact, which shows the request was sent as complete UTF-8.
        Assert.Equal(("Læsning – ein Überblick", "4"), (item.GetProperty("Source").GetProperty("title").GetString(), item.GetProperty("Locator").GetString()));
        Assert.Equal(("Paper", "c1", "berg2019"), (response.Document.Title, response.Document.Citations[0].Id, response.Document.Citations[0].Items[0].Source["id"].ToString()));

        // Each exchange needs a new server instance: the previous one closed its pipe when Serve
        // returned.
        served = Serve(name, """{"Ok":false,"Error":"Word is closing.","Message":""}""");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new HostRequest { Command = "begin" }));
        // The response's Error text becomes the exception message.
        Assert.Equal("Word is closing.", error.Message);
        await served;
    }

    /// <summary>
    /// PipeServer's side of one connection: a 4-byte length in the machine's byte order and that
    /// many UTF-8 bytes, in and out. Returns the request's text.
    /// </summary>
    private static async Task<string> Serve(string name, string response)
    {
        // Only one server instance may exist, in byte mode, so messages are framed purely by the
        // length prefix.
        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length);
        // BitConverter reads the length in the machine's byte order, which matches how the length
        // is written back below.
        var request = new byte[BitConverter.ToInt32(length)];
        await pipe.ReadExactlyAsync(request);
        var bytes = Encoding.UTF8.GetBytes(response);
        await pipe.WriteAsync(BitConverter.GetBytes(bytes.Length));
        await pipe.WriteAsync(bytes);
        // Flushing before the pipe is disposed ensures the whole reply has been written.
        await pipe.FlushAsync();
        return Encoding.UTF8.GetString(request);
    }
}
