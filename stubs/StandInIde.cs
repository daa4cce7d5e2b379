// Stand-in for the IDE itself, the host that loads the package: its service provider, and the UI
// shell, local registry, document opener, automation (DTE), EnvDTE.IVsProfferCommands and
// EnvDTE.IVsExtensibility services. No registry serves the IDE; this answers only what the program
// and its example call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace IdeStandIn
{
  public class StandInIde : IServiceProvider
  {
    private readonly Dictionary<Guid, object> myServices = new Dictionary<Guid, object>();

    /// <summary>The root under which the IDE's registry settings lie.</summary>
    public string RegistryRoot { get; set; } = @"Software\IdeStandIn\17.0";

    /// <summary>The shell's system colour (0xBBGGRR), or null when it has none.</summary>
    public uint? SysColor { get; set; }

    /// <summary>The text of the last error, for GetErrorInfo.</summary>
    public string ErrorInfo { get; set; }

    /// <summary>The frames the shell created, in order.</summary>
    public List<StandInWindowFrame> Frames { get; } = new List<StandInWindowFrame>();

    public void Register(Guid service, object instance) => myServices[service] = instance;

    /// <summary>Registers the UI shell, the local registry, the document opener, DTE, IVsProfferCommands and IVsExtensibility.</summary>
    public StandInIde RegisterStandardServices()
    {
      Register(typeof(SVsUIShell).GUID, ComStandIn.Create(new[] {typeof(IVsUIShell), typeof(IVsUIShell2)}, new Dictionary<string, Func<object[], object>>
      {
        // CreateToolWindow(flags, id, punkTool, clsid, slot, autoActivate, psp, caption, defaultPosition, out frame)
        ["CreateToolWindow"] = args =>
        {
          var frame = new StandInWindowFrame((string) args[7], args[2], null, (Guid) args[4]);
          Frames.Add(frame);
          args[9] = frame;
          return VSConstants.S_OK;
        },
        ["GetVSSysColorEx"] = args =>
        {
          args[1] = SysColor ?? 0u;
          return SysColor.HasValue ? VSConstants.S_OK : VSConstants.E_FAIL;
        },
        ["GetErrorInfo"] = args =>
        {
          args[0] = ErrorInfo;
          return ErrorInfo != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        },
      }));
      Register(typeof(SLocalRegistry).GUID, ComStandIn.Create(new[] {typeof(ILocalRegistry2)}, new Dictionary<string, Func<object[], object>>
      {
        ["GetLocalRegistryRoot"] = args =>
        {
          args[0] = RegistryRoot;
          return VSConstants.S_OK;
        },
      }));
      Register(typeof(SVsUIShellOpenDocument).GUID, ComStandIn.Create(new[] {typeof(IVsUIShellOpenDocument)}, new Dictionary<string, Func<object[], object>>
      {
        // OpenSpecificEditor(flags, moniker, editorType, physicalView, logicalView, ownerCaption, hierarchy, itemId, punkDocData, psp, out frame)
        ["OpenSpecificEditor"] = args =>
        {
          var hierarchy = (IVsUIHierarchy) args[6];
          if (ErrorHandler.Failed(hierarchy.GetProperty((uint) args[7], (int) __VSHPROPID.VSHPROPID_Caption, out var caption)))
            return VSConstants.E_INVALIDARG;
          var docData = Marshal.GetObjectForIUnknown((IntPtr) args[8]);
          var frame = new StandInWindowFrame((string) caption, docData, docData, (Guid) args[2]);
          Frames.Add(frame);
          args[10] = frame;
          return VSConstants.S_OK;
        },
      }));
      Register(typeof(SDTE).GUID, ComStandIn.Create(new[] {typeof(EnvDTE.DTE), typeof(EnvDTE80.DTE2)}, new Dictionary<string, Func<object[], object>>()));
      Register(typeof(EnvDTE.IVsProfferCommands).GUID, ComStandIn.Create(new[] {typeof(EnvDTE.IVsProfferCommands), typeof(EnvDTE80.IVsProfferCommands2), typeof(IVsProfferCommands3)}, new Dictionary<string, Func<object[], object>>()));
      Register(typeof(EnvDTE.IVsExtensibility).GUID, ComStandIn.Create(new[] {typeof(EnvDTE.IVsExtensibility), typeof(IVsExtensibility3)}, new Dictionary<string, Func<object[], object>>()));
      return this;
    }

    public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
    {
      ppvObject = IntPtr.Zero;
      if (!myServices.TryGetValue(guidService, out var service))
        return VSConstants.E_NOINTERFACE;
      ppvObject = Marshal.GetIUnknownForObject(service);
      return VSConstants.S_OK;
    }
  }
}
