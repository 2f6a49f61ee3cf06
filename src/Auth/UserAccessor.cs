/*
 * Reads identity data for the current request from the user's claims and the query string through
 * IHttpContextAccessor.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using telmeRex.ServicePlatform.Auth;

namespace telmeRex.ServicePlatform.Auth
{
    public class UserAccessor : IUserAccessor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        public UserAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }


        // id юзера
        public int GetUserId()
        {
            // int.Parse throws when there is no context or claim, or when the claim is not a whole
            // number, for example a GUID.
            return int.Parse(_httpContextAccessor.HttpContext?.User
                               .FindFirstValue(ClaimTypes.NameIdentifier));
        }

        public Guid GetUserGuid()
        {
            // Guid.Parse throws when the UserId claim is missing or malformed.
            return Guid.Parse(_httpContextAccessor.HttpContext?.User.FindFirstValue("UserId"));
        }

        public string? GetRequestId()
        {
            return _httpContextAccessor.HttpContext?.TraceIdentifier;
        }
        // id организации
        public Guid GetOrganisationId()
        {
            return Guid.Parse(_httpContextAccessor.HttpContext?.User
                               .FindFirstValue("OrganisationId"));

        }

        // id терминала
        public Guid GetTerminalGuid()
        {
            // Reads the same NameIdentifier claim as GetUserId but parses it as a Guid, so for any
            // one principal at most one of the two can succeed.
            return Guid.Parse(_httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier));
        }

        // есть ли роль у пользователя
        public bool IsInRole(string role)
        {
            return _httpContextAccessor.HttpContext?.User.IsInRole(role) == true;
        }

        public bool? IsMobileClient()
        {
            // A missing parameter gives an empty string, so only "1" and "0" map to a value;
            // anything else, including "true", gives null.
            string? query = _httpContextAccessor.HttpContext?.Request.Query["isMobile"].ToString();

            switch (query)
            {
                case "1":
                    {
                        return true;
                    }
                case "0":
                    {
                        return false;
                    }
                default:
                    {
                        return null;
                    }
            }
            
        }

        public int? GetClientVersion()
        {
            string? query = _httpContextAccessor.HttpContext?.Request.Query["ver"].ToString();

            int val;
            // A missing or non-numeric ver yields null instead of an exception.
            if (!int.TryParse(query, out val))
            {
                return null;
            }
            return val;
        }

        /// <summary>
        /// Non-mobile clients (isMobile=0) always pass, and mobile clients pass only when ver is at
        /// least minVersion; for example ver=12 with minVersion 10 passes. A mobile request without
        /// ver compares null &gt;= 10, which is false, and a request with no isMobile value also
        /// fails.
        /// </summary>
        public bool IsNewVersion(int minVersion)
        {
            var isMobile = IsMobileClient();
            if (isMobile == false) return true;
            if (isMobile == true)
            {
                return GetClientVersion() >= minVersion;
            }
            return false;
        }

        public int? GetRestaurantId()
        {
            string? val = _httpContextAccessor.HttpContext?.User.FindFirstValue("RestaurantId");
            int number;
            // Unlike the Guid getters, a missing or non-numeric RestaurantId claim returns null
            // instead of throwing.
            if (!int.TryParse(val, out number))
            {
                return null;
            }
            return number;

        }

        public string? GetNameIdentifier()
        {
            if (_httpContextAccessor.HttpContext == null)
                return null;
                    
            return _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
        }
    }
}
