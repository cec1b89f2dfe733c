// Stand-in for the contracts and adapters of the Visual Studio Tools for Applications runtime, for
// System.AddIn.Contract (part of .NET Framework, not of Mono) and for the native host's IDispatch.
using System;
using System.AddIn.Contract;
using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.Contract;

public struct IDispatch
{
}

namespace System.AddIn.Contract
{
    public interface IContract
    {
        IContract QueryContract(string contractIdentifier);
        bool RemoteEquals(IContract contract);
        string RemoteToString();
        int GetRemoteHashCode();
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
    public interface IHostItemProviderContract
    {
        IContract GetHostObject(string primaryType, string primaryCookie);
    }

    public interface ISponsorProviderContract
    {
        void RevokeSponsors();
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.InteropAdapter
{
    public abstract class ContractAdapterBase : IContract
    {
        protected ContractAdapterBase(TypeInfrastructureManager typeInfrastructureManager)
        {
            TypeInfrastructureManager = typeInfrastructureManager;
        }

        protected TypeInfrastructureManager TypeInfrastructureManager { get; }

        public virtual int GetRemoteHashCode() => GetHashCode();

        public virtual bool RemoteEquals(IContract contract) => Equals(contract);

        public virtual string RemoteToString() => ToString();

        protected virtual IContract QueryContract(string contractIdentifier) => null;

        IContract IContract.QueryContract(string contractIdentifier) => QueryContract(contractIdentifier);

        public virtual void Dispose()
        {
        }
    }

    // The host's pointer is only held for add-ins: there is no COM here to call through it.
    public class ComObjectAdapter : ContractAdapterBase, ISponsorProviderContract, IDisposable
    {
        public ComObjectAdapter(TypeInfrastructureManager typeInfrastructureManager, IntPtr comObject)
            : base(typeInfrastructureManager)
        {
            ComObject = comObject;
        }

        public IntPtr ComObject { get; private set; }

        public void RevokeSponsors()
        {
            ComObject = IntPtr.Zero;
        }

        public override void Dispose()
        {
            RevokeSponsors();
        }
    }
}
