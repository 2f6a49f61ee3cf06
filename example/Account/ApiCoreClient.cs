namespace Example.Account;

// The auth service's API, called as this service (a bearer token from S2SAuth) or as a terminal user (Basic).
public interface IServiceApiCore
{
    Task<string> GetCurrentUserAsync();
}

public interface ITerminalApiCore
{
    Task<string> GetCurrentUserAsync();
}

public class ApiCoreClient(HttpClient client) : IServiceApiCore, ITerminalApiCore
{
    public Task<string> GetCurrentUserAsync() => client.GetStringAsync("users/me");
}
