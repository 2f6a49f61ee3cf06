// Starts the stand-ins for the outside servers that the example talks to (see README):
// Vault on http://localhost:8200, the Slack webhook on http://localhost:5091 and the auth service on
// http://localhost:5090.
namespace Stubs;

public static class StubsProgram
{
    public static Task Main(string[] args) =>
        Task.WhenAll(VaultStub.Create(args).RunAsync(), SlackWebhookStub.Create(args).RunAsync(), AuthServiceStub.Create(args).RunAsync());
}
