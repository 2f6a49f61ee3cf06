using Newtonsoft.Json;

namespace telmeRex.ServicePlatform.Notifications.Slack.Models;

/// <summary>
/// Body of a webhook post: the channel, the sender's name and the message text.
/// </summary>
public record SlackRequest<TChannel, TUsername, TText>(
    [property: JsonProperty("channel")] TChannel Channel,
    [property: JsonProperty("username")] TUsername Username,
    [property: JsonProperty("text")] TText Text);
