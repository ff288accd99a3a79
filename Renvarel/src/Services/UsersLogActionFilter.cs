/*
 * MVC action filter that records one UsersLog row per action unless the request path starts with
 * an excluded segment. OnActionExecuting builds the entry from the user, module, path, query
 * string, host and start time. When UsersLogging is true, OnActionExecuted stamps the end time and
 * saves the entry through the shared context. ExcludedLogUrls is static and loaded from
 * configuration by the constructor.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc;
using Renvarel.Core;
using Renvarel.Context;
using Microsoft.AspNetCore.Hosting;
using NLog;
using Microsoft.Extensions.DependencyInjection;

namespace Renvarel.Services
{
    public class UsersLogActionFilter : IActionFilter
    {
        private readonly Application application;
        private readonly IWebHostEnvironment env;
        private readonly SharedDbContext db;
        /// <summary>
        /// Carries the entry from OnActionExecuting to OnActionExecuted of the same instance; it
        /// stays null for excluded paths, so nothing is saved for them.
        /// </summary>
        private UsersLog log;
        private readonly bool logging;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public UsersLogActionFilter(IWebHostEnvironment env, IConfiguration configuration, Application application, SharedDbContext db)
        {
            // A missing setting means false; text other than true or false makes bool.Parse throw
            // in the constructor.
            logging = bool.Parse(configuration["UsersLogging"] ?? "False");
            // Loaded once and kept for later instances; a missing section yields null, so each new
            // instance reads the configuration again.
            if (ExcludedLogUrls == null)
                ExcludedLogUrls = configuration.GetSection("ExcludedLogUrls").Get<string[]>();

            this.application = application;
            this.env = env;
            this.db = db;
        }

        static string[] ExcludedLogUrls;

        public void OnActionExecuting(ActionExecutingContext context)
        {
            try
            {
                if(ExcludedLogUrls != null)
                    foreach (string path in ExcludedLogUrls)
                        if (context.HttpContext.Request.Path.StartsWithSegments(path))
                            return;

                log = new UsersLog()
                {
                    UserId = application.UserId,
                    Module = env.ApplicationName,
                    Url = context.HttpContext.Request.Path,
                    Request = context.HttpContext.Request.QueryString.ToString(),
                    Host = context.HttpContext.Request.Host.ToString(),
                    TimeStart = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                // Errors while building the entry are logged and the action still runs, with log
                // possibly left null.
                logger.Error(ex);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            // Logged stops the same entry from being added and saved twice if this callback runs
            // again on the instance.
            if (logging && (log != null) && !log.Logged)
            {
                log.Logged = true;
                log.TimeEnd = DateTime.Now;
                // A failed action's pending changes are dropped, so that only the log row is saved.
                if (context.Exception != null)
                {
                    db.DetachAllEntities();
                }
                db.UsersLogs.Add(log);
                // Saves synchronously on the request's shared context, which also writes any other
                // pending changes of a successful action.
                db.SaveChanges();
            }
        }
    }
}
