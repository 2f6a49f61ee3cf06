/*
 * Posts a chat message to Slack through an injected HttpClient and returns the raw response body.
 * Channel, username and text are serialized as JSON and sent to a path built from the configured
 * token. Any failure is logged and rethrown as InvalidOperationException.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using telmeRex.ServicePlatform.Notifications.Slack.Models;
using Newtonsoft.Json;

namespace telmeRex.ServicePlatform.Notifications.Slack.Service;

public class SlackNotificartionService : ISlackNotificartionSender
{
    private readonly HttpClient _httpClient;
    private readonly SlackSetting _slackSetting;
    private readonly ILogger<SlackNotificartionService> _logger;

    public SlackNotificartionService(HttpClient client, IOptions<SlackSetting> config,
        ILogger<SlackNotificartionService> logger)
    {
        _slackSetting = config.Value;
        _logger = logger;
        _httpClient = client;
    }

    public async Task<string> SendMessageAsync(string message, string channel, string username)
    {
        HttpResponseMessage? response = null;
        try
        {
            var requestContent = new StringContent(JsonConvert.SerializeObject(new SlackRequest<string, string, string>(channel, username, message)), Encoding.UTF8, "application/json");
            // The path is relative, so it resolves against the HttpClient's base address, and the
            // token becomes part of the URL.
            response = await _httpClient.PostAsync($"services/{_slackSetting.Token}",
                requestContent);

            using (response)
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
        catch (Exception e)
        {
            // The token is masked in this message. The status reads "response is null" when the
            // POST itself threw, and a non-success status arrives here through
            // EnsureSuccessStatusCode.
            var errorMessage = $"Failed to send request by url: services/*** " +
                               $"[Status: {response?.ReasonPhrase ?? "response is null"}] " +
                               $"[Message: {e.Message}] ";
            _logger.LogError(e, errorMessage);
            throw new InvalidOperationException(errorMessage, e);
        }
    }
}
