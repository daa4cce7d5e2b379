/*
 * Wraps the IDE's OLE service provider and queries its services by GUID, returning null instead of
 * failing when a service is absent. VsUIHierarchy hands the IDE a flat hierarchy of the program's
 * open documents. Register gives each document a new id for the span of a lifetime, and
 * GetProperty answers only the caption and names, each with the document's moniker. Most other
 * calls report E_NOTIMPL. The item table is locked on each access, so ids can be registered and
 * read from different threads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Lifetimes;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.Util
{
  /// <summary>The IDE's own (OLE) service provider.</summary>
  public class RawVsServiceProvider
  {
    public RawVsServiceProvider(IServiceProvider value)
    {
      Value = value;
    }

    public IServiceProvider Value { get; }
  }

  public static class RawVsServiceProviderEx
  {
    /// <summary>The service <typeparamref name="TService"/> as <typeparamref name="TInterface"/>, or null when absent.</summary>
    public static TInterface TryGetService<TService, TInterface>(this RawVsServiceProvider provider) where TInterface : class
    {
      // The interface GUID goes to QueryService, and the as cast also gives null when the object
      // does not implement the interface.
      return QueryService(provider.Value, typeof(TService), typeof(TInterface).GUID) as TInterface;
    }

    public static Lazy<TInterface> TryGetServiceLazy<TService, TInterface>(this RawVsServiceProvider provider) where TInterface : class
    {
      // Nothing is queried until Value is first read; Lazy then caches the result, null included.
      return new Lazy<TInterface>(() => provider.TryGetService<TService, TInterface>());
    }

    /// <summary>Asks the provider for a service by its type's GUID; null when it has none.</summary>
    public static object QueryService(IServiceProvider provider, Type serviceType, Guid interfaceId)
    {
      if (provider == null)
        return null;
      var serviceGuid = serviceType.GUID;
      // A failed HRESULT and a zero pointer both mean that there is no service.
      if (ErrorHandler.Failed(provider.QueryService(ref serviceGuid, ref interfaceId, out var punk)) || punk == IntPtr.Zero)
        return null;
      try
      {
        // The runtime wrapper takes its own reference, so the reference that QueryService returned
        // is released in finally, even when wrapping throws.
        return Marshal.GetObjectForIUnknown(punk);
      }
      finally
      {
        Marshal.Release(punk);
      }
    }
  }

  /// <summary>The branding of the program's windows.</summary>
  public interface IWindowBranding
  {
  }

  /// <summary>
  /// A hierarchy for the IDE whose items are the program's open documents: each has its own id for
  /// the document's lifetime, and its caption is the document's moniker.
  /// </summary>
  public class VsUIHierarchy : IVsUIHierarchy
  {
    private readonly IWindowBranding myWindowBranding;
    private readonly Dictionary<uint, PersistableDocument> myItems = new Dictionary<uint, PersistableDocument>();
    private uint myLastItemId;

    public VsUIHierarchy(IWindowBranding windowBranding)
    {
      myWindowBranding = windowBranding;
    }

    public uint Register(Lifetime lifetime, PersistableDocument document)
    {
      uint itemId;
      // Ids come from a counter under the lock, so the first id is 1 and each call gets the next
      // number.
      lock (myItems)
        itemId = ++myLastItemId;
      // The document is entered now and removed when the lifetime ends, so a later lookup of that
      // id fails with E_INVALIDARG.
      lifetime.Bracket(() => { lock (myItems) myItems[itemId] = document; }, () => { lock (myItems) myItems.Remove(itemId); });
      return itemId;
    }

    public int GetProperty(uint itemid, int propid, out object pvar)
    {
      pvar = null;
      PersistableDocument document;
      // The lock covers only the lookup; an unknown id fails before any property is read.
      lock (myItems)
        if (!myItems.TryGetValue(itemid, out document))
          return VSConstants.E_INVALIDARG;
      switch ((__VSHPROPID) propid)
      {
        case __VSHPROPID.VSHPROPID_Caption:
        case __VSHPROPID.VSHPROPID_Name:
        case __VSHPROPID.VSHPROPID_SaveName:
          pvar = document.Moniker;
          return VSConstants.S_OK;
        default:
          return VSConstants.E_NOTIMPL;
      }
    }

    public int GetCanonicalName(uint itemid, out string pbstrName)
    {
      // Reuses the SaveName answer, so the canonical name is the moniker; on failure name stays
      // null and the same HRESULT is returned.
      var hr = GetProperty(itemid, (int) __VSHPROPID.VSHPROPID_SaveName, out var name);
      pbstrName = name as string;
      return hr;
    }

    public int SetSite(IServiceProvider psp) => VSConstants.E_NOTIMPL;
    public int GetSite(out IServiceProvider ppSP) { ppSP = null; return VSConstants.E_NOTIMPL; }
    /// <summary>
    /// Always lets the IDE close the hierarchy.
    /// </summary>
    public int QueryClose(out int pfCanClose) { pfCanClose = 1; return VSConstants.S_OK; }
    public int Close() => VSConstants.S_OK;
    public int GetGuidProperty(uint itemid, int propid, out Guid pguid) { pguid = Guid.Empty; return VSConstants.E_NOTIMPL; }
    public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) => VSConstants.E_NOTIMPL;
    public int SetProperty(uint itemid, int propid, object var) => VSConstants.E_NOTIMPL;
    public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested) { ppHierarchyNested = IntPtr.Zero; pitemidNested = 0; return VSConstants.E_NOTIMPL; }
    public int ParseCanonicalName(string pszName, out uint pitemid) { pitemid = 0; return VSConstants.E_NOTIMPL; }
    public int Unused0() => VSConstants.E_NOTIMPL;
    public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie) { pdwCookie = 0; return VSConstants.E_NOTIMPL; }
    public int UnadviseHierarchyEvents(uint dwCookie) => VSConstants.E_NOTIMPL;
    public int Unused1() => VSConstants.E_NOTIMPL;
    public int Unused2() => VSConstants.E_NOTIMPL;
    public int Unused3() => VSConstants.E_NOTIMPL;
    public int Unused4() => VSConstants.E_NOTIMPL;
    public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText) => VSConstants.E_NOTIMPL;
    public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut) => VSConstants.E_NOTIMPL;
  }
}
