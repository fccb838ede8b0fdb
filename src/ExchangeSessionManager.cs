/*
 * Hands out ExchangeSession objects from one list, locked on that list so that concurrent callers
 * never build two sessions for the same settings. Each getSession call first disposes and drops
 * sessions idle longer than ExchangeSession.ONEHOURTICKS. It then returns the first session whose
 * isReusable accepts the arguments, or builds and stores a new one, so idle sessions are swept
 * only while getSession runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace mideDor
{
    /// <summary>
    /// The one keeper of ExchangeSessions in the process: a session is reused for the same
    /// credentials, and one unused for an hour is disposed.
    /// </summary>
    public class ExchangeSessionManager : IDisposable
    {
        private readonly List<ExchangeSession> sessions = new List<ExchangeSession>();

        public ExchangeSession getSession(string server, string dc, string username, string password, string appId, string certThumbprint, string org, string tenantId)
        {
            lock (sessions)
            {
                // ToList snapshots the expired sessions, so removing them does not change the list
                // being enumerated.
                foreach (ExchangeSession expired in sessions.Where(s => DateTime.Now.Ticks - s.lastUsed > ExchangeSession.ONEHOURTICKS).ToList())
                {
                    sessions.Remove(expired);
                    expired.Dispose();
                }

                ExchangeSession session = sessions.FirstOrDefault(s => s.isReusable(server, dc, username, password, appId, certThumbprint, org, tenantId));
                if (session == null)
                {
                    session = new ExchangeSession(server, dc, username, password, appId, certThumbprint, org, tenantId);
                    sessions.Add(session);
                }
                return session;
            }
        }

        public void Dispose()
        {
            lock (sessions)
            {
                sessions.ForEach(s => s.Dispose());
                sessions.Clear();
            }
        }
    }
}
