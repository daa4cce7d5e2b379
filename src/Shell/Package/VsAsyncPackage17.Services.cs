/*
 * Holds the package's asynchronous state. A lifetime nested under the package lifetime supplies
 * DisposalToken. A joinable task factory and a joinable task collection are created together on
 * first use. Both task properties go through CreateJoinableTaskFactory, so the factory starts its
 * tasks in that collection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using IComAsyncServiceProvider = Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;

public partial class VsAsyncPackage17
{
	private readonly Dictionary<Type, object> myAsyncServices = new Dictionary<Type, object>();
	private readonly IProperty<IComAsyncServiceProvider> myAsyncSite = new Property<IComAsyncServiceProvider>("AsyncSite");
	private readonly LifetimeDefinition myAsyncPackageLifetimeDefinition;
	private IProfferAsyncService myProfferAsyncService;
	private JoinableTaskCollection myJoinableTaskCollection;
	private JoinableTaskFactory myJoinableTaskFactory;

	public VsAsyncPackage17()
	{
		// Terminating the package lifetime also ends this nested one, which cancels DisposalToken.
		myAsyncPackageLifetimeDefinition = Lifetime.Define(PackageLifetime);
	}

	/// <summary>Cancelled when the package is disposed.</summary>
	public CancellationToken DisposalToken => myAsyncPackageLifetimeDefinition.Lifetime.ToCancellationToken();

	/// <summary>The tasks started for this package; made on first use, inside the IDE.</summary>
	protected JoinableTaskCollection JoinableTaskCollection
	{
		get
		{
			// Creating the factory also creates the collection, so this one call fills both
			// fields.
			if (myJoinableTaskCollection == null)
				CreateJoinableTaskFactory();
			return myJoinableTaskCollection;
		}
	}

	protected JoinableTaskFactory JoinableTaskFactory => myJoinableTaskFactory ?? CreateJoinableTaskFactory();

	private JoinableTaskFactory CreateJoinableTaskFactory()
	{
		myJoinableTaskCollection = ThreadHelper.JoinableTaskContext.CreateCollection();
		return myJoinableTaskFactory = ThreadHelper.JoinableTaskContext.CreateFactory(myJoinableTaskCollection);
	}

	private bool IsPackageLocalService(Type serviceType)
	{
		// Looks up the type under the same lock that guards the package's service table.
		lock (myVsPackageServices)
			return myVsPackageServices.ContainsKey(serviceType);
	}
}
