using System;
using System.IO;
using System.Linq;
using Dravira.Downloads;
using Xunit;

public class DownloaderTests
{
    const string Digest = "0b20caeea7af5507ec3bdc63ff5a141a28506279d2cfec909c417ecb308d3f93";
    const string Upscaler = "https://objectstorage.us-phoenix-1.oraclecloud.com/n/ax6ygfvpvzka/b/open-modeldb-files/o/2x-spanx2-ch48.pth";

    static string Code(Action action)
    {
        return Assert.Throws<IOException>(action).Message;
    }

    static string Request(string json)
    {
        string file = Path.Combine(Programs.Folder(), "request.json");
        File.WriteAllText(file, json);
        return "\"" + file + "\"";
    }

    [Fact]
    public void SelfCheckVerifiesNativeArm64()
    {
        string output;
        Assert.Equal(0, Programs.Downloader("--self-check", out output));
        Assert.Equal("SPARK-DOWNLOADER: native ARM64 verified", output.Trim());
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"parentId\":7,\"entries\":[]}", 0, null)]
    [InlineData("{\"schemaVersion\":1,\"parentId\":7,\"entries\":[{\"root\":\"dl\",\"relative\":\"a.bin\",\"url\":\"https://example.com/a.bin\",\"bytes\":4}]}", 1, "DOWNLOAD-SOURCE-NOT-APPROVED")]
    [InlineData("{\"schemaVersion\":1,\"entries\":[]}", 1, "DOWNLOAD-PARENT-REQUIRED")]
    public void RequestEndsWithItsExitCodeAndOneErrorLine(string json, int exit, string code)
    {
        string output;
        Assert.Equal(exit, Programs.Downloader(Request(json), out output));
        string[] lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (code == null) Assert.Empty(lines);
        else Assert.Equal("HAVALDOWNLOAD:{\"type\":\"error\",\"message\":\"" + code + "\"}", Assert.Single(lines));
    }

    [Theory]
    [InlineData("https://huggingface.co/Qwen/Qwen-Image-2.1/resolve/0123456789abcdef0123456789abcdef01234567/vae/model.safetensors")]
    [InlineData("https://www.python.org/ftp/python/3.13.13/python-3.13.13-arm64.exe")]
    [InlineData("https://files.pythonhosted.org/packages/ab/cd/wheel.whl")]
    [InlineData("https://pypi.nvidia.com/nvtorch_oot_nightly/torch.whl")]
    [InlineData("https://codeload.github.com/huggingface/diffusers/zip/0123456789abcdef0123456789abcdef01234567")]
    [InlineData("https://github.com/electron/electron/releases/download/v1/electron.zip")]
    public void SourceApprovesTheListedHostsAndPaths(string url)
    {
        Downloader.Source(new Entry { url = url, bytes = 1, sha256 = Digest });
    }

    [Theory]
    [InlineData("https://huggingface.co/Qwen/Qwen-Image-2.1/resolve/main/model.safetensors")]
    [InlineData("https://www.python.org/ftp/python/3.12.0/python.exe")]
    [InlineData("https://github.com/other/project/releases/download/v1/a.zip")]
    public void SourceRefusesOtherPaths(string url)
    {
        Assert.Equal("DOWNLOAD-SOURCE-NOT-APPROVED", Code(() => Downloader.Source(new Entry { url = url, bytes = 1, sha256 = Digest })));
    }

    [Theory]
    [InlineData("http://files.pythonhosted.org/packages/a.whl")]
    [InlineData("https://files.pythonhosted.org:8443/packages/a.whl")]
    [InlineData("https://user:secret@files.pythonhosted.org/packages/a.whl")]
    [InlineData("https://files.pythonhosted.org/packages/a.whl#part")]
    [InlineData("packages/a.whl")]
    public void SourceRequiresPlainHttps(string url)
    {
        Assert.Equal("DOWNLOAD-HTTPS-REQUIRED", Code(() => Downloader.Source(new Entry { url = url, bytes = 1, sha256 = Digest })));
    }

    [Theory]
    [InlineData(0L, Digest, null)]
    [InlineData(1099511627777L, Digest, null)]
    [InlineData(1L, null, null)]
    [InlineData(1L, "abc", "NVIDIA Corporation")]
    public void SourceRefusesAnUnprovableIdentity(long bytes, string sha256, string publisher)
    {
        Assert.Equal("DOWNLOAD-IDENTITY-INVALID", Code(() => Downloader.Source(new Entry { url = "https://pypi.nvidia.com/nvtorch_oot_nightly/a.whl", bytes = bytes, sha256 = sha256, publisher = publisher })));
    }

    [Fact]
    public void PinnedUpscalerNeedsItsLocalCopyExactIdentityAndNoQuery()
    {
        Downloader.Source(new Entry { url = Upscaler, local = "bundled.pth", bytes = 8942586, sha256 = Digest });
        Assert.Equal("DOWNLOAD-SOURCE-NOT-APPROVED", Code(() => Downloader.Source(new Entry { url = Upscaler, bytes = 8942586, sha256 = Digest })));
        Assert.Equal("DOWNLOAD-SOURCE-NOT-APPROVED", Code(() => Downloader.Source(new Entry { url = Upscaler + "?v=2", local = "bundled.pth", bytes = 8942586, sha256 = Digest })));
        Assert.Equal("DOWNLOAD-SOURCE-NOT-APPROVED", Code(() => Downloader.Source(new Entry { url = Upscaler, local = "bundled.pth", bytes = 9004922, sha256 = Digest })));
    }

    [Theory]
    [InlineData("https://www.python.org/a", "https://www.python.org/b", true)]
    [InlineData("https://huggingface.co/a", "https://cas-bridge.xet.hf.co/b", true)]
    [InlineData("https://huggingface.co/a", "https://cdn-lfs.huggingface.co/b", true)]
    [InlineData("https://github.com/a", "https://release-assets.githubusercontent.com/b", true)]
    [InlineData("https://pypi.nvidia.com/a", "https://github.com/NVIDIA/pytorch-windows-ci/releases/download/v1/b.whl", true)]
    [InlineData("https://pypi.nvidia.com/a", "https://github.com/other/project/b", false)]
    [InlineData("https://download.pytorch.org/a", "https://download-r2.pytorch.org/b", true)]
    [InlineData("https://files.pythonhosted.org/a", "https://objects.githubusercontent.com/b", false)]
    [InlineData("https://huggingface.co/a", "https://evil.co/b", false)]
    public void RedirectFollowsOnlyTrustedHops(string original, string next, bool trusted)
    {
        Assert.Equal(trusted, Downloader.Redirect(new Uri(original), new Uri(next)));
    }

    [Fact]
    public void RedirectToPlainHttpThrows()
    {
        Assert.Equal("DOWNLOAD-HTTPS-REQUIRED", Code(() => Downloader.Redirect(new Uri("https://www.python.org/a"), new Uri("http://www.python.org/b"))));
    }

    [Theory]
    [InlineData("dl", "/etc/passwd")]
    [InlineData("dl", "models/../../a.bin")]
    [InlineData("dl", "./a.bin")]
    [InlineData("dl", "a.bin:stream")]
    [InlineData("dl", "a.bin.")]
    [InlineData("dl", "a.bin ")]
    [InlineData(" ", "a.bin")]
    public void DestinationRefusesUnsafeNames(string root, string relative)
    {
        Assert.Equal("DOWNLOAD-PATH-INVALID", Code(() => Downloader.Destination(new Entry { root = root, relative = relative })));
    }

    [Theory]
    [InlineData(2, 0, 6)]
    [InlineData(1, -1, 6)]
    [InlineData(1, 0, 0)]
    [InlineData(1, 0, 11)]
    [InlineData(1, 4097, 6)]
    public void RunRefusesAnInvalidJob(int schemaVersion, int entries, int attempts)
    {
        var job = new Job { schemaVersion = schemaVersion, attempts = attempts, entries = entries < 0 ? null : Enumerable.Range(0, entries).Select(i => new Entry()).ToArray() };
        Assert.Equal("DOWNLOAD-JOB-INVALID", Code(() => new Downloader(job, Downloader.Network, line => { }).Run()));
    }
}
