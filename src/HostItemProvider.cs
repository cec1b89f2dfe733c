/*
 * Exposes a host application's COM IDispatch pointer to add-ins through the contract pipeline. The
 * constructor only stores the pointer; the first GetHostObject call wraps it in a ComObjectAdapter
 * that is then returned on every later call. Disconnecting revokes the adapter's sponsors,
 * disposes it if disposable and clears both fields, so a later GetHostObject builds a new adapter.
 */
using System;
using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.Contract;
using Microsoft.VisualStudio.Tools.Applications.InteropAdapter;

namespace BrivoVo.Integration
{
	internal class HostItemProvider : ContractAdapterBase, IHostItemProviderContract, IDisposable
	{
		private ISponsorProviderContract sponsorProvider;

		private unsafe IDispatch* m_pApp;

		private ComObjectAdapter comAdapter;

		public unsafe HostItemProvider(IDispatch* app, TypeInfrastructureManager tim)
			: base(tim)
		{
			m_pApp = app;
		}

		~HostItemProvider()
		{
			Dispose(false);
		}

		public unsafe System.AddIn.Contract.IContract GetHostObject(string primaryType, string primaryCookie)
		{
			// Both arguments are ignored, so every request gets the same adapter.
			if (comAdapter == null)
			{
				comAdapter = new ComObjectAdapter(TypeInfrastructureManager, (IntPtr)m_pApp);
				sponsorProvider = comAdapter;
			}
			return comAdapter;
		}

		public override int GetRemoteHashCode()
		{
			return GetHashCode();
		}

		public override bool RemoteEquals(System.AddIn.Contract.IContract contract)
		{
			return Equals(contract);
		}

		public override string RemoteToString()
		{
			return ToString();
		}

		protected override System.AddIn.Contract.IContract QueryContract(string contractId)
		{
			// Ordinal match on the assembly-qualified name; any other id falls through to the base
			// class.
			if (string.Compare(contractId, typeof(IHostItemProviderContract).AssemblyQualifiedName, StringComparison.Ordinal) == 0)
			{
				return this;
			}
			return base.QueryContract(contractId);
		}

		private void Remoting_Disconnect()
		{
			if (sponsorProvider != null)
			{
				sponsorProvider.RevokeSponsors();
				sponsorProvider = null;
			}
			if (comAdapter is IDisposable)
			{
				((IDisposable)comAdapter).Dispose();
			}
			comAdapter = null;
		}

		private void HostApplication_Shutdown()
		{
			Remoting_Disconnect();
		}

		protected virtual void Dispose(bool disposing)
		{
			// Both branches reach Remoting_Disconnect; disposing only routes through
			// HostApplication_Shutdown.
			if (disposing)
			{
				HostApplication_Shutdown();
				return;
			}
			Remoting_Disconnect();
		}

		public override sealed void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
