// Stand-in for Windows PowerShell 5.1's System.Management.Automation: the line protocol to
// stubs/PowerShellHost, a child process that runs each pipeline in the real PowerShell engine.
// One JSON object a line each way; the host's place is compiled into this assembly.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Remoting;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation.Runspaces
{
    internal static class HostConnection
    {
        private static readonly object gate = new object();
        private static Process host;

        internal class Reply
        {
            public Collection<PSObject> output = new Collection<PSObject>();
            public List<string> errors = new List<string>();
        }

        internal static Reply Send(string op, int runspace, IEnumerable<Command> commands)
        {
            var request = new JObject { ["op"] = op, ["runspace"] = runspace };
            if (commands != null)
            {
                request["commands"] = new JArray(commands.Select(c => new JObject { ["text"] = c.CommandText, ["isScript"] = c.IsScript }));
            }
            string line;
            lock (gate)
            {
                Process process = getHost();
                process.StandardInput.WriteLine(JsonConvert.SerializeObject(request, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
                process.StandardInput.Flush();
                line = process.StandardOutput.ReadLine();
                if (line == null)
                {
                    host = null;
                    throw new PSRemotingTransportException("The PowerShell host ended.");
                }
            }
            JObject answer = JObject.Parse(line);
            var exception = answer["exception"] as JObject;
            if (exception != null)
            {
                throw toException((string)exception["type"], (string)exception["message"]);
            }
            var reply = new Reply();
            foreach (JToken item in answer["output"])
            {
                reply.output.Add(item.Type == JTokenType.Null ? null : toPSObject(item));
            }
            reply.errors.AddRange(answer["errors"].Select(e => (string)e));
            return reply;
        }

        /// <summary>
        /// Only three exception types are rebuilt by name, and any other host failure becomes a
        /// RuntimeException with just the message, unlike Windows PowerShell 5.1, which throws the
        /// engine's own exception types.
        /// </summary>
        private static Exception toException(string type, string message)
        {
            if (type.EndsWith(".PSRemotingTransportException"))
            {
                return new PSRemotingTransportException(message);
            }
            if (type.EndsWith(".InvalidRunspaceStateException"))
            {
                return new InvalidRunspaceStateException(message);
            }
            if (type.EndsWith(".PSSnapInException"))
            {
                return new PSSnapInException(message);
            }
            return new RuntimeException(message);
        }

        private static PSObject toPSObject(JToken token)
        {
            var obj = token as JObject;
            if (obj == null)
            {
                return new PSObject(toValue(token));
            }
            // Properties are attached to a PSObject with no base object, so BaseObject is the
            // PSObject itself rather than the original .NET object a real pipeline returns.
            var result = new PSObject(null);
            foreach (JProperty property in obj.Properties())
            {
                result.Properties.Add(new PSPropertyInfo(property.Name, toValue(property.Value)));
            }
            return result;
        }

        /// <summary>Objects become PSObjects, collections arrays, the rest plain values.</summary>
        private static object toValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return toPSObject(token);
                case JTokenType.Array:
                    return token.Select(toValue).ToArray();
                default:
                    return ((JValue)token).Value;
            }
        }

        private static Process getHost()
        {
            if (host == null || host.HasExited)
            {
                string path = typeof(HostConnection).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .First(a => a.Key == "PowerShellHost").Value;
                var start = new ProcessStartInfo("dotnet", "\"" + path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                };
                host = Process.Start(start);
            }
            return host;
        }
    }
}
