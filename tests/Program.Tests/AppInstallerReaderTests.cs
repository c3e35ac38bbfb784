/*
 * Checks AppInstallerReader.GetVersionFromAppInstaller on in-memory streams. The Version attribute
 * of an AppInstaller root is returned, and a root without it gives null. Text that is not XML is
 * expected to throw InvalidOperationException, and a disposed stream ArgumentException.
 */
using System.Text;
using Eryph.App.Services;

namespace Program.Tests;

public class AppInstallerReaderTests
{
    /// <summary>
    /// Each call wraps the UTF-8 bytes of the text in a new stream.
    /// </summary>
    private static MemoryStream Document(string xml) => new(Encoding.UTF8.GetBytes(xml));

    [Fact]
    public void Reads_the_version_of_an_appinstaller_document()
    {
        var version = AppInstallerReader.GetVersionFromAppInstaller(Document(
            """<AppInstaller xmlns="http://schemas.microsoft.com/appx/appinstaller/2018" Version="1.2.3.0" Uri="https://host/app.appinstaller" />"""));

        Assert.Equal("1.2.3.0", version);
    }

    [Fact]
    public void Missing_version_is_null_and_bad_input_throws()
    {
        Assert.Null(AppInstallerReader.GetVersionFromAppInstaller(Document("<AppInstaller />")));
        Assert.Throws<InvalidOperationException>(() =>
            AppInstallerReader.GetVersionFromAppInstaller(Document("not xml")));

        var closed = Document("<AppInstaller />");
        closed.Dispose();
        Assert.Throws<ArgumentException>(() => AppInstallerReader.GetVersionFromAppInstaller(closed));
    }
}
