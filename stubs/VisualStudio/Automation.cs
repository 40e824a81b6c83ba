// Stand-in for Visual Studio's automation model (EnvDTE) and its debugger, over this machine's
// processes. SPAttachExtension calls it through the envdte package's interfaces and SPVSExtension
// through its own embedded ones; Mono has no type equivalence, so every object is handed out as a
// ComObject that answers calls by member name, as COM dispatch would.
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Stubs;

namespace VisualStudio
{
    internal class ComObject : RealProxy, IRemotingTypeInfo
    {
        private readonly object target;

        private ComObject(object target) : base(typeof(IDispatch))
        {
            this.target = target;
        }

        public interface IDispatch
        {
        }

        public string TypeName { get; set; }

        /// <summary>
        /// Whatever interface the object is cast to, its calls go to the target's member of the
        /// same name.
        /// </summary>
        public static object Wrap(object target)
        {
            return new ComObject(target).GetTransparentProxy();
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            object result = target.GetType().GetMethod(call.MethodName).Invoke(target, args);
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
    }

    internal class AutomationProject
    {
        public object DTE => ComObject.Wrap(new Dte());
    }

    internal class Dte
    {
        public object Debugger => ComObject.Wrap(new Debugger());
    }

    internal class Debugger
    {
        public object LocalProcesses => ComObject.Wrap(new Processes());
    }

    internal class Processes
    {
        public IEnumerator GetEnumerator()
        {
            return RunningProcesses.All().Select(p => ComObject.Wrap(new LocalProcess(p))).ToList().GetEnumerator();
        }
    }

    internal class LocalProcess
    {
        public LocalProcess(Process process)
        {
            Name = RunningProcesses.ExecutablePath(process);
            ProcessID = process.Id;
        }

        public string Name { get; }

        public int ProcessID { get; }

        public void Attach()
        {
            Console.WriteLine($"Debugger: attached to {Name} (ID {ProcessID})");
        }
    }
}
