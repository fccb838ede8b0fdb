/*
 * Starts the service's Nancy host with its own ExchangeSessionManager on a free loopback port and
 * lets tests send JSON requests to it and read back the status and the parsed body. xunit builds
 * one instance for the "service" collection and disposes it after that collection's tests, so
 * records and sessions made by one test stay visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace mideDor.Tests
{
    /// <summary>The service as Program starts it, on a port of its own, for every test of the run.</summary>
    public class ServiceFixture : IDisposable
    {
        private readonly ExchangeSessionManager sessionManager = new ExchangeSessionManager();
        private readonly NancyHost host;
        private readonly HttpClient client;

        public ServiceFixture()
        {
            // Port 0 lets the system pick a free port, which is read and then released so the host
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = new Uri("http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();
            // With RewriteLocalhost false, Nancy listens on localhost as given instead of on a
            // wildcard address.
            host = new NancyHost(new Bootstrapper(sessionManager), new HostConfiguration { RewriteLocalhost = false }, url);
            host.Start();
            // Send waits up to five minutes on each call before the request fails.
            client = new HttpClient { BaseAddress = url, Timeout = TimeSpan.FromMinutes(5) };
            // As curl does: lists and true are negotiated, and without an Accept header Nancy looks for a view.
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        public static readonly Dictionary<string, string> OnPremises = new Dictionary<string, string>
        {
            { "server", "mail.example.test" }, { "username", "admin" }, { "password", "secret" },
        };

        /// <summary>
        /// Only server varies between callers; withOrg false leaves out the org header, as NoEx
        /// does.
        /// </summary>
        public static Dictionary<string, string> Msol(string server, bool withOrg = true)
        {
            var headers = new Dictionary<string, string>
            {
                { "server", server }, { "username", "admin@example.test" }, { "password", "secret" },
                { "appId", "app" }, { "certThumbprint", "ABC123" }, { "tenantId", "tenant" },
            };
            if (withOrg)
            {
                headers["org"] = "example.test";
            }
            return headers;
        }

        /// <summary>Sends the request and answers the status with the JSON body.</summary>
        public Tuple<HttpStatusCode, JToken> Send(string method, string path, Dictionary<string, string> headers, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            // The call blocks on Result, so each request ends before the test goes on.
            HttpResponseMessage response = client.SendAsync(request).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            // An empty body gives null instead of a parse error; a body such as true parses to a
            // JValue.
            return Tuple.Create(response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        public void Dispose()
        {
            // The host is stopped first, so the session manager is not disposed while the host
            // still takes requests.
            host.Stop();
            sessionManager.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
