// Stand-in host for Windows PowerShell 5.1's engine: stubs/System.Management.Automation starts this
// process and sends it one JSON request a line; each pipeline runs in the real PowerShell engine,
// in one runspace per stand-in Runspace, with the stand-in module StandIn/StandIn.psm1 loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.Json;
using System.Text.Json.Nodes;

// Answers each JSON request line from standard input with one JSON reply line: "open" creates the
// runspace of that id, "close" disposes it, and other ops run their commands as one pipeline
// there, replying with encoded output, error texts and any exception's type and message. Runspaces
// still open when input ends are disposed.
var protocol = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
Console.SetOut(Console.Error); // anything else written to the console stays off the protocol

var initial = InitialSessionState.CreateDefault();
initial.ImportPSModule(new[] { Path.Combine(AppContext.BaseDirectory, "StandIn", "StandIn.psm1") });
// The stand-in directory: one table shared by every runspace for as long as this process lives.
initial.Variables.Add(new SessionStateVariableEntry("StandInDirectory", Hashtable.Synchronized(new Hashtable()), "The stand-in servers' data"));

var runspaces = new Dictionary<int, Runspace>();
var options = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default };
string line;
while ((line = Console.In.ReadLine()) != null)
{
    var request = JsonNode.Parse(line);
    int id = (int)request["runspace"];
    var reply = new JsonObject { ["output"] = new JsonArray(), ["errors"] = new JsonArray() };
    try
    {
        switch ((string)request["op"])
        {
            case "open":
                runspaces[id] = RunspaceFactory.CreateRunspace(initial);
                runspaces[id].Open();
                break;
            case "close":
                if (runspaces.Remove(id, out var closed))
                {
                    closed.Dispose();
                }
                break;
            default:
                if (!runspaces.TryGetValue(id, out var runspace))
                {
                    throw new InvalidRunspaceStateException("The runspace is not open.");
                }
                var pipeline = runspace.CreatePipeline();
                foreach (var command in request["commands"].AsArray())
                {
                    pipeline.Commands.Add(new Command((string)command["text"], (bool)command["isScript"]));
                }
                foreach (var item in pipeline.Invoke())
                {
                    reply["output"].AsArray().Add(Encode(item, 0));
                }
                foreach (var error in pipeline.Error.NonBlockingRead())
                {
                    reply["errors"].AsArray().Add(error.ToString());
                }
                break;
        }
    }
    catch (Exception e)
    {
        var inner = e is ActionPreferenceStopException or CmdletInvocationException && e.InnerException != null ? e.InnerException : e;
        reply["exception"] = new JsonObject { ["type"] = inner.GetType().FullName, ["message"] = inner.Message };
    }
    protocol.WriteLine(reply.ToJsonString(options));
}
foreach (var runspace in runspaces.Values)
{
    runspace.Dispose();
}

// Nulls stay; strings, numbers and booleans are values; other simple values their text;
// tables and objects their names and values, nested; collections arrays.
static JsonNode Encode(object value, int depth)
{
    if (value is PSObject wrapped && wrapped.BaseObject is not PSCustomObject)
    {
        value = wrapped.BaseObject;
    }
    switch (value)
    {
        case null:
            return null;
        case string or char or Guid or Enum or DateTime or DateTimeOffset or TimeSpan or Uri or System.Security.SecureString:
            return value is System.Security.SecureString ? null : JsonValue.Create(value.ToString());
        case bool b:
            return JsonValue.Create(b);
        case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
            return JsonValue.Create(Convert.ToDecimal(value));
        case SwitchParameter s:
            return JsonValue.Create(s.IsPresent);
    }
    // Past depth 5 any value not matched above becomes its text, which bounds nesting.
    if (depth > 5)
    {
        return JsonValue.Create(value.ToString());
    }
    if (value is IDictionary dictionary)
    {
        var table = new JsonObject();
        foreach (DictionaryEntry entry in dictionary)
        {
            table[entry.Key.ToString()] = Encode(entry.Value, depth + 1);
        }
        return table;
    }
    if (value is IEnumerable items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(Encode(item, depth + 1));
        }
        return array;
    }
    var result = new JsonObject();
    foreach (var property in PSObject.AsPSObject(value).Properties)
    {
        object propertyValue;
        try
        {
            propertyValue = property.Value;
        }
        catch (Exception)
        {
            continue;
        }
        result[property.Name] = Encode(propertyValue, depth + 1);
    }
    return result;
}
