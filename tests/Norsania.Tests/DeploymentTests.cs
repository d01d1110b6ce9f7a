/*
 * Server address: Deployment.Resolve with a deployment.txt beside the executable (here, beside the
 * test assembly), and the address rules every source goes through.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norsania.Tests;

public class DeploymentTests
{
    /// <summary>
    /// The file lives in the test output folder, and every Resolve call in this class reads it, so
    /// the assembly runs its tests one at a time.
    /// </summary>
    static readonly string SideBySide = Path.Combine(AppContext.BaseDirectory, "deployment.txt");

    [Fact]
    public void Resolve_ReadsDeploymentTxtBesideTheExecutable()
    {
        try
        {
            // The text has a comment line, a blank line and a padded, mixed-case address. The
            // expected origin shows that those two lines are skipped, the value is trimmed, the
            // host is lowercased and a trailing slash is added.
            File.WriteAllText(SideBySide, "# servidor da loja\n\n  https://Loja.Example.com:8443  \n");
            var valid = Deployment.Resolve();
            Assert.Equal("https://loja.example.com:8443/", valid.Origin?.AbsoluteUri);
            Assert.Equal("deployment.txt ao lado do executável", valid.Source);
            Assert.Null(valid.Error);

            // A plain HTTP address is refused. The result still names the file as its source, has
            // no origin, and carries an error that ends with the rejected value.
            File.WriteAllText(SideBySide, "http://servidor.example.com/\n");
            var invalid = Deployment.Resolve();
            Assert.Null(invalid.Origin);
            Assert.Equal("deployment.txt ao lado do executável", invalid.Source);
            Assert.StartsWith("Por segurança o servidor precisa usar HTTPS.", invalid.Error);
            Assert.EndsWith("(valor: http://servidor.example.com/)", invalid.Error);
        }
        finally
        {
            // Deleting in finally keeps a leftover file from pointing later tests at the wrong
            // server.
            File.Delete(SideBySide);
        }
        // With no file present, Resolve falls back to OfficialServer and labels its source as the
        // default.
        var official = Deployment.Resolve();
        Assert.Equal(Deployment.OfficialServer, official.Origin?.AbsoluteUri);
        Assert.Equal("padrão oficial", official.Source);
    }
}
