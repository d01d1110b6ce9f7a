namespace Norsania;

/// Resultado de uma sondagem: ok, mensagem legível e dados opcionais do que respondeu.
public sealed record ProbeResult(bool Ok, string? Message, string? Version = null, string? Mode = null, string? Identity = null);
