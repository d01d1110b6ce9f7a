/*
 * Picks the server origin the client connects to by trying three sources in order, falling back to
 * the official server only when all are absent or blank. The machine file counts only when its
 * owner and its write permissions are limited to trusted accounts. The file beside the executable
 * is skipped when the program runs from Downloads or the file carries an internet zone mark, and
 * the embedded resource is read last. Every value found passes through TryNormalizeOrigin, and
 * SameOrigin compares two origins by scheme, host and port.
 */
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Norsania;

/// <summary>
/// Endereço do servidor usado pelo aplicativo.
///
/// Ordem de precedência:
///   1. C:\ProgramData\Norsania\deployment.txt — vale apenas se pertencer a uma conta
///      administrativa e não puder ser gravado por outras identidades.
///   2. deployment.txt ao lado do executável — ignorado quando o executável está na pasta
///      Downloads ou quando o arquivo veio da internet.
///   3. endereço embutido como recurso no .exe (deployment.txt).
///   4. servidor oficial.
/// </summary>
public static class Deployment
{
    public const string OfficialServer = "https://norsania.com.br/";

    // Administradores, SYSTEM e NT SERVICE\TrustedInstaller.
    private static readonly SecurityIdentifier[] TrustedSids =
    {
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
    };

    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;

    // Direitos que permitem alterar o conteúdo, os atributos, a ACL ou o dono do arquivo.
    private const FileSystemRights WriteRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership | GenericWrite | GenericAll;

    /// <summary>Endereço resolvido, de onde veio e, se inválido, o motivo.</summary>
    public sealed record Resolved(Uri? Origin, string Source, string? Error);

    /// <summary>Arquivo de máquina gerenciada: vale mais que o do lado do executável.</summary>
    public static string MachineOverridePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Norsania", "deployment.txt");

    /// <summary>
    /// Resolve o endereço efetivo e diz de onde veio. Quando um endereço existe mas é
    /// inválido, a origem fica nula e o terceiro campo explica o motivo.
    /// </summary>
    public static Resolved Resolve()
    {
        // The first source that returns a non-blank line decides the result. A blank or missing
        // source falls through to the next one, but an invalid value stops the search.
        foreach (var (source, read) in new (string, Func<string?>)[]
        {
            ($"substituição da máquina ({MachineOverridePath})", ReadMachineOverride),
            ("deployment.txt ao lado do executável", ReadSideBySide),
            ("endereço embutido", ReadEmbedded),
        })
        {
            var raw = read();
            if (string.IsNullOrWhiteSpace(raw)) continue;
            return TryNormalizeOrigin(raw, out var origin, out var bad)
                ? new Resolved(origin, source, null)
                // a origem nunca recai para o oficial em silêncio: endereço inválido é erro
                // de empacotamento e precisa aparecer.
                : new Resolved(null, source, bad + " (valor: " + raw.Trim() + ")");
        }
        return new Resolved(new Uri(OfficialServer), "padrão oficial", null);
    }

    // O arquivo só vale se o dono for uma conta confiável e nenhuma entrada de permissão
    // conceder escrita a outra identidade (CREATOR OWNER é tolerado).
    private static bool IsAdminControlled(string path)
    {
        var info = new FileInfo(path);
        FileSecurity security = info.GetAccessControl();
        // The owner is read as a SID so it can be matched against TrustedSids; any other owner
        // rejects the file before the rules are checked.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner ||
            Array.IndexOf(TrustedSids, owner) < 0)
            return false;
        var creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
        // Both explicit and inherited rules are included, so write access granted through a parent
        // folder also disqualifies the file.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny rules, and allow rules without write bits, are ignored; only granting write to
            // someone outside the trusted set matters.
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0)
            {
                var identity = (SecurityIdentifier)rule.IdentityReference;
                if (Array.IndexOf(TrustedSids, identity) < 0 && identity != creatorOwner)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Lê o arquivo de ProgramData, desde que ele seja controlado por administradores.
    /// </summary>
    private static string? ReadMachineOverride()
    {
        var path = MachineOverridePath;
        try
        {
            // File.Exists is checked first so a missing file passes silently, while a present but
            // rejected file is logged. Exceptions from reading the ACL are also logged and the
            // file is treated as absent.
            if (!File.Exists(path)) return null;
            if (!IsAdminControlled(path))
            {
                AppLog.Write("deployment.txt em ProgramData ignorado: o arquivo precisa pertencer aos Administradores e nao pode ser gravavel por usuarios comuns.");
                return null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("deployment.txt em ProgramData ignorado: " + ex.Message);
            return null;
        }
        return ReadFile(path);
    }

    /// <summary>
    /// Lê o deployment.txt da pasta do executável, exceto quando o executável está em
    /// Downloads ou o arquivo foi baixado da internet.
    /// </summary>
    private static string? ReadSideBySide()
    {
        var dir = AppContext.BaseDirectory;
        var path = Path.Combine(dir, "deployment.txt");
        try
        {
            if (!File.Exists(path)) return null;
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Both paths are made full and stripped of a trailing backslash so the comparison does
            // not depend on how either was written; only the Downloads folder itself matches.
            if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\'), Path.GetFullPath(downloads).TrimEnd('\\'),
                              StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Write("deployment.txt ao lado do executavel ignorado: o Norsania.exe esta na pasta Downloads.");
                return null;
            }
            // Zone.Identifier is the NTFS alternate data stream Windows attaches to downloaded
            // files; its mere existence is enough to skip the file.
            if (File.Exists(path + ":Zone.Identifier"))
            {
                AppLog.Write("deployment.txt ao lado do executavel ignorado: o arquivo foi baixado da internet.");
                return null;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("deployment.txt ao lado do executavel ignorado: " + ex.Message);
            return null;
        }
        return ReadFile(path);
    }

    /// <summary>
    /// Lê no máximo 64 KiB e devolve a primeira linha não vazia que não seja comentário (#).
    /// </summary>
    private static string? ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // Files over 65536 bytes are treated as absent, so the next source is tried.
            if (info.Length > 65536) return null;
            foreach (var raw in File.ReadAllLines(path, new UTF8Encoding(false)))
            {
                // Whitespace is trimmed and a leading U+FEFF removed; a line that is then empty or
                // starts with # is skipped, and the first other line is the value.
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length > 0 && !line.StartsWith('#')) return line;
            }
        }
        catch
        {
            // sem endereço utilizável aqui o chamador passa para a próxima fonte
        }
        return null;
    }

    private static string? ReadEmbedded()
    {
        try
        {
            // The name must match the embedded resource; when it is not embedded, the stream is
            // null and this source counts as empty.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Norsania.deployment.txt");
            if (s == null) return null;
            using var reader = new StreamReader(s, new UTF8Encoding(false));
            // Splitting on \n alone leaves \r from Windows line endings, which the Trim below
            // removes.
            foreach (var raw in reader.ReadToEnd().Split('\n'))
            {
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length > 0 && !line.StartsWith('#')) return line;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Aceita apenas a origem (esquema, host e porta) de um servidor HTTPS, ou HTTP no próprio
    /// computador, e a devolve normalizada terminando em "/".
    /// </summary>
    public static bool TryNormalizeOrigin(string? input, out Uri? origin, out string error)
    {
        origin = null;
        error = "";
        var raw = (input ?? "").Trim();
        if (raw.Length == 0) { error = "Endereço do servidor vazio."; return false; }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        { error = "Endereço do servidor inválido."; return false; }
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        { error = "O endereço do servidor precisa começar com https://."; return false; }
        // IsLoopback accepts localhost and loopback IP addresses, so plain HTTP works only for a
        // server on the same computer.
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        { error = "Por segurança o servidor precisa usar HTTPS. HTTP só é aceito no próprio computador (127.0.0.1 ou localhost)."; return false; }
        // Uri gives an AbsolutePath of "/" for a bare host, so only a real path such as "/api" is
        // rejected here, along with credentials, a query or a fragment.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || (uri.AbsolutePath.Length > 0 && uri.AbsolutePath != "/"))
        { error = "Informe apenas a origem do servidor (ex.: https://norsania.com.br/), sem caminho ou parâmetros."; return false; }
        // GetLeftPart(Authority) keeps the scheme, host and any non-default port. An HTTPS input
        // with port 8443 keeps ":8443" before the trailing slash, while port 443 is dropped.
        origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    public static bool SameOrigin(Uri a, Uri b)
    {
        // Any user info on either side makes the origins differ, even when both carry the same
        // user info.
        if (!string.IsNullOrEmpty(a.UserInfo) || !string.IsNullOrEmpty(b.UserInfo)) return false;
        if (!string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        // IdnHost is the ASCII form of the host, so a Unicode name and its punycode spelling
        // compare equal.
        if (!string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase)) return false;
        // Port is the scheme default when none was written, so an explicit 443 equals an omitted
        // one on HTTPS.
        return a.Port == b.Port;
    }
}
