// Stand-in plumbing for the IDE's COM services: the IDE's interfaces are large, and a stand-in answers
// only the members its callers use. A transparent proxy claims the interfaces and hands each call to
// the member of that name; any other member answers E_NOTIMPL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio;

namespace IdeStandIn
{
  public class ComStandIn : RealProxy, IRemotingTypeInfo
  {
    private readonly Type[] myInterfaces;
    private readonly Dictionary<string, Func<object[], object>> myMembers;

    private ComStandIn(Type[] interfaces, Dictionary<string, Func<object[], object>> members) : base(interfaces[0])
    {
      myInterfaces = interfaces;
      myMembers = members;
    }

    /// <summary>An object that is each of the interfaces; a member receives the call's arguments and sets its out arguments in them.</summary>
    public static object Create(Type[] interfaces, Dictionary<string, Func<object[], object>> members)
    {
      return new ComStandIn(interfaces, members).GetTransparentProxy();
    }

    public override IMessage Invoke(IMessage message)
    {
      var call = (IMethodCallMessage) message;
      var args = call.Args.ToArray();
      object result;
      if (call.MethodBase.DeclaringType == typeof(object))
        result = call.MethodBase.Invoke(this, args);
      else if (myMembers.TryGetValue(call.MethodName, out var member))
        result = member(args);
      else if (((MethodInfo) call.MethodBase).ReturnType == typeof(int))
        result = VSConstants.E_NOTIMPL;
      else
        return new ReturnMessage(new NotSupportedException(call.MethodName + " is not part of the stand-in."), call);
      return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
    }

    public string TypeName { get; set; }

    public bool CanCastTo(Type fromType, object o) => myInterfaces.Any(fromType.IsAssignableFrom);
  }
}
