/*
 * Printing for the page: PrinterBridge.Handle as MainWindow wires it, with a dispatch that collects
 * the replies. The saved config (PrinterConfig), the printer ids (PrinterTarget), RAW printing to a
 * LAN printer on 10.55.0.1 (tests/run puts that address on this namespace's loopback) and to a
 * Windows queue through the winspool stand-in.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Xunit;

namespace Norsania.Tests;

/// The page's side of the bridge: posts messages and reads the replies.
sealed class Page
{
    /// <summary>
    /// The channel is unbounded, so the reply callback never waits. Clone detaches each element
    /// from its JsonDocument, so the element stays readable after the callback returns.
    /// </summary>
    readonly Channel<JsonElement> replies = Channel.CreateUnbounded<JsonElement>();
    readonly PrinterBridge bridge;

    /// <summary>
    /// The callback only queues the reply and returns a completed task, so Handle never waits on
    /// the test.
    /// </summary>
    public Page() => bridge = new PrinterBridge(json =>
    {
        replies.Writer.TryWrite(JsonDocument.Parse(json).RootElement.Clone());
        return Task.CompletedTask;
    });

    /// <summary>
    /// Serializes the anonymous object, parses it under the print-size limit and passes it to
    /// Handle. Because of the null-forgiving Value, a message that Parse refuses throws here
    /// instead of reaching the bridge.
    /// </summary>
    public void Post(object message)
        => bridge.Handle(BridgeMessage.Parse(JsonSerializer.Serialize(message), PrinterBridge.MaxPrintMessageChars)!.Value);

    /// <summary>
    /// Replies are read in arrival order, so Ask expects exactly one reply per message. The
    /// 30-second token turns a missing reply into a cancellation instead of a hung test.
    /// </summary>
    public async Task<JsonElement> Ask(object message)
    {
        Post(message);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await replies.Reader.ReadAsync(cts.Token);
    }

    /// <summary>
    /// True while an unread reply is queued; used to show that a message got no answer.
    /// </summary>
    public bool Pending => replies.Reader.TryPeek(out _);
}

public class PrinterBridgeTests
{
    /// <summary>
    /// Port 9101 matches the listener in Print_WithNoPrinterInTheMessage_UsesTheSavedOne, so the
    /// saved printerId is reachable there.
    /// </summary>
    static readonly object Config = new
    {
        printerId = "net:10.55.0.1:9101",
        networkPrinters = new[] { new { name = "Balcão", host = "10.55.0.1", port = 9101 } },
        paperWidth = 58, font = "B", codePage = "CP850", openDrawer = true,
    };

    static Task<JsonElement> SetConfig(Page page, object config)
        => page.Ask(new { type = "printerConfigSet", id = "set", config });

    /// <summary>
    /// Reads until the client closes the connection, so the returned bytes are a whole job only
    /// once the bridge has closed its socket.
    /// </summary>
    static async Task<byte[]> ReceiveOnce(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var received = new MemoryStream();
        await client.GetStream().CopyToAsync(received);
        return received.ToArray();
    }

    [Fact]
    public async Task ConfigSet_IsAnsweredAndKeptOnDisk()
    {
        var set = await SetConfig(new Page(), Config);
        Assert.Equal("printerConfig", set.GetProperty("type").GetString());
        Assert.Equal("set", set.GetProperty("id").GetString());
        Assert.True(set.GetProperty("ok").GetBoolean());

        // A second Page and bridge reads the config back. The raw text must equal both what was
        // sent and what the set reply echoed, property order included.
        var read = await new Page().Ask(new { type = "printerConfig", id = "get" });
        Assert.True(read.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonSerializer.Serialize(Config), read.GetProperty("config").GetRawText());
        Assert.Equal(set.GetProperty("config").GetRawText(), read.GetProperty("config").GetRawText());
    }

    [Theory]
    [InlineData("{\"paperWidth\":70}")]
    [InlineData("{\"paperWidth\":\"80\"}")]
    [InlineData("{\"font\":\"C\"}")]
    [InlineData("{\"codePage\":\"CP437\"}")]
    [InlineData("{\"openDrawer\":1}")]
    [InlineData("{\"printerId\":\"usb:EPSON\"}")]
    [InlineData("{\"networkPrinters\":[{\"host\":\"127.0.0.1\",\"port\":9100}]}")]
    [InlineData("{\"networkPrinters\":[{\"host\":\"10.0.0.5\",\"port\":9200}]}")]
    [InlineData("{\"networkPrinters\":[{\"name\":\"sem host\"}]}")]
    [InlineData("\"80mm\"")]
    public async Task ConfigSet_RefusesAnInvalidConfig(string config)
    {
        // Each case breaks exactly one rule. The cases are: a width that is not accepted; a string
        // where a number is expected; an unknown font or code page; a number where a boolean is
        // expected; a printer id with an unaccepted prefix; a network printer on loopback, on port
        // 9200 or without a host; and a config that is not an object.
        var reply = await SetConfig(new Page(), JsonDocument.Parse(config).RootElement);
        Assert.Equal("printerConfig", reply.GetProperty("type").GetString());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Configuração de impressora inválida.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ConfigSet_RefusesMoreThanEightNetworkPrinters()
    {
        // Nine entries, one more than the eight the test name allows.
        var nine = Enumerable.Range(1, 9).Select(i => new { host = $"192.168.0.{i}", port = 9100 });
        var reply = await SetConfig(new Page(), new { networkPrinters = nine });
        Assert.False(reply.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task PrinterConfig_FallsBackToDefaultsForADamagedFile()
    {
        await SetConfig(new Page(), Config);
        // Truncated JSON makes the saved file unreadable. The read must then return the camelCase
        // serialization of a new PrinterConfig.
        File.WriteAllText(PrinterConfig.FilePath, "{\"paperWidth\":");
        var read = await new Page().Ask(new { type = "printerConfig", id = "get" });
        Assert.Equal(JsonSerializer.Serialize(new PrinterConfig(), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }),
            read.GetProperty("config").GetRawText());
    }

    [Fact]
    public async Task Print_SendsTheBytesToANetworkPrinter()
    {
        var listener = new TcpListener(IPAddress.Parse("10.55.0.1"), 9100);
        listener.Start();
        try
        {
            var receipt = new byte[] { 0x1B, 0x40, (byte)'O', (byte)'i', 0x0A, 0x1D, 0x56, 0x01 };
            // Accepting starts before the request and is awaited after the reply, so both the
            // bytes and the reply are checked whichever finishes first.
            var received = ReceiveOnce(listener);
            var reply = await new Page().Ask(new
            {
                type = "print", id = "p1", printer = "net:10.55.0.1:9100", data = Convert.ToBase64String(receipt),
            });
            Assert.Equal(receipt, await received);
            Assert.Equal("printResult", reply.GetProperty("type").GetString());
            Assert.Equal("p1", reply.GetProperty("id").GetString());
            Assert.True(reply.GetProperty("ok").GetBoolean());
            // The bytes field counts what was sent, here 8.
            Assert.Equal(receipt.Length, reply.GetProperty("bytes").GetInt32());
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Print_WithNoPrinterInTheMessage_UsesTheSavedOne()
    {
        var listener = new TcpListener(IPAddress.Parse("10.55.0.1"), 9101);
        listener.Start();
        try
        {
            var page = new Page();
            await SetConfig(page, Config);
            var received = ReceiveOnce(listener);
            var reply = await page.Ask(new { type = "print", id = "p2", data = Convert.ToBase64String("Caixa 1"u8.ToArray()) });
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.Equal("Caixa 1"u8.ToArray(), await received);
        }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData("net:127.0.0.1:9100", "QQ==", "Impressora inválida para este computador.")]
    [InlineData("net:203.0.113.7:9100", "QQ==", "Impressora inválida para este computador.")]
    [InlineData("net:10.55.0.1:9200", "QQ==", "Impressora inválida para este computador.")]
    [InlineData("net:10.55.0.1:9100", "não é base64", "Dados de impressão inválidos.")]
    [InlineData("net:10.55.0.1:9100", "", "Nada para imprimir.")]
    [InlineData("", "QQ==", "Nenhuma impressora térmica escolhida. Escolha a impressora nas configurações de impressão.")]
    public async Task Print_AnswersItsError(string printer, string data, string error)
    {
        var page = new Page();
        // Saving an empty config first leaves no saved printer, so the empty-printer case reaches
        // the no-printer error instead of printing. The refused ids are loopback, a public address
        // and port 9200.
        await SetConfig(page, new { });
        var reply = await page.Ask(new { type = "print", id = "p3", printer, data });
        Assert.Equal("printResult", reply.GetProperty("type").GetString());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(error, reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Print_RefusesMoreThanOneMegabyte()
    {
        var reply = await new Page().Ask(new
        {
            type = "print", id = "big", printer = "net:10.55.0.1:9100",
            data = Convert.ToBase64String(new byte[PrinterTransport.MaxBytes + 1]),
        });
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Comprovante grande demais para a impressora (máximo 1 MB).", reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task AMessageWithAMalformedId_GetsNoReply()
    {
        var page = new Page();
        // The slash and the accented letter make this id malformed. Post does not wait, because no
        // reply is expected.
        page.Post(new { type = "printCaps", id = "não/válido" });
        // Had the malformed message been answered, its reply would be read here first and the id
        // check would fail. Pending then confirms that nothing else is queued.
        var caps = await page.Ask(new { type = "printCaps", id = "ok-1" });
        Assert.Equal("ok-1", caps.GetProperty("id").GetString());
        Assert.False(page.Pending);
    }
}
