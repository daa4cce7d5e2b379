/*
 * Provides the async side of a Visual Studio package: async initialization, an async service
 * container, and async service lookup. Services added through AddService are kept in
 * myAsyncServices as AsyncLazy factories, or wrapped in a ProfferedService when promoted so the
 * shell can be told about them through the proffer interface. Initialize proffers promoted entries
 * that already exist, stores the async site and, unless a site is already set, fetches the
 * synchronous IServiceProvider to set the site. Lookups try the package itself, then package-local
 * services, then the local map, and finally the async site. Every access to the map happens under
 * a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Diagnostics;
using JetBrains.Platform.VisualStudio.JustVs17.Threading;
using JetBrains.Platform.VisualStudio.SinceVs11;
using JetBrains.Util;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.OLE.Interop;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package
{
  [ComVisible(true)]
  [PublicAPI]
  public partial class VsAsyncPackage17 : VsPackage17, IAsyncLoadablePackageInitialize, IAsyncServiceProvider,
    Microsoft.VisualStudio.Shell.IAsyncServiceProvider2, Microsoft.VisualStudio.Shell.IAsyncServiceProvider,
    IAsyncServiceContainer, IVsAsyncToolWindowFactoryProvider
  {
    IVsTask IAsyncLoadablePackageInitialize.Initialize(
      IAsyncServiceProvider asyncServiceProvider,
      IProfferAsyncService profferAsyncService,
      IAsyncProgressCallback asyncProgressCallback
    )
    {
      ILoggerEx.Trace(VsPackageSdkStub17.Logger, "Initializing VS async package {0}", GetType().FullName);

      // Services promoted before this call could not be proffered yet, so they are proffered here;
      // the returned cookie is kept so RemoveService can revoke it.
      myProfferAsyncService = profferAsyncService;
      if (myProfferAsyncService != null)
        lock (myAsyncServices)
          foreach (var (t, p) in myAsyncServices)
            if (p is VsPackageSdkStub17.ProfferedService proffered)
            {
              var serviceGuid = t.GUID;
              proffered.Cookie = myProfferAsyncService.ProfferAsyncService(in serviceGuid, this);
            }

      return JoinableTaskFactory.RunAsyncAsVsTask<object>(
        VsTaskRunContext.UIThreadBackgroundPriority,
        async token =>
        {
          try
          {
            // The async site is stored before the early return, so service lookups can fall back
            // to it even when a synchronous site was already set.
            myAsyncSite.SetValue(asyncServiceProvider);
            if (Site.Value != null)
              return null;

            // Passing false means a failed query throws into the catch below, where it is logged
            // rather than silently turned into null.
            var syncServiceProvider = await GetVsServiceAsync<IServiceProvider>(false);
            if (syncServiceProvider != null)
            {
              // Moves to the main thread before the site is set.
              await JoinableTaskFactory.SwitchToMainThreadAsync(token);
              SetSiteInternal(syncServiceProvider);
              ILoggerEx.Trace(VsPackageSdkStub17.Logger, "VS package site initialized.");
            }
            else
              ILoggerEx.Error(VsPackageSdkStub17.Logger, $"Failed to query {typeof(IServiceProvider).FullName} interface.");
          }
          catch (Exception e)
          {
            ILoggerEx.Error(VsPackageSdkStub17.Logger, e, "Failed to set VS package site.");
          }

          // The task always completes with null; failures are only logged, never reported to the
          // caller.
          return null;
        }
      );
    }

    IVsTask IAsyncServiceProvider.QueryServiceAsync(in Guid refServiceGuid)
    {
      Type serviceType;
      // The in parameter is copied to a local because in parameters cannot be captured by a
      // lambda.
      var serviceGuid = refServiceGuid;
      lock (myAsyncServices)
        serviceType = myAsyncServices.Keys.FirstOrDefault(t => t.GUID == serviceGuid);
      // Only GUIDs of types registered in this package's map are served; the shell is not
      // consulted here.
      if (serviceType == null)
        throw new ArgumentException($"{serviceGuid:B} is not a GUID of any locally registered service.");

      ILoggerEx.Trace(VsPackageSdkStub17.Logger, "{0:B} is the GUID of {1}. Getting the service async.", serviceGuid,
        serviceType.FullName);
      return JoinableTaskFactory.RunAsyncAsVsTask(
        VsTaskRunContext.UIThreadBackgroundPriority,
        token => ((Microsoft.VisualStudio.Shell.IAsyncServiceProvider) this).GetServiceAsync(serviceType));
    }

    /// <summary>
    /// The single-argument form swallows non-critical exceptions by default.
    /// </summary>
    Task<object> Microsoft.VisualStudio.Shell.IAsyncServiceProvider.GetServiceAsync([NotNull] Type serviceType) =>
      ((Microsoft.VisualStudio.Shell.IAsyncServiceProvider2) this).GetServiceAsync(serviceType, true);

    Task<object> Microsoft.VisualStudio.Shell.IAsyncServiceProvider2.GetServiceAsync(
      [NotNull] Type serviceType, bool swallowExceptions)
    {
      // Requests for the container, the base package type or the concrete package type resolve to
      // this instance.
      if (serviceType.IsEquivalentTo(typeof(IAsyncServiceContainer)) ||
        serviceType.IsEquivalentTo(typeof(VsAsyncPackage17)) || serviceType.IsEquivalentTo(GetType()))
        return Task.FromResult<object>(this);

      if (IsPackageLocalService(serviceType))
        return Task.FromResult(GetService(serviceType));

      object service;
      lock (myAsyncServices)
        myAsyncServices.TryGetValue(serviceType, out service);
      if (service != null)
      {
        // A promoted entry is unwrapped, and its Instance is then handled like any other map
        // value.
        if (service is VsPackageSdkStub17.ProfferedService proffered)
          service = proffered.Instance;

        // After the factory has run, the map entry is replaced by the created object, so later
        // calls take the Task.FromResult path instead of awaiting the lazy.
        return service is AsyncLazy<object> asyncLazy
          ? asyncLazy.GetValueAsync(DisposalToken)
          : Task.FromResult(service);
      }

      // With no async site yet, unknown services resolve to null rather than throwing.
      return myAsyncSite.Value == null ? Task.FromResult<object>(null) : GetVsServiceAsync(serviceType, swallowExceptions);
    }

    /// <summary>
    /// These overloads adapt callbacks without progress by ignoring the progress argument, and
    /// default promote to false.
    /// </summary>
    void IAsyncServiceContainer.AddService([NotNull] Type serviceType, AsyncServiceCreatorCallback serviceFactory) =>
      ((IAsyncServiceContainer) this).AddService(
        serviceType, (container, token, service, progress) => serviceFactory(container, token, service), false);

    void IAsyncServiceContainer.AddService(
      [NotNull] Type serviceType, [NotNull] AsyncServiceCreatorCallback serviceFactory, bool promote
    ) =>
      ((IAsyncServiceContainer) this).AddService(
        serviceType, (container, token, service, progress) => serviceFactory(container, token, service), promote);

    void IAsyncServiceContainer.AddService(
      [NotNull] Type serviceType, [NotNull] AsyncServiceCreatorWithProgressCallback serviceFactory
    ) => ((IAsyncServiceContainer) this).AddService(serviceType, serviceFactory, false);

    void IAsyncServiceContainer.RemoveService([NotNull] Type serviceType) =>
      ((IAsyncServiceContainer) this).RemoveService(serviceType, false);

    void IAsyncServiceContainer.AddService(
      [NotNull] Type serviceType,
      [NotNull] AsyncServiceCreatorWithProgressCallback serviceFactory,
      bool promote)
    {
      if (serviceType == null)
        throw new ArgumentNullException(nameof(serviceType));

      if (serviceFactory == null)
        throw new ArgumentNullException(nameof(serviceFactory));

      // The progress callback is captured once, at registration; if the proffer interface has not
      // arrived yet, progress reports are dropped.
      var asyncProgressCallback = myProfferAsyncService?.GetServiceProgressCallback();
      var creationProgress =
        new Progress<ServiceProgressData>(progressData =>
        {
          if (asyncProgressCallback == null)
            return;

          var serviceGuid = serviceType.GUID;
          asyncProgressCallback.ReportProgress(
            in serviceGuid, progressData.WaitMessage, progressData.ProgressText,
            progressData.CurrentStep, progressData.TotalSteps
          );
        });
      // The factory runs at most once, on first request; its result replaces the lazy in the map,
      // or fills the wrapper's Instance for promoted services.
      var asyncLazy = new AsyncLazy<object>(async () =>
        {
          var service = await serviceFactory(this, DisposalToken, serviceType, creationProgress);
          lock (myAsyncServices)
            if (DisposalToken.IsCancellationRequested)
            {
              // ReSharper disable once SuspiciousTypeConversion.Global
              (service as IDisposable)?.Dispose();
              return null;
            }
            else if (myAsyncServices[serviceType] is VsPackageSdkStub17.ProfferedService proffered)
              proffered.Instance = service;
            else
              myAsyncServices[serviceType] = service;

          return service;
        }, JoinableTaskFactory.WithPriority(VsTaskRunContext.UIThreadBackgroundPriority));

      VsPackageSdkStub17.ProfferedService proffer;
      // Registering the same type twice throws; the lazy is built before this check, so a rejected
      // registration just discards it.
      lock (myAsyncServices)
        if (myAsyncServices.ContainsKey(serviceType))
          throw new InvalidOperationException("Duplicated Service " + serviceType.FullName);
        else if (!promote)
        {
          // Non-promoted services are kept only locally and never proffered.
          myAsyncServices[serviceType] = asyncLazy;
          return;
        }
        else
        {
          proffer = new VsPackageSdkStub17.ProfferedService(asyncLazy);
          myAsyncServices[serviceType] = proffer;
        }

      // Without the proffer interface yet, Initialize proffers this entry later using the same
      // cookie field.
      if (myProfferAsyncService != null)
      {
        var serviceGuid = serviceType.GUID;
        proffer.Cookie = myProfferAsyncService.ProfferAsyncService(in serviceGuid, this);
      }
    }

    void IAsyncServiceContainer.RemoveService([NotNull] Type serviceType, bool promote)
    {
      object prev;
      lock (myAsyncServices)
        if (!myAsyncServices.TryGetValue(serviceType, out prev))
          return;
        else
        {
          myAsyncServices.Remove(serviceType);
        }

      using (prev as IDisposable)
      {
        if (!(prev is VsPackageSdkStub17.ProfferedService proffer))
          return;

        // The nested using blocks revoke the cookie first, then dispose the instance, then the
        // wrapper. A cookie of 0 means the service was never proffered.
        using (proffer.Instance as IDisposable)
        {
          if (proffer.Cookie != 0)
            myProfferAsyncService?.RevokeAsyncService(proffer.Cookie);
        }
      }
    }

    /// <summary>
    /// No async tool window factories are provided.
    /// </summary>
    IVsAsyncToolWindowFactory IVsAsyncToolWindowFactoryProvider.GetAsyncToolWindowFactory(Guid guidPersistenceSlot) => null;

    protected override void Dispose(bool disposing)
    {
      try
      {
        // Terminating the lifetime comes before joining the pending tasks.
        myAsyncPackageLifetimeDefinition.Terminate();

        try
        {
          // Waits for the package's pending joinable tasks; cancellations are expected during
          // shutdown and ignored.
          ThreadHelper.JoinableTaskFactory.Run(JoinableTaskCollection.JoinTillEmptyAsync);
        }
        catch (OperationCanceledException)
        {
        }
        catch (AggregateException ex)
        {
          // Handle rethrows an AggregateException holding only the inner exceptions that are not
          // cancellations.
          ex.Handle(inner => inner is OperationCanceledException);
        }

        // Iterates over a copy because RemoveService edits the dictionary. The nested lock taken
        // inside RemoveService works because Monitor locks are re-entrant.
        lock (myAsyncServices)
          foreach (var serviceType in myAsyncServices.Keys.ToArray())
            ((IAsyncServiceContainer) this).RemoveService(serviceType);
      }
      catch (Exception e)
      {
        // Errors are logged so base.Dispose still runs.
        ILoggerEx.Error(VsPackageSdkStub17.Logger, e);
      }

      base.Dispose(disposing);
    }

    // Helpers.

    private async Task<object> GetVsServiceAsync([NotNull] Type serviceType, bool swallowExceptions)
    {
      try
      {
        var serviceProvider = myAsyncSite.Value;
        if (serviceProvider == null)
          return null;

        Task<object> task;
        // Prefers the richer async provider interfaces and falls back to the COM QueryServiceAsync
        // by GUID.
        if (serviceProvider is Microsoft.VisualStudio.Shell.IAsyncServiceProvider2 asyncServiceProvider2)
          task = asyncServiceProvider2.GetServiceAsync(serviceType, swallowExceptions);
        else if (serviceProvider is Microsoft.VisualStudio.Shell.IAsyncServiceProvider asyncServiceProvider)
          task = asyncServiceProvider.GetServiceAsync(serviceType);
        else
        {
          var serviceGuid = serviceType.GUID;
          task = AsTask<object>(serviceProvider.QueryServiceAsync(in serviceGuid));
        }

        await task;
        return task.Result;
      }
      catch (Exception ex)
      {
        // When swallowing is requested, non-critical failures become null after a verbose log;
        // critical ones always propagate.
        if (swallowExceptions && !IsCriticalException(ex))
        {
          LogEx.Verbose(VsPackageSdkStub17.Logger, ex, "Exception is swallowed.");
          return null;
        }

        throw;
      }
    }

    private async Task<T> GetVsServiceAsync<T>(bool swallowExceptions)
    {
      try
      {
        var service = await GetVsServiceAsync(typeof(T), swallowExceptions);
        // A result of the wrong type throws InvalidCastException here, which the same swallow rule
        // below handles.
        return (T) service;
      }
      catch (Exception ex)
      {
        if (swallowExceptions && !IsCriticalException(ex))
        {
          LogEx.Verbose(VsPackageSdkStub17.Logger, ex, "Exception is swallowed.");
          return default;
        }

        throw;
      }
    }

    /// <summary>
    /// Awaits the IVsTask inside a joinable task; a result that is not a T yields default instead
    /// of throwing.
    /// </summary>
    private async Task<T> AsTask<T>(IVsTask vsTask) => await JoinableTaskFactory.RunAsync(async () =>
    {
      var result = await vsTask;
      return result is T typedResult ? typedResult : default;
    });

    /// <summary>
    /// An AggregateException counts as critical if any inner exception is critical.
    /// </summary>
    private bool IsCriticalException(Exception ex) =>
      ErrorHandler.IsCriticalException(ex) || ex is AggregateException aggregateException &&
      ErrorHandler.ContainsCriticalException(aggregateException);

    /// <summary>
    /// Clearing the async site makes later lookups of unknown services return null.
    /// </summary>
    private void CleanupSite() => myAsyncSite.SetValue(null);
  }
}
