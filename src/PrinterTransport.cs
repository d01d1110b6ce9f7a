/*
 * Sends receipt bytes that are already encoded to a thermal printer by one of two routes, and
 * lists the Windows printers. SendTcpAsync checks the target, connects within ConnectTimeout,
 * writes in 4096-byte blocks within WriteTimeout and then closes its sending side.
 * SendRawToWindows opens a queue handle and nests the document, page and write calls so that each
 * level it starts is ended in reverse order, even on failure. ListWindowsPrinters asks winspool
 * once for the buffer size and again for the data, then marks the default printer. The class keeps
 * no state between calls, and every expected failure surfaces as a PrinterException with a message
 * meant for the user.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Norsania;

/// Transporte de dados RAW para impressoras térmicas.
///
/// Nada de driver de impressora no caminho: o comprovante (já em bytes ESC/POS) vai inteiro como um
/// trabalho "RAW", sem o spooler do Windows interpretar os bytes de controle. Por isso mesmo o driver
/// precisa suportar RAW — drivers de fabricante com firmware ESC/POS aceitam; drivers gráficos comuns
/// recusam, e o Windows diz isso no erro.
///
/// Dois transportes com o mesmo contrato de erro legível:
///  - porta 9100 (AppSocket/JetDirect) direto no IP — o padrão da indústria para térmicas de rede.
///  - fila do Windows via winspool.drv — USB, LPT ou rede compartilhada.
public static class PrinterTransport
{
    /// Teto de tempo para conectar num IP e para terminar o envio. Comprovante passando disso é erro,
    /// não algo para esperar: a impressora é local.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// WriteTimeout is used twice: as the socket SendTimeout for each block and as the cancellation
    /// deadline for the whole write loop plus the flush.
    /// </summary>
    public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(15);

    /// Um comprovante é texto + alguns gráficos: qualquer coisa acima disso é erro ou abuso.
    public const int MaxBytes = 1024 * 1024;

    /// Envia para um destino lido por PrinterTarget.TryParse: fila do Windows ou impressora de rede.
    public static async Task SendAsync(string kind, string value, byte[] data, string jobName)
    {
        // SendRawToWindows blocks, so it runs on the thread pool.
        if (kind == "windows")
            await Task.Run(() => SendRawToWindows(value, data, jobName));
        else
        {
            // o transporte de rede já verifica IP privado + porta no ponto exato que conecta
            var sep = value.LastIndexOf(':');
            await SendTcpAsync(value[..sep], int.Parse(value[(sep + 1)..]), data);
        }
    }

    // ---- Rede: porta 9100 -------------------------------------------------

    /// Envia os bytes crus para host:port de forma assíncrona. Falha com mensagem legível
    /// ("não respondeu", "não foi possível conectar", "parou de receber dados").
    public static async Task SendTcpAsync(string host, int port, byte[] data,
        CancellationToken ct = default)
    {
        // The check runs before any socket exists, so a target rejected by PrivateIPv4 or PortOk
        // never opens a connection.
        if (!PrinterTarget.PrivateIPv4(host) || !PrinterTarget.PortOk(port))
            throw new PrinterException("Endereço de impressora de rede não permitido. Use um IP da rede local e a porta 9100.");

        // InterNetwork limits the socket to IPv4. NoDelay pushes small writes out at once instead
        // of holding them back for batching.
        using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true, SendTimeout = (int)WriteTimeout.TotalMilliseconds };

        // The linked source cancels on the caller's token or after ConnectTimeout. The filter on
        // the next catch turns only the timeout case into "did not respond", so a cancellation by
        // the caller propagates unchanged.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(ConnectTimeout);
        try { await client.ConnectAsync(IPAddress.Parse(host), port, connectCts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PrinterException($"A impressora {host}:{port} não respondeu. Confira se está ligada e na mesma rede.");
        }
        catch (SocketException ex)
        {
            throw new PrinterException($"Não foi possível conectar à impressora {host}:{port} ({ex.SocketErrorCode}).");
        }
        // Linger no fechamento: dados ainda no buffer têm até 3 s para sair antes de o socket fechar.
        client.LingerState = new LingerOption(true, 3);

        var stream = client.GetStream();
        using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        writeCts.CancelAfter(WriteTimeout);
        try
        {
            // Em blocos: respeita o SendTimeout do socket entre envios parciais.
            for (var off = 0; off < data.Length; off += 4096)
                await stream.WriteAsync(data.AsMemory(off, Math.Min(4096, data.Length - off)), writeCts.Token);
            await stream.FlushAsync(writeCts.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            // Cancellation during the write is caught here whatever its source, so a caller
            // cancellation also becomes this PrinterException.
            throw new PrinterException($"A impressora {host}:{port} parou de receber dados. Confira o papel e a conexão.");
        }
        // Fecha o lado de escrita: a impressora vê o fim dos dados.
        try { client.Client.Shutdown(SocketShutdown.Send); }
        catch (SocketException) { /* socket já encerrado */ }
    }

    // ---- Windows: fila da impressora (winspool) ---------------------------

    /// Impressora do Windows visível para este usuário (nomes exatos para o painel/configuração de loja).
    public record WindowsPrinter(string Name, string Port, string Driver, bool IsDefault);

    /// Envia os bytes para a fila do Windows como trabalho RAW (um trabalho por comprovante).
    public static void SendRawToWindows(string printerName, byte[] data, string jobName)
    {
        // GetLastWin32Error is read at once, because SetLastError on the import preserves the code
        // only until the next interop call.
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            var err = Marshal.GetLastWin32Error();
            throw new PrinterException(err == ERROR_INVALID_PRINTER_NAME
                ? $"A impressora \"{printerName}\" não foi encontrada no Windows. Confira o nome em Configurações > Impressoras."
                : $"Não foi possível abrir a impressora \"{printerName}\": {new Win32Exception(err).Message}");
        }
        // The three try/finally levels pair Open/Close, StartDoc/EndDoc and StartPage/EndPage.
        // Whichever step throws, everything already opened is ended, innermost first.
        try
        {
            // An empty or whitespace job name falls back to a fixed document name, so the spooler
            // always gets a non-empty one.
            var job = string.IsNullOrWhiteSpace(jobName) ? "Norsania" : jobName;
            var di = new DOC_INFO_1 { pDocName = job, pOutputFile = null, pDatatype = "RAW" };
            // StartDocPrinter returns the job id, and zero means failure. Level 1 tells winspool
            // to read the DOC_INFO_1 layout, and the "RAW" datatype stops the spooler from
            // interpreting the bytes.
            if (StartDocPrinter(handle, 1, di) == 0)
            {
                var err = Marshal.GetLastWin32Error();
                // RAW rejeitado: o driver instalado não aceita dados crus (drivers gráficos comuns).
                throw new PrinterException(err == ERROR_INVALID_DATATYPE
                    ? $"O driver da impressora \"{printerName}\" não aceita impressão direta (RAW). Instale o driver do fabricante ou o driver \"Generic / Text Only\"."
                    : $"A impressora \"{printerName}\" recusou o trabalho: {new Win32Exception(err).Message}");
            }
            try
            {
                if (!StartPagePrinter(handle))
                    throw new PrinterException($"A impressora \"{printerName}\" recusou a página: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
                try
                {
                    // A short write counts as failure even when the call returns true. The whole
                    // receipt is passed in one call.
                    if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                        throw new PrinterException($"Falha ao enviar os dados para \"{printerName}\": {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
                }
                finally { EndPagePrinter(handle); }
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    // ---- Enumeração --------------------------------------------------------

    /// Impressoras visíveis a este usuário (conexões incluídas), com a padrão marcada.
    public static List<WindowsPrinter> ListWindowsPrinters()
    {
        var list = new List<WindowsPrinter>();
        string? deflt = null;
        var chars = 0;
        // With no buffer, the call fails but stores the required length in characters. The 4096
        // cap rejects implausible sizes before allocating. If there is no default, deflt stays
        // null and no entry is marked.
        GetDefaultPrinter(null, ref chars); // descobre o tamanho
        if (chars is > 0 and < 4096)
        {
            var sb = new StringBuilder(chars);
            if (GetDefaultPrinter(sb, ref chars)) deflt = sb.ToString();
        }

        const int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        // The first call passes a zero-length buffer only to learn the byte count. A count of zero
        // or less yields an empty list, not an error.
        EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed <= 0) return list;

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // The second call fills the buffer. The strings that the entries point to live inside
            // this same buffer, so they must be read before FreeHGlobal.
            if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
                throw new PrinterException($"Não foi possível listar as impressoras do Windows: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

            var size = Marshal.SizeOf<PRINTER_INFO_2>();
            // The entries sit back to back at the start of the buffer, one PRINTER_INFO_2 stride
            // apart. At most 200 are read.
            for (var i = 0; i < returned && i < 200; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer + i * size);
                var name = Marshal.PtrToStringUni(info.pPrinterName) ?? "";
                // Entries with an empty name, or one longer than 255 characters, are skipped
                // rather than failing the whole list.
                if (name.Length == 0 || name.Length > 255) continue;
                list.Add(new WindowsPrinter(name,
                    Marshal.PtrToStringUni(info.pPortName) ?? "",
                    Marshal.PtrToStringUni(info.pDriverName) ?? "",
                    string.Equals(name, deflt, StringComparison.OrdinalIgnoreCase)));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return list;
    }

    // ---- winspool P/Invoke ------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1
    {
        /// <summary>
        /// The field order must match the native document-info structure, because the class is
        /// passed by reference as its sequential layout.
        /// </summary>
        public string? pDocName;
        public string? pOutputFile;  // null: sem arquivo de saída
        public string? pDatatype;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    // Campos nint = ponteiros nativos; as strings são lidas com PtrToStringUni.
    private struct PRINTER_INFO_2
    {
        /// <summary>
        /// The order and types of these fields define both the marshaled layout and the
        /// Marshal.SizeOf stride used to step through the enumeration buffer.
        /// </summary>
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment,
            pLocation, pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr pPrinterEnum,
        int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter(StringBuilder? pszBuffer, ref int pcchBuffer);

    /// <summary>
    /// These are the Win32 error codes compared with GetLastWin32Error to choose the more specific
    /// messages.
    /// </summary>
    private const int ERROR_INVALID_PRINTER_NAME = 1801;
    private const int ERROR_INVALID_DATATYPE = 1804;
    /// <summary>
    /// The flags are ORed so the enumeration returns both local queues and connections to shared
    /// printers.
    /// </summary>
    private const int PRINTER_ENUM_LOCAL = 0x2;
    private const int PRINTER_ENUM_CONNECTIONS = 0x4;
}
