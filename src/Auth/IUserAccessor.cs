using System;

namespace telmeRex.ServicePlatform.Auth
{
    public interface IUserAccessor
    {
        // id юзера
        int GetUserId();

        Guid GetUserGuid();
        /// <summary>
        /// The implementation returns null when there is no HttpContext.
        /// </summary>
        string GetRequestId();
        // id организации
        Guid GetOrganisationId();

        // id терминала
        Guid GetTerminalGuid();

        // есть ли роль у пользователя
        bool IsInRole(string role);

        bool? IsMobileClient();

        int? GetClientVersion();
        /// <summary>
        /// True for non-mobile clients; false when the client type is unknown.
        /// </summary>
        bool IsNewVersion(int minVersion);

        int? GetRestaurantId();
        string? GetNameIdentifier();

    }
}
