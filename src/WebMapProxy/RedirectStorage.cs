/*
 * Keeps an in-memory map from organization id to redirect info, refreshed from the database on a
 * background thread and read by the proxy handlers on each request. Each pass loads the
 * organizations, resolves each one's effective redirect host and applies any changes under a write
 * lock, while lookups take the read lock. Until the first pass fills the map, every lookup returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WebMapProxy.DBLayer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebMapProxy
{
    public class RedirectStorage
    {
        private readonly IServiceProvider services;
        private readonly IHostApplicationLifetime lifeTime;
        private readonly SettingsDatabase settings;
        private readonly ILogger logger;

        private readonly Dictionary<string, RedirectItem> orgToHost = new Dictionary<string, RedirectItem>();

        private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();

        public RedirectStorage(IServiceProvider services, SettingsDatabase settings, ILogger<RedirectStorage> logger, IHostApplicationLifetime lifeTime)
        {
            this.services = services;
            this.lifeTime = lifeTime;
            this.settings = settings;
            this.logger = logger;
            // The background thread starts in the constructor and ends when ApplicationStopping is
            // signalled or the process exits.
            new Thread(refreshLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Between passes it waits Period seconds, with a minimum of 3; the wait returns true once
        /// shutdown begins, which ends the loop.
        /// </summary>
        private void refreshLoop()
        {
            do
            {
                var db = services.GetService<DBStorage>();
                try
                {
                    // When the RedirectHost inheritance flag is set the group's host is used,
                    // otherwise the organization's own; organizations left with a blank host are
                    // skipped.
                    var orgs = db.Orgs.Include(p => p.OrgGroup).ToArray()
                       .Select(p => new
                       {
                           p.ID,
                           p.UID,
                           RedirectHost = p.Inheritance.HasFlag(OrgInheritance.RedirectHost) ? p.OrgGroup?.RedirectHost : p.RedirectHost
                       })
                       .Where(p => !string.IsNullOrEmpty(p.RedirectHost?.Trim()))
                       .ToArray();
                    // Each organization is entered twice, under its ID and under its UID as
                    // strings. GroupBy keeps the first item per key and ID entries come first, so
                    // an ID that equals another organization's UID takes that key.
                    var newOrgs = orgs.Select(p => new { ID = p.ID.ToString(), Item = new RedirectItem(p.ID, p.UID, p.RedirectHost) })
                       .Concat(orgs.Select(p => new { ID = p.UID.ToString(), Item = new RedirectItem(p.ID, p.UID, p.RedirectHost) }))
                       .GroupBy(p => p.ID).ToDictionary(p => p.Key, p => p.First().Item);

                    // The write lock is taken only when the content differs, so an unchanged pass
                    // never blocks readers; entries are updated in place and stale keys are
                    // removed afterwards.
                    if (!collectionsEquals(orgToHost, newOrgs)) {
                        rwLock.EnterWriteLock();
                        foreach (var item in newOrgs)
                        {
                            if (orgToHost.ContainsKey(item.Key)) orgToHost[item.Key] = item.Value; else orgToHost.Add(item.Key, item.Value);
                        }

                        //remove old
                        foreach (var key in orgToHost.Where(p => !newOrgs.ContainsKey(p.Key)).ToArray())
                        {
                            orgToHost.Remove(key.Key);
                        }
                        rwLock.ExitWriteLock();
                    }
                }
                catch (Exception ex)
                {
                    // A failed pass keeps the previous map and is retried on the next cycle.
                    logger.LogWarning("Can't refresh organization list: {0}", (ex.InnerException ?? ex).Message);
                }
                finally
                {
                    db?.Dispose();
                }

            } while (!lifeTime.ApplicationStopping.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(settings.Period, 3))));
        }
        
        public RedirectItem GetRedirectHost(string id)
        {
            // A null or empty id returns null without locking; keys match exactly and
            // case-sensitively.
            if (string.IsNullOrEmpty(id)) return null;
            rwLock.EnterReadLock();
            var host = orgToHost.TryGetValue(id, out var redirectHost) ? redirectHost : null;
            rwLock.ExitReadLock();
            return host;
        }

        /// <summary>
        /// Compares the maps as sets of key:value text, so a change is seen only as far as
        /// RedirectItem.ToString shows it.
        /// </summary>
        private bool collectionsEquals(Dictionary<string, RedirectItem> c1, Dictionary<string, RedirectItem> c2) =>
           new HashSet<string>(c1.Select(p => p.Key + ":" + p.Value?.ToString())).SetEquals(c2.Select(p => p.Key + ":" + p.Value?.ToString()));
        
    }
}
