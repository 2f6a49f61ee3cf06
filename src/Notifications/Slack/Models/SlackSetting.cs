/*
 * Slack settings holding a webhook API value and a token.
 */
namespace telmeRex.ServicePlatform.Notifications.Slack.Models;

public class SlackSetting
{
    public string? WebhookApi{ get; set; }

    public string? Token { get; set; }
}
