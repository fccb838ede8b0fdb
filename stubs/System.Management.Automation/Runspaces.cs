// Stand-in for Windows PowerShell 5.1's System.Management.Automation, which is part of Windows and
// not on Mono: the members mideDor calls. Every pipeline is handed to the real PowerShell engine in
// stubs/PowerShellHost (see HostConnection).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class Command
    {
        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; private set; }

        public bool IsScript { get; private set; }
    }

    public class Runspace
    {
        private static int lastId;
        internal readonly int id = Threading.Interlocked.Increment(ref lastId);

        internal Runspace()
        {
        }

        public void Open()
        {
            HostConnection.Send("open", id, null);
        }

        public void Close()
        {
            HostConnection.Send("close", id, null);
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new Collection<Command>();
            Error = new PipelineReader<object>();
        }

        public Collection<Command> Commands { get; private set; }

        /// <summary>The texts of the error stream, filled by Invoke.</summary>
        public PipelineReader<object> Error { get; private set; }

        public Collection<PSObject> Invoke()
        {
            HostConnection.Reply reply = HostConnection.Send("invoke", runspace.id, Commands);
            foreach (string error in reply.errors)
            {
                Error.Write(error);
            }
            return reply.output;
        }

        /// <summary>The host keeps nothing of a pipeline once Invoke has answered: nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class PipelineReader<T>
    {
        private readonly Queue<T> items = new Queue<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T Read()
        {
            return items.Dequeue();
        }

        internal void Write(T item)
        {
            items.Enqueue(item);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }

        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace();
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }

        /// <summary>Every runspace lives in the host process, so this is a runspace like the others.</summary>
        public static Runspace CreateOutOfProcessRunspace(TypeTable typeTable)
        {
            return new Runspace();
        }
    }

    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        /// <summary>Snap-ins are Windows PowerShell's alone: none is loaded here.</summary>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
        }
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>The host loads its stand-in module, which holds these modules' cmdlets, into every runspace.</summary>
        public void ImportPSModule(string[] name)
        {
        }
    }

    public class TypeTable
    {
        public static TypeTable LoadDefaultTypeFiles()
        {
            return new TypeTable();
        }
    }
}
