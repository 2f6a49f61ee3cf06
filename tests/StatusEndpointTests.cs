/*
 * Checks that the example host's /status endpoint answers 200 with a StatusMetadata body whose
 * GitCommitHash reads "Unknown" in this build.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using telmeRex.ServicePlatform.Models.Shared;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class StatusEndpointTests(ExampleFactory factory)
{
    [Fact]
    public async Task Status_answers_the_build_metadata()
    {
        var response = await factory.CreateClient().GetAsync("/status");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var metadata = await response.Content.ReadFromJsonAsync<StatusMetadata>();
        Assert.Equal("Unknown", metadata!.GitCommitHash);
    }
}
