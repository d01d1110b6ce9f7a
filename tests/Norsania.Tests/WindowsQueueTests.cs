/*
 * Windows printer queues for the page, through PrinterBridge and PrinterTransport's winspool calls,
 * which on Linux reach the spooler stand-in (stubs/winspool): each folder under WINSPOOL_DIR is a
 * queue, and each job lands in a file in it.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace Norsania.Tests;

public class WindowsQueueTests
{
    /// <summary>
    /// The run must set WINSPOOL_DIR; without it, Path.Combine throws in the constructor.
    /// </summary>
    static readonly string Spool = Environment.GetEnvironmentVariable("WINSPOOL_DIR")!;

    /// <summary>
    /// xUnit builds this class for each test, so the queues, their port and driver files and the
    /// default marker are written before every test.
    /// </summary>
    public WindowsQueueTests()
    {
        Queue("Balcão", "USB001", "Generic / Text Only");
        Queue("Cozinha", "LPT1:", "EPSON TM-T20");
        // The empty no-raw file marks Laser as a queue whose driver refuses RAW jobs.
        File.WriteAllText(Path.Combine(Queue("Laser", "IP_10.0.0.9", "Laser PCL6"), "no-raw"), "");
        // Names Balcão as the default queue; the trailing newline is part of the file.
        File.WriteAllText(Path.Combine(Spool, "default"), "Balcão\n");
    }

    static string Queue(string name, string port, string driver)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Spool, name)).FullName;
        File.WriteAllText(Path.Combine(dir, "port"), port);
        File.WriteAllText(Path.Combine(dir, "driver"), driver);
        return dir;
    }

    [Fact]
    public async Task Printers_ListsTheQueuesAndThenTheNetworkPrinters()
    {
        var page = new Page();
        await page.Ask(new { type = "printerConfigSet", id = "set", config = new { networkPrinters = new[] { new { host = "192.168.0.50", port = 9100 } } } });
        var reply = await page.Ask(new { type = "printers", id = "list" });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var printers = reply.GetProperty("printers").EnumerateArray().ToList();
        // Windows queues come first, then the saved network printers. A network printer with no
        // name is listed as "Rede" followed by its host.
        Assert.Equal(new[] { "win:Balcão", "win:Cozinha", "win:Laser", "net:192.168.0.50:9100" },
            printers.Select(p => p.GetProperty("id").GetString()));
        Assert.Equal("USB001", printers[0].GetProperty("port").GetString());
        Assert.Equal("Generic / Text Only", printers[0].GetProperty("driver").GetString());
        Assert.True(printers[0].GetProperty("isDefault").GetBoolean());
        Assert.False(printers[1].GetProperty("isDefault").GetBoolean());
        Assert.Equal("Rede 192.168.0.50", printers[3].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Print_ToAWindowsQueue_LeavesTheBytesInOneJob()
    {
        // Bytes above 0x7F show that the data reaches the job unchanged, with no text encoding.
        var receipt = new byte[] { 0x1B, 0x40, 0x87, 0xC6, 0x0A, 0x1D, 0x56, 0x01 };
        var reply = await new Page().Ask(new
        {
            type = "print", id = "w1", printer = "win:Cozinha", job = "Pedido 12", data = Convert.ToBase64String(receipt),
        });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(receipt.Length, reply.GetProperty("bytes").GetInt32());
        // Exactly one job file, holding the receipt byte for byte.
        var job = Assert.Single(Directory.GetFiles(Path.Combine(Spool, "Cozinha"), "job*"));
        Assert.Equal(receipt, File.ReadAllBytes(job));
    }

    [Theory]
    [InlineData("Sala", "A impressora \"Sala\" não foi encontrada no Windows. Confira o nome em Configurações > Impressoras.")]
    [InlineData("Laser", "O driver da impressora \"Laser\" não aceita impressão direta (RAW). Instale o driver do fabricante ou o driver \"Generic / Text Only\".")]
    public async Task Print_ToAQueueThatCannotTakeIt_AnswersWhy(string queue, string error)
    {
        var reply = await new Page().Ask(new { type = "print", id = "w2", printer = "win:" + queue, data = "QQ==" });
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(error, reply.GetProperty("error").GetString());
        // No job file in Laser shows that the refusal comes before any job is written.
        Assert.Empty(Directory.GetFiles(Path.Combine(Spool, "Laser"), "job*"));
    }
}
