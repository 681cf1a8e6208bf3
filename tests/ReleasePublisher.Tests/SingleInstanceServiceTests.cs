using ReleasePublisher.Services;
using Xunit;

namespace ReleasePublisher.Tests;

public class SingleInstanceServiceTests
{
    [Fact]
    public void OnlyTheFirstClaimIsPrimaryAndItHearsALaterLaunch()
    {
        // A unique name keeps other processes and runs from claiming or answering this instance.
        var name = "ReleasePublisher.Tests." + Guid.NewGuid().ToString("N");
        var primary = new SingleInstanceService(name);
        Assert.True(primary.TryBecomePrimary());
        using var activated = new ManualResetEventSlim();
        primary.ActivationRequested += (_, _) => activated.Set();
        primary.StartListening();

        using (var secondary = new SingleInstanceService(name))
        {
            Assert.False(secondary.TryBecomePrimary());
            secondary.RequestActivation();
        }

        // Activation arrives on the listener asynchronously, hence the wait.
        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
        // Once the primary is disposed, the name is free for a new primary.
        primary.Dispose();
        using var later = new SingleInstanceService(name);
        Assert.True(later.TryBecomePrimary());
        // With no primary listening, a request gives up by itself.
        new SingleInstanceService(name + ".none").RequestActivation();
    }
}
