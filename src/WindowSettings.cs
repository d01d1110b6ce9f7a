/*
 * Holds the main window's position, size, state and zoom, and persists them as indented camelCase
 * JSON in window.json under the user's local application data folder. Load never throws and always
 * returns a usable object. Save replaces the file through a temporary copy.
 */
using System.IO;

namespace Norsania;

public sealed class WindowSettings
{
    /// <summary>
    /// Left through Bottom stay null until a placement is saved; nulls are omitted from the JSON,
    /// so an absent value reads back as null.
    /// </summary>
    public int? Left { get; set; }
    public int? Top { get; set; }
    public int? Right { get; set; }
    public int? Bottom { get; set; }
    public bool Maximized { get; set; }
    public bool Fullscreen { get; set; }

    /// <summary>Zoom persistido junto da janela: reabrir o programa volta com o mesmo tamanho.</summary>
    public double Zoom { get; set; } = 1.0;

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsania");

    public static string FilePath => Path.Combine(Folder, "window.json");

    public static WindowSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<WindowSettings>(
                    File.ReadAllText(FilePath, System.Text.Encoding.UTF8), Json);
                // Zoom is clamped on load as well, so a hand-edited or damaged file cannot carry
                // an out-of-range value into the window.
                if (loaded != null) { loaded.Zoom = ClampZoom(loaded.Zoom); return loaded; }
            }
        }
        catch
        {
            // local inválido ou sem permissão: o cliente abre no comportamento padrão
        }
        return new WindowSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
            // Writing to .tmp and then moving it over with overwrite set to true means a failure
            // mid-write leaves the previous window.json intact.
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            // salvar estado visual nunca interrompe o fechamento do programa
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Trava o zoom dentro da faixa aceita pelo navegador e recusa leitura corrompida
    /// (NaN/infinito nunca chegam ao controle de zoom da WebView2 nem ao window.json).
    /// </summary>
    public static double ClampZoom(double z)
        => double.IsFinite(z) ? Math.Round(Math.Clamp(z, 0.5, 2.0), 2) : 1.0;
}
