// Starts the stand-ins for the outside servers that the example talks to (see README):
// Vault on http://localhost:8200 and the Slack webhook on http://localhost:5091.
namespace Stubs;

public static class StubsProgram
{
    public static Task Main(string[] args) =>
        Task.WhenAll(VaultStub.Create(args).RunAsync(), SlackWebhookStub.Create(args).RunAsync());
}
