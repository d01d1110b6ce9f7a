/*
 * Language and window state: L.SetFromWeb with idioma.txt and the Changed event, and
 * WindowSettings' window.json with its zoom bounds.
 */
using System.IO;
using Xunit;

namespace Norsania.Tests;

public class SettingsTests
{
    [Fact]
    public void Language_FromThePage_IsSavedAndTranslates()
    {
        // The language is shared static state, so it is restored in finally for the other tests.
        var original = L.Lang;
        var changes = 0;
        Action changed = () => changes++;
        L.Changed += changed;
        try
        {
            var prefs = Path.Combine(WindowSettings.Folder, "idioma.txt");
            // Starting from pt-BR gives a known state. The counter is reset afterwards because
            // this call may or may not raise Changed.
            L.SetFromWeb("PT_br");
            changes = 0;

            // "en-US" is reduced to "en", and that is what idioma.txt stores.
            Assert.True(L.SetFromWeb("en-US"));
            Assert.Equal("en", File.ReadAllText(prefs));
            Assert.Equal("Close", L.T("Fechar"));
            Assert.Equal("Retrying in 3 seconds", L.F("Nova tentativa em {0} segundos", 3));
            // An unchanged or unsupported language returns false and leaves the file as "en".
            Assert.False(L.SetFromWeb("en"));
            Assert.False(L.SetFromWeb("fr"));
            Assert.Equal("en", File.ReadAllText(prefs));

            Assert.True(L.SetFromWeb("es-419"));
            Assert.Equal("Cerrar", L.T("Fechar"));
            Assert.True(L.SetFromWeb("PT_br"));
            Assert.Equal("Fechar", L.T("Fechar"));
            Assert.Equal("pt-BR", File.ReadAllText(prefs));
            // Three real changes: to en, to es and back to pt-BR.
            Assert.Equal(3, changes);
        }
        finally
        {
            L.Changed -= changed;
            L.SetFromWeb(original);
        }
    }

    [Fact]
    public void WindowSettings_RoundTripsThroughWindowJson()
    {
        // Negative coordinates survive the round trip unchanged, and the unset Fullscreen loads as
        // false.
        new WindowSettings { Left = -1900, Top = 20, Right = -700, Bottom = 820, Maximized = true, Zoom = 1.25 }.Save();
        var loaded = WindowSettings.Load();
        Assert.Equal((-1900, 20, -700, 820, true, false, 1.25),
            (loaded.Left, loaded.Top, loaded.Right, loaded.Bottom, loaded.Maximized, loaded.Fullscreen, loaded.Zoom));

        File.WriteAllText(WindowSettings.FilePath, "{\"zoom\": 9}");
        // A zoom of 9 is clamped to 2.0 on load. An unreadable file gives defaults, with Left
        // null.
        Assert.Equal(2.0, WindowSettings.Load().Zoom);
        File.WriteAllText(WindowSettings.FilePath, "{");
        Assert.Null(WindowSettings.Load().Left);
    }

    [Theory]
    [InlineData(0.1, 0.5)]
    [InlineData(3.0, 2.0)]
    [InlineData(1.234, 1.23)]
    [InlineData(double.NaN, 1.0)]
    [InlineData(double.PositiveInfinity, 1.0)]
    public void ClampZoom_KeepsTheBrowsersRange(double zoom, double expected)
        => Assert.Equal(expected, WindowSettings.ClampZoom(zoom));
}
