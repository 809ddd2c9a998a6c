/*
 * Checks that FileLog masks configured secrets and the value of a SIP digest response in what it
 * writes, while the second secret, ab, still appears. It also checks that Clear deletes the log
 * files and returns their count, and that the next message starts a new file.
 */
using TelephoneSip.Logging;

namespace TelephoneSip.Tests;

public class FileLogTests
{
    [Fact]
    public void Secrets_and_digest_responses_are_masked_and_clear_removes_the_files()
    {
        using var folder = new TempFolder();
        var directory = folder.Combine("logs");
        using var log = new FileLog(directory);
        log.SetSecrets("s3cr3t", "ab");
        log.Info("SIP", "Authorization: Digest username=\"100\", response=\"0123abcd\", mot de passe s3cr3t, ab");

        var text = File.ReadAllText(Directory.GetFiles(directory).Single());
        Assert.DoesNotContain("s3cr3t", text);
        Assert.DoesNotContain("0123abcd", text);
        Assert.Contains("response=\"***\"", text);
        Assert.Contains(", ab", text);

        Assert.Equal(1, log.Clear());
        Assert.Empty(Directory.GetFiles(directory));
        log.Info("App", "après le vidage");
        Assert.Single(Directory.GetFiles(directory));
    }
}
