/*
 * Sends a text message to a Slack channel under a given username and returns a string.
 */
using System.Threading.Tasks;

namespace telmeRex.ServicePlatform.Notifications.Slack.Models
{
    public interface ISlackNotificartionSender
    {
        Task<string> SendMessageAsync(string message, string channel, string username);
    }
}
