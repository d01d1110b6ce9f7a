/*
 * This computer's thermal printer settings, kept as camelCase JSON in printer.json beside
 * window.json: the chosen printer id, the network printers, paper width, font, code page and the
 * cash drawer. The page reads them to lay out its receipts. Load never throws and gives the
 * defaults for a missing or damaged file; Save writes through a temporary file and lets disk
 * errors out; From reads the config object of a printerConfigSet message and refuses anything out
 * of range with a PrinterException.
 */
using System.IO;
using System.Text.Json;

namespace Norsania;

/// Impressora de rede cadastrada neste computador.
public sealed class NetworkPrinter
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
}

/// Impressora térmica deste computador e o formato do comprovante.
public sealed class PrinterConfig
{
    public const int MaxNetworkPrinters = 8;

    /// <summary>"win:NOME" ou "net:IP:PORTA"; vazio quando nenhuma foi escolhida.</summary>
    public string PrinterId { get; set; } = "";
    public List<NetworkPrinter> NetworkPrinters { get; set; } = new();
    /// <summary>Largura do papel em mm: 58 ou 80.</summary>
    public int PaperWidth { get; set; } = 80;
    /// <summary>Fonte ESC/POS: "A" ou "B".</summary>
    public string Font { get; set; } = "A";
    /// <summary>"CP860", "CP850" ou "none" (sem acentos).</summary>
    public string CodePage { get; set; } = "CP860";
    /// <summary>Abrir a gaveta nas vendas em dinheiro.</summary>
    public bool OpenDrawer { get; set; }

    public static string FilePath => Path.Combine(WindowSettings.Folder, "printer.json");

    public static PrinterConfig Load()
    {
        try
        {
            // The file goes through the same checks as a printerConfigSet message, so a
            // hand-edited or damaged file gives the defaults rather than a bad printer.
            if (File.Exists(FilePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
                return From(doc.RootElement);
            }
        }
        catch
        {
            // arquivo ausente, corrompido ou inválido: configuração padrão
        }
        return new PrinterConfig();
    }

    /// <summary>IOException e UnauthorizedAccessException saem para o chamador.</summary>
    public void Save()
    {
        Directory.CreateDirectory(WindowSettings.Folder);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>
    /// The config object of a printerConfigSet message. Fields left out keep their defaults;
    /// a wrong type or a value out of range throws PrinterException.
    /// </summary>
    public static PrinterConfig From(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object) throw Invalid();
        var cfg = new PrinterConfig();
        if (raw.TryGetProperty("printerId", out var id))
        {
            cfg.PrinterId = Text(id);
            if (cfg.PrinterId.Length > 0 && !PrinterTarget.TryParse(cfg.PrinterId, out _, out _)) throw Invalid();
        }
        if (raw.TryGetProperty("networkPrinters", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > MaxNetworkPrinters) throw Invalid();
            foreach (var n in list.EnumerateArray())
            {
                if (n.ValueKind != JsonValueKind.Object || !n.TryGetProperty("host", out var host)) throw Invalid();
                var p = new NetworkPrinter { Host = Text(host) };
                if (n.TryGetProperty("name", out var name)) p.Name = Text(name);
                if (n.TryGetProperty("port", out var port)) p.Port = Number(port);
                if (!PrinterTarget.PrivateIPv4(p.Host) || !PrinterTarget.PortOk(p.Port)) throw Invalid();
                cfg.NetworkPrinters.Add(p);
            }
        }
        if (raw.TryGetProperty("paperWidth", out var width))
        {
            cfg.PaperWidth = Number(width);
            if (cfg.PaperWidth is not (58 or 80)) throw Invalid();
        }
        if (raw.TryGetProperty("font", out var font))
        {
            cfg.Font = Text(font);
            if (cfg.Font is not ("A" or "B")) throw Invalid();
        }
        if (raw.TryGetProperty("codePage", out var codePage))
        {
            cfg.CodePage = Text(codePage);
            if (cfg.CodePage is not ("CP860" or "CP850" or "none")) throw Invalid();
        }
        if (raw.TryGetProperty("openDrawer", out var drawer))
        {
            if (drawer.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid();
            cfg.OpenDrawer = drawer.GetBoolean();
        }
        return cfg;
    }

    private static string Text(JsonElement e)
        => e.ValueKind == JsonValueKind.String ? e.GetString()! : throw Invalid();

    private static int Number(JsonElement e)
        => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : throw Invalid();

    private static PrinterException Invalid() => new("Configuração de impressora inválida.");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
