// Stand-in for Windows PowerShell 5.1's System.Management.Automation, which is part of Windows and
// not on Mono: the members mideDor calls. Output objects come back from stubs/PowerShellHost.
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object baseObject;

        public PSObject(object baseObject)
        {
            this.baseObject = baseObject;
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        /// <summary>The value itself for strings, numbers and booleans; the object for the rest.</summary>
        public object BaseObject
        {
            get { return baseObject ?? this; }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        public override string ToString()
        {
            return baseObject != null ? baseObject.ToString() : base.ToString();
        }
    }

    public class PSPropertyInfo
    {
        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        /// <summary>The member of that name, in any case, or null.</summary>
        public T this[string name]
        {
            get { return members.Find(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        internal void Add(T member)
        {
            members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return members.GetEnumerator();
        }
    }

    /// <summary>A PowerShell failure that has no type of its own here.</summary>
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }
}

namespace System.Management.Automation.Remoting
{
    public class PSRemotingTransportException : RuntimeException
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InvalidRunspaceStateException : RuntimeException
    {
        public InvalidRunspaceStateException(string message) : base(message)
        {
        }
    }
}
