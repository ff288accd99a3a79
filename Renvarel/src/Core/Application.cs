/*
 * Holds the host environment, HTTP context accessor and cache, and resolves the acting user id.
 * UserId returns the id set by LogonAs until LogoffAs clears it. Otherwise it reads the name claim
 * of the current HTTP user through AuthHandler, and in the Development environment a missing or
 * non-numeric id (0) becomes 1000.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

using Renvarel.Context;
using Renvarel.Identity;

namespace Renvarel.Core
{
    public class Application
    {
        public readonly IWebHostEnvironment Environment;
        public readonly IHttpContextAccessor ContextAccessor;
        public readonly ApplicationCache Cache;

        public DbContextOptions DbContextOptions;
        private int? logonAsUserId;

        public Application(IWebHostEnvironment env, IHttpContextAccessor contextAccessor, ApplicationCache cache)
        {
            Environment = env;
            ContextAccessor = contextAccessor;
            Cache = cache;
        }

        public int UserId
        {
            get
            {
                if (logonAsUserId.HasValue)
                {
                    return logonAsUserId.Value;
                }

                // Needs an active HttpContext; outside a request ContextAccessor.HttpContext is
                // null.
                int result = AuthHandler.UserId(ContextAccessor.HttpContext.User);
                if (Environment.IsDevelopment() && result == 0)
                {
                    return 1000;
                }

                return result;
            }
        }

        public void LogonAs(int userId) { logonAsUserId = userId; }
        public void LogoffAs() { logonAsUserId = null; }
    }
}
