using System.IO;
using TrampledPaths;
using Vintagestory.Server;
using Xunit;

namespace TrampledPaths.Tests;

public class JobTests
{
    [Fact]
    public void StartWritesDefaultConfig()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var server = new InMemoryServer(dir);
        server.Start(typeof(TrampledPathsModSystem).Assembly);
        Assert.True(File.Exists(Path.Combine(dir, "ModConfig", "trampledpaths.json")));
    }
}
