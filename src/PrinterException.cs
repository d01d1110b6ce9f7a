/*
 * A printing error whose message PrinterBridge returns to the page unchanged.
 */
namespace Norsania;

/// Erro de impressão com mensagem legível, devolvida à página como está.
public sealed class PrinterException : Exception
{
    public PrinterException(string message) : base(message) { }
}
