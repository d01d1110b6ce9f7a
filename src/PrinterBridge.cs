/*
 * Takes printer requests from the page as JSON, answers each one on a background task and sends
 * the serialized reply through the dispatch callback. Handle silently drops messages with a bad id
 * or an unknown type and otherwise chooses a handler by type. PrintAsync decodes the base64 data,
 * resolves the target from the message or the saved config, and runs jobs one at a time behind a
 * semaphore. Config reads and writes share a lock. Every failure becomes a reply with ok false
 * that carries the same id.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Norsania;

/// Ponte da impressão entre o WebView2 e as impressoras do computador.
///
/// Contrato:
///   página → host: printCaps | printers | printerConfig | printerConfigSet | print (com id)
///   host → página: printCaps | printers | printerConfig | printResult.
///
/// Cada pedido é atendido em segundo plano e a resposta leva o mesmo id. printResult só volta
/// depois que o spooler ou o socket terminou o envio: ok:true ou o erro real.
public sealed class PrinterBridge
{
    /// <summary>
    /// The callback is invoked from thread-pool tasks, one call per reply, never on the thread that
    /// called Handle.
    /// </summary>
    private readonly Func<string, Task> dispatch;

    /// Base64 de um comprovante no teto de bytes, com folga; acima disso é erro ou abuso.
    public const int MaxPrintMessageChars = 1404096;

    /// Um trabalho por vez: impressoras do balcão imprimem uma coisa de cada vez.
    private readonly SemaphoreSlim jobs = new(1, 1);
    /// <summary>
    /// This lock serializes PrinterConfig.Load and Save, so a read never overlaps a write of the
    /// config.
    /// </summary>
    private readonly object configLock = new();

    public PrinterBridge(Func<string, Task> dispatch) => this.dispatch = dispatch;

    public static bool IsPrinterMessage(string? type)
        => type is "printCaps" or "printers" or "printerConfig" or "printerConfigSet" or "print";

    public void Handle(JsonElement m)
    {
        var type = BridgeMessage.Str(m, "type", 32);
        var id = BridgeMessage.Str(m, "id", 64);
        // A message without a well-formed id gets no reply at all, because the reply could not be
        // matched to its request.
        if (id is null || !IdRx.IsMatch(id) || !IsPrinterMessage(type)) return;

        _ = Task.Run(async () =>
        {
            object reply;
            try
            {
                // The default arm is reached only by "print", since IsPrinterMessage already
                // filtered the type. A printerConfigSet reply is renamed printerConfig so the page
                // handles both the same way.
                reply = type switch
                {
                    "printCaps" => new { type, id, ok = true, platform = "windows",
                        transports = new[] { "windows", "network" }, maxBytes = PrinterTransport.MaxBytes,
                        version = AppInfo.Version },
                    "printers" => new { type, id, ok = true, printers = ListAll() },
                    "printerConfig" => new { type, id, ok = true, config = LoadConfig() },
                    "printerConfigSet" => new { type = "printerConfig", id, ok = true, config = SaveConfig(m) },
                    _ => await PrintAsync(m, id),
                };
            }
            catch (PrinterException ex) { reply = ErrorReply(type, id, ex.Message); }
            catch (Exception ex)
            {
                // Unexpected exceptions go to the log with their type and text, while the page
                // receives only a generic message.
                AppLog.Write($"Impressão ({type}): {ex.GetType().Name}: {ex.Message}");
                reply = ErrorReply(type, id, "Erro inesperado na impressão. Tente de novo.");
            }
            var json = JsonSerializer.Serialize(reply, ReplyJson);
            await dispatch(json);
        });
    }

    /// <summary>
    /// The error reply keeps the type the page waits for. A failed print answers printResult and a
    /// failed printerConfigSet answers printerConfig.
    /// </summary>
    private static object ErrorReply(string? type, string id, string error) => type switch
    {
        "printerConfigSet" => new { type = "printerConfig", id, ok = false, error },
        "print" => new { type = "printResult", id, ok = false, error },
        _ => new { type, id, ok = false, error },
    };

    // ---- configuração -----------------------------------------------------

    private PrinterConfig LoadConfig() { lock (configLock) return PrinterConfig.Load(); }

    private PrinterConfig SaveConfig(JsonElement m)
    {
        // A missing "config" field, or one that is not an object, is rejected before anything is
        // parsed or saved.
        if (BridgeMessage.Obj(m, "config") is not { } raw) throw new PrinterException("Configuração de impressora inválida.");
        var cfg = PrinterConfig.From(raw);
        lock (configLock)
        {
            // falha de disco/permissão vira mensagem legível
            try { cfg.Save(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { throw new PrinterException($"Não foi possível salvar a impressora neste computador: {ex.Message}"); }
        }
        return cfg;
    }

    private List<object> ListAll()
    {
        var list = new List<object>();
        foreach (var p in PrinterTransport.ListWindowsPrinters())
            list.Add(new
            {
                id = $"win:{p.Name}",
                name = p.Name, type = "windows", port = p.Port, driver = p.Driver, isDefault = p.IsDefault,
            });
        foreach (var n in LoadConfig().NetworkPrinters)
            list.Add(new
            {
                id = $"net:{n.Host}:{n.Port}",
                name = string.IsNullOrWhiteSpace(n.Name) ? "Rede " + n.Host : n.Name,
                type = "network", host = n.Host, port = n.Port.ToString(),
            });
        return list;
    }

    // ---- envio -------------------------------------------------------------

    private async Task<object> PrintAsync(JsonElement m, string id)
    {
        // The cap on characters bounds the base64 text before it is decoded. A 1 MB receipt needs
        // 1,398,104 base64 characters, which is just under this limit.
        var data = BridgeMessage.Str(m, "data", MaxPrintMessageChars);
        if (string.IsNullOrEmpty(data)) throw new PrinterException("Nada para imprimir.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw new PrinterException("Dados de impressão inválidos."); }
        if (bytes.Length == 0) throw new PrinterException("Nada para imprimir.");
        if (bytes.Length > PrinterTransport.MaxBytes) throw new PrinterException("Comprovante grande demais para a impressora (máximo 1 MB).");

        // Destino: o da mensagem (PDV escolheu) ou, na falta dele, o padrão salvo.
        var target = BridgeMessage.Str(m, "printer", 300);
        if (string.IsNullOrEmpty(target)) target = LoadConfig().PrinterId;
        if (string.IsNullOrEmpty(target)) throw new PrinterException("Nenhuma impressora térmica escolhida. Escolha a impressora nas configurações de impressão.");
        if (!PrinterTarget.TryParse(target, out var kind, out var value))
            throw new PrinterException("Impressora inválida para este computador.");

        var job = BridgeMessage.Str(m, "job", 60) ?? "Norsania";
        // Control characters become spaces, so "A\nB" is sent to the spooler as "A B".
        job = Regex.Replace(job, @"[\x00-\x1F]", " ");

        // Um trabalho por vez: espera até 60 s pela vez.
        if (!await jobs.WaitAsync(TimeSpan.FromSeconds(60)))
            throw new PrinterException("A impressora está ocupada com outro trabalho. Tente de novo.");
        try
        {
            await PrinterTransport.SendAsync(kind, value, bytes, $"Norsania - {job}");
        }
        finally { jobs.Release(); }
        // A success reply is sent only after the transport has finished, and it reports the number
        // of bytes sent.
        return new { type = "printResult", id, ok = true, bytes = bytes.Length };
    }

    /// <summary>
    /// Ids may contain only letters, digits, underscore and hyphen, up to 64 characters, matching
    /// the length cap used when the id is read.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions ReplyJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

}
