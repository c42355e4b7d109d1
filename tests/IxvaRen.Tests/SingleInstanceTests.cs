using Xunit;

namespace IxvaRen.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public async Task ASecondCopyHandsItsFilesToTheFirst()
    {
        var app = new AppIdentity("IxvaRenTests", "org.example.ixvarentests");
        var dir = Directory.CreateTempSubdirectory("ixvaren-instance").FullName;
        // The first copy claims the folder and listens, as the app does at start.
        Assert.False(SingleInstance.HandedOff(app, dir, []));
        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        var listener = SingleInstance.Listen(SingleInstance.PipeName(app, dir), files => received.TrySetResult(files));

        Assert.True(SingleInstance.HandedOff(app, dir, ["--data-dir", dir, "card.vcf", "--dev", "mailto:bob@localhost"]));
        Assert.Equal([Path.GetFullPath("card.vcf"), "mailto:bob@localhost"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // With the first copy not listening, a launch still doesn't run beside it on the same folder.
        listener.Dispose();
        Assert.True(SingleInstance.HandedOff(app, dir, []));
    }
}
