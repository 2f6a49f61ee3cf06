using Microsoft.AspNetCore.Mvc.Testing;

namespace telmeRex.ServicePlatform.Tests;

// One example host for all tests that use it, so they share its database one at a time.
[CollectionDefinition(Name)]
public class ExampleHost : ICollectionFixture<WebApplicationFactory<Program>>
{
    public const string Name = "example host";

    // Polls until the condition holds, or fails after ten seconds.
    public static async Task WaitFor(Func<Task<bool>> condition)
    {
        for (var tries = 0; !await condition(); tries++)
        {
            Assert.True(tries < 100, "condition not met in time");
            await Task.Delay(100);
        }
    }
}
