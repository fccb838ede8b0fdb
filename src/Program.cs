/*
 * Starts a Nancy self-host on the given url, sharing one ExchangeSessionManager, and blocks until
 * SIGINT or SIGTERM arrives. It then stops the host, disposes the sessions and closes the log.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;
using Nancy.Hosting.Self;

namespace mideDor
{
    public class Program
    {
        /// <summary>
        /// mideDor.exe [url]: serves on the url, http://localhost:8080/ by default, until Ctrl+C or SIGTERM.
        /// </summary>
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://localhost:8080/";
            var stopSignals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };

            Logger.openLog();
            var sessionManager = new ExchangeSessionManager();
            var host = new NancyHost(new Bootstrapper(sessionManager), new HostConfiguration { RewriteLocalhost = false }, new Uri(url));
            host.Start();
            Logger.info("Listening on " + url);
            Console.WriteLine("Listening on " + url);

            UnixSignal.WaitAny(stopSignals);
            // The host stops before the session manager is disposed, so no request is still using
            // it.
            host.Stop();
            sessionManager.Dispose();
            Logger.closeLog();
        }
    }
}
