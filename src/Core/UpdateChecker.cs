using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TelephoneSip.Core;

/// <summary>Version publiée plus récente que celle installée, et son installateur.</summary>
public sealed record UpdateInfo(Version Version, string VersionText, Uri InstallerAddress);

/// <summary>
/// Recherche et téléchargement des mises à jour, d'après le document JSON publié sur le site
/// des versions : <c>{"version": "1.1.0", "installer": "https://…/AlloDesk-1.1.0-setup.exe"}</c>.
/// </summary>
public sealed class UpdateChecker
{
    public const string DefaultFeedAddress = "https://allodesk.example/releases/latest.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly Uri _feed;

    public UpdateChecker(string feedAddress = DefaultFeedAddress)
    {
        _feed = new Uri(feedAddress);
    }

    /// <summary>La version publiée si elle est plus récente, sinon null ; lève une exception si le site ne répond pas.</summary>
    public async Task<UpdateInfo?> CheckAsync(Version current)
    {
        using var document = JsonDocument.Parse(await Http.GetStringAsync(_feed).ConfigureAwait(false));
        var root = document.RootElement;
        var text = root.GetProperty("version").GetString() ?? "";
        var published = Version.Parse(text);
        if (Normalize(published) <= Normalize(current))
        {
            return null;
        }
        // A relative installer address is taken from the feed's own location.
        return new UpdateInfo(published, text, new Uri(_feed, root.GetProperty("installer").GetString()));
    }

    /// <summary>Télécharge l'installateur dans le dossier temporaire ; renvoie son chemin.</summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress)
    {
        using var response = await Http.GetAsync(update.InstallerAddress, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        var path = Path.Combine(Path.GetTempPath(), $"AlloDesk-{update.VersionText}-setup.exe");
        await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            received += read;
            // Fraction from 0 to 1; without a known length the bar only jumps to 1 at the end.
            if (total > 0)
            {
                progress.Report((double)received / total.Value);
            }
        }
        progress.Report(1);
        return path;
    }

    /// <summary>1.0.0 and 1.0.0.0 are the same version.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
