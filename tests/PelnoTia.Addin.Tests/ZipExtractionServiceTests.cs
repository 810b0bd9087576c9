/*
 * Tests ZipExtractionService: a zip is extracted beside itself into a folder named after it,
 * FindRfaFiles searches that folder recursively for .rfa files, and blank or missing paths are
 * refused with their messages.
 */
using System.IO.Compression;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class ZipExtractionServiceTests
{
    [Fact]
    public void ExtractsZipBesideItAndFindsNestedRfaFiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var zipPath = Path.Combine(folder, "kit.zip");
        // Two .rfa entries, one in a subfolder, plus a text file that FindRfaFiles must skip.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "a.rfa", "sub/b.rfa", "leia-me.txt" })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(name);
        }

        var service = new ZipExtractionService();
        var extracted = service.ExtractZipToFolder(zipPath);

        // kit.zip extracts to a sibling folder named kit.
        Assert.Equal(Path.Combine(folder, "kit"), extracted);
        Assert.Equal(new[] { "a.rfa", "b.rfa" }, service.FindRfaFiles(extracted).Select(Path.GetFileName).OrderBy(n => n));
        // Extracting again returns the same folder without throwing.
        Assert.Equal(extracted, service.ExtractZipToFolder(zipPath));
    }

    [Fact]
    public void InvalidOrMissingPathsAreRefusedWithTheirMessages()
    {
        var service = new ZipExtractionService();
        // A blank path is refused with exactly Exception and this message.
        Assert.Equal("Arquivo ZIP inválido.", Assert.Throws<Exception>(() => service.ExtractZipToFolder(" ")).Message);
        Assert.StartsWith("Arquivo ZIP não encontrado:", Assert.Throws<Exception>(() => service.ExtractZipToFolder("/nao/existe.zip")).Message);
        Assert.StartsWith("Pasta não encontrada:", Assert.Throws<Exception>(() => service.FindRfaFiles("/nao/existe")).Message);
    }
}
