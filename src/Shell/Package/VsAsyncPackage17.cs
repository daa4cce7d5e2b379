/*
 * Lets the package act as an async service container and async service provider for the Visual
 * Studio shell. Services are kept in the locked myAsyncServices dictionary, keyed by type. Each
 * entry is first a lazy factory, and becomes the created instance once the factory runs; promoted
 * entries are wrapped in ProfferedService, which holds the proffer cookie. Initialize proffers
 * promoted entries still waiting for a cookie and stores the async site. Lookups check the package
 * itself, then local entries, then the async site. Dispose waits for pending joinable tasks and
 * then removes every entry, disposing instances and revoking cookies.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Diagnostics;
using JetBrains.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using IComAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;
namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;

[PublicAPI]
[ComVisible(true)]
public partial class VsAsyncPackage17 : VsPackage17, IAsyncLoadablePackageInitialize, IComAsyncServiceProvider, IAsyncServiceProvider2, IAsyncServiceProvider, IAsyncServiceContainer, IVsAsyncToolWindowFactoryProvider
{
	IVsTask IAsyncLoadablePackageInitialize.Initialize(IComAsyncServiceProvider asyncServiceProvider, IProfferAsyncService profferAsyncService, IAsyncProgressCallback asyncProgressCallback)
	{
		Logger.Trace("Initializing VS async package {0}", GetType().FullName);
		myProfferAsyncService = profferAsyncService;
		if (myProfferAsyncService != null)
		{
			lock (myAsyncServices)
			{
				// Services promoted before Initialize could not be proffered yet, because no
				// proffer service existed; they are proffered here so each one gets a cookie that
				// RemoveService can revoke. One that AddService has proffered already has a cookie.
				foreach (var (type, value) in myAsyncServices)
				{
					if (value is ProfferedService profferedService && profferedService.Cookie == 0)
					{
						Guid guid = type.GUID;
						profferedService.Cookie = myProfferAsyncService.ProfferAsyncService(ref guid, this);
					}
				}
			}
		}
		// Site setup runs as a joinable task at UI-thread background priority and is handed back
		// as an IVsTask. Every exception is caught and logged, so the task always completes with
		// null.
		return JoinableTaskFactory.RunAsyncAsVsTask<object>(VsTaskRunContext.UIThreadBackgroundPriority, async delegate(CancellationToken token)
		{
			try
			{
				// The async site is stored first because GetVsServiceAsync below reads it. If Site
				// already has a value, setup ends right after this step.
				myAsyncSite.SetValue(asyncServiceProvider);
				if (Site.Value != null)
				{
					return null;
				}
				Microsoft.VisualStudio.OLE.Interop.IServiceProvider syncServiceProvider = await GetVsServiceAsync<Microsoft.VisualStudio.OLE.Interop.IServiceProvider>(swallowExceptions: false);
				if (syncServiceProvider != null)
				{
					// The synchronous provider is fetched off the main thread, and only
					// SetSiteInternal runs on it.
					await JoinableTaskFactory.SwitchToMainThreadAsync(token);
					SetSiteInternal(syncServiceProvider);
					Logger.Trace("VS package site initialized.");
				}
				else
				{
					Logger.Error($"Failed to query {typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider).FullName} interface.");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to set VS package site.");
			}
			return null;
		});
	}

	/// <summary>
	/// Only types registered in myAsyncServices are answered, matched by their type GUID; an
	/// unknown GUID throws ArgumentException. If two registered types share a GUID, the first one
	/// the dictionary enumerates is used.
	/// </summary>
	IVsTask IComAsyncServiceProvider.QueryServiceAsync(ref Guid refServiceGuid)
	{
		Guid serviceGuid = refServiceGuid;
		Type serviceType;
		lock (myAsyncServices)
		{
			serviceType = myAsyncServices.Keys.FirstOrDefault((Type t) => t.GUID == serviceGuid);
		}
		if (serviceType == null)
		{
			throw new ArgumentException($"{serviceGuid:B} is not a GUID of any locally registered service.");
		}
		Logger.Trace("{0:B} is the GUID of {1}. Getting the service async.", serviceGuid, serviceType.FullName);
		// Goes through the one-argument GetServiceAsync, so exceptions from the site lookup are
		// swallowed.
		return JoinableTaskFactory.RunAsyncAsVsTask<object>(VsTaskRunContext.UIThreadBackgroundPriority, (CancellationToken token) => ((IAsyncServiceProvider)this).GetServiceAsync(serviceType));
	}

	Task<object> IAsyncServiceProvider.GetServiceAsync(Type serviceType)
	{
		return ((IAsyncServiceProvider2)this).GetServiceAsync(serviceType, swallowExceptions: true);
	}

	Task<object> IAsyncServiceProvider2.GetServiceAsync(Type serviceType, bool swallowExceptions)
	{
		// Resolution order: the package itself for these three types, then package-local services
		// via GetService, then registered entries, and finally the async site.
		if (serviceType.IsEquivalentTo(typeof(IAsyncServiceContainer)) || serviceType.IsEquivalentTo(typeof(VsAsyncPackage17)) || serviceType.IsEquivalentTo(GetType()))
		{
			return Task.FromResult((object)this);
		}
		if (IsPackageLocalService(serviceType))
		{
			return Task.FromResult(GetService(serviceType));
		}
		object value;
		lock (myAsyncServices)
		{
			myAsyncServices.TryGetValue(serviceType, out value);
		}
		if (value != null)
		{
			// A promoted entry is unwrapped to its Instance, which is still a lazy before
			// creation. Afterwards the factory has stored the created object there, so later calls
			// take the Task.FromResult path.
			if (value is ProfferedService profferedService)
			{
				value = profferedService.Instance;
			}
			if (value is AsyncLazy<object> asyncLazy)
			{
				return asyncLazy.GetValueAsync(DisposalToken);
			}
			return Task.FromResult(value);
		}
		// Before Initialize has stored a site, unknown types resolve to null instead of querying
		// further.
		if (myAsyncSite.Value == null)
		{
			return Task.FromResult<object>(null);
		}
		return GetVsServiceAsync(serviceType, swallowExceptions);
	}

	/// <summary>
	/// Wraps the older callback in the progress-aware form, ignoring the progress argument, and
	/// registers it unpromoted.
	/// </summary>
	void IAsyncServiceContainer.AddService(Type serviceType, AsyncServiceCreatorCallback serviceFactory)
	{
		((IAsyncServiceContainer)this).AddService(serviceType, (IAsyncServiceContainer container, CancellationToken token, Type service, IProgress<ServiceProgressData> progress) => serviceFactory(container, token, service), promote: false);
	}

	void IAsyncServiceContainer.AddService(Type serviceType, AsyncServiceCreatorCallback serviceFactory, bool promote)
	{
		((IAsyncServiceContainer)this).AddService(serviceType, (IAsyncServiceContainer container, CancellationToken token, Type service, IProgress<ServiceProgressData> progress) => serviceFactory(container, token, service), promote);
	}

	void IAsyncServiceContainer.AddService(Type serviceType, AsyncServiceCreatorWithProgressCallback serviceFactory)
	{
		((IAsyncServiceContainer)this).AddService(serviceType, serviceFactory, promote: false);
	}

	void IAsyncServiceContainer.RemoveService(Type serviceType)
	{
		((IAsyncServiceContainer)this).RemoveService(serviceType, promote: false);
	}

	void IAsyncServiceContainer.AddService([NotNull] Type serviceType, [NotNull] AsyncServiceCreatorWithProgressCallback serviceFactory, bool promote)
	{
		if (serviceType == null)
		{
			throw new ArgumentNullException("serviceType");
		}
		if (serviceFactory == null)
		{
			throw new ArgumentNullException("serviceFactory");
		}
		// The progress callback is captured when AddService runs. A service added before
		// Initialize has none, so its progress reports are dropped.
		IAsyncProgressCallback asyncProgressCallback = myProfferAsyncService?.GetServiceProgressCallback();
		Progress<ServiceProgressData> creationProgress = new Progress<ServiceProgressData>(delegate(ServiceProgressData progressData)
		{
			if (asyncProgressCallback != null)
			{
				Guid guid = serviceType.GUID;
				asyncProgressCallback.ReportProgress(ref guid, progressData.WaitMessage, progressData.ProgressText, progressData.CurrentStep, progressData.TotalSteps);
			}
		});
		// The factory runs only when the service is first requested, and at most once through
		// AsyncLazy. It receives DisposalToken, so disposal cancels creation.
		AsyncLazy<object> asyncLazy = new AsyncLazy<object>(async delegate
		{
			object service = await serviceFactory(this, DisposalToken, serviceType, creationProgress);
			lock (myAsyncServices)
			{
				// The factory may finish after Dispose has begun or after the service was removed;
				// its result is then disposed here and null is returned, so no instance is stored
				// in a container that is being torn down or no longer holds the service.
				if (DisposalToken.IsCancellationRequested || !myAsyncServices.ContainsKey(serviceType))
				{
					using (service as IDisposable)
					{
						return null;
					}
				}
				// The ProfferedService wrapper is kept and only its Instance is replaced, so the
				// cookie stays available to RemoveService.
				if (myAsyncServices[serviceType] is ProfferedService profferedService)
				{
					profferedService.Instance = service;
				}
				else
				{
					myAsyncServices[serviceType] = service;
				}
			}
			return service;
		}, JoinableTaskFactory.WithPriority(VsTaskRunContext.UIThreadBackgroundPriority));
		ProfferedService promotedService;
		lock (myAsyncServices)
		{
			// Registering the same type twice throws. The check runs after the lazy is built but
			// before it is stored, so a rejected lazy is never started.
			if (myAsyncServices.ContainsKey(serviceType))
			{
				throw new InvalidOperationException("Duplicated Service " + serviceType.FullName);
			}
			// An unpromoted entry is never proffered to the shell. It is still reachable through
			// this package's GetServiceAsync and QueryServiceAsync.
			if (!promote)
			{
				myAsyncServices[serviceType] = asyncLazy;
				return;
			}
			promotedService = new ProfferedService(asyncLazy);
			myAsyncServices[serviceType] = promotedService;
			// Before Initialize the proffer service is null; Initialize proffers this entry later.
			// Under the lock, so that Initialize does not proffer it a second time.
			if (myProfferAsyncService != null)
			{
				Guid guid = serviceType.GUID;
				promotedService.Cookie = myProfferAsyncService.ProfferAsyncService(ref guid, this);
			}
		}
	}

	/// <summary>
	/// The entry leaves the dictionary under the lock, while disposal and revocation happen outside
	/// it. A factory still running for this type then sees the key missing and disposes its own
	/// result.
	/// </summary>
	void IAsyncServiceContainer.RemoveService(Type serviceType, bool promote)
	{
		object value;
		lock (myAsyncServices)
		{
			if (!myAsyncServices.TryGetValue(serviceType, out value))
			{
				return;
			}
			myAsyncServices.Remove(serviceType);
		}
		using (value as IDisposable)
		{
			// A plain created instance is disposed by the outer using. A promoted entry also
			// disposes its Instance, and its cookie is revoked only if it was ever proffered; 0
			// means it was not.
			if (!(value is ProfferedService profferedService))
			{
				return;
			}
			using (profferedService.Instance as IDisposable)
			{
				if (profferedService.Cookie != 0)
				{
					myProfferAsyncService?.RevokeAsyncService(profferedService.Cookie);
				}
			}
		}
	}

	IVsAsyncToolWindowFactory IVsAsyncToolWindowFactoryProvider.GetAsyncToolWindowFactory(Guid guidPersistenceSlot)
	{
		// No async tool window factory is supplied for any persistence slot.
		return null;
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			// Terminating the lifetime comes first, then all joinable tasks in the collection are
			// awaited. Cancellation is expected here and ignored; Handle rethrows any other inner
			// exceptions, which the outer catch logs.
			myAsyncPackageLifetimeDefinition.Terminate();
			try
			{
				ThreadHelper.JoinableTaskFactory.Run(JoinableTaskCollection.JoinTillEmptyAsync);
			}
			catch (OperationCanceledException)
			{
			}
			catch (AggregateException ex)
			{
				ex.Handle((Exception inner) => inner is OperationCanceledException);
			}
			lock (myAsyncServices)
			{
				// Keys are copied to an array because RemoveService changes the dictionary. Taking
				// the same lock again inside RemoveService is allowed because C# locks are
				// reentrant.
				Type[] serviceTypes = myAsyncServices.Keys.ToArray();
				foreach (Type type in serviceTypes)
				{
					((IAsyncServiceContainer)this).RemoveService(type);
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Error(ex);
		}
		// Runs even if the cleanup above failed.
		base.Dispose(disposing);
	}

	private async Task<object> GetVsServiceAsync(Type serviceType, bool swallowExceptions)
	{
		try
		{
			IComAsyncServiceProvider asyncSite = myAsyncSite.Value;
			if (asyncSite == null)
			{
				return null;
			}
			Task<object> task;
			// Uses the richest interface the site supports. Only IAsyncServiceProvider2 receives
			// swallowExceptions; the COM fallback queries by type GUID.
			if (asyncSite is IAsyncServiceProvider2 asyncServiceProvider2)
			{
				task = asyncServiceProvider2.GetServiceAsync(serviceType, swallowExceptions);
			}
			else if (asyncSite is IAsyncServiceProvider asyncServiceProvider)
			{
				task = asyncServiceProvider.GetServiceAsync(serviceType);
			}
			else
			{
				Guid guid = serviceType.GUID;
				task = AsTask<object>(asyncSite.QueryServiceAsync(ref guid));
			}
			// The task is awaited first, so reading Result afterwards does not block.
			await task;
			return task.Result;
		}
		catch (Exception ex) when (swallowExceptions && !IsCriticalException(ex))
		{
			LogEx.Verbose(Logger, ex, "Exception is swallowed.");
		}
		return null;
	}

	private async Task<T> GetVsServiceAsync<T>(bool swallowExceptions)
	{
		try
		{
			// A result of the wrong type throws InvalidCastException, which the same filter can
			// swallow into default(T).
			return (T)(await GetVsServiceAsync(typeof(T), swallowExceptions));
		}
		catch (Exception ex) when (swallowExceptions && !IsCriticalException(ex))
		{
			LogEx.Verbose(Logger, ex, "Exception is swallowed.");
		}
		return default(T);
	}

	private async Task<T> AsTask<T>(IVsTask vsTask)
	{
		return await JoinableTaskFactory.RunAsync(async () =>
		{
			object result = await vsTask;
			// A result that is not a T, null included, becomes default(T). For example, a string
			// result with T as int gives 0.
			return result is T value ? value : default(T);
		});
	}

	private bool IsCriticalException(Exception ex)
	{
		// An exception counts as critical if ErrorHandler classifies it so, or if it is an
		// AggregateException containing a critical inner exception.
		if (!ErrorHandler.IsCriticalException(ex))
		{
			if (ex is AggregateException aggregateException)
			{
				return ErrorHandler.ContainsCriticalException(aggregateException);
			}
			return false;
		}
		return true;
	}
}
