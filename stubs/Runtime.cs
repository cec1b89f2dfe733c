// Stand-in for the Visual Studio Tools for Applications add-in runtime, which no registry serves:
// add-ins load in this process, and their public IEntryPoint classes are started with the host object.
using System;
using System.AddIn.Contract;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Tools.Applications.Contract;

namespace Microsoft.VisualStudio.Tools.Applications
{
    public class TypeInfrastructureManager
    {
    }

    public interface IEntryPoint
    {
        void Startup(IContract hostObject);
        void Shutdown();
    }

    public class AddInExceptionEventArgs : EventArgs
    {
        public AddInExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class Context : Collection<AddInCollection>
    {
        public Context(string hostItemType, IHostItemProviderContract hostItemProvider)
        {
            HostItemType = hostItemType;
            HostItemProvider = hostItemProvider;
        }

        public IHostItemProviderContract HostItemProvider { get; }

        internal string HostItemType { get; }

        public event EventHandler<AddInExceptionEventArgs> AddInException;

        public event EventHandler<AddInExceptionEventArgs> UnhandledAddInException;

        protected override void InsertItem(int index, AddInCollection item)
        {
            item.Context = this;
            base.InsertItem(index, item);
        }

        internal void Raise(bool unhandled, Exception exception)
        {
            (unhandled ? UnhandledAddInException : AddInException)?.Invoke(this, new AddInExceptionEventArgs(exception));
        }
    }

    public class AddInCollection : Collection<AddIn>
    {
        internal Context Context;

        protected override void InsertItem(int index, AddIn item)
        {
            item.Collection = this;
            base.InsertItem(index, item);
        }
    }

    public class AddIn
    {
        internal AddInCollection Collection;
        private readonly string path;
        private readonly string cookie;
        private List<IEntryPoint> entryPoints;

        public AddIn(string name, string path, string cookie)
        {
            Name = name;
            this.path = path;
            this.cookie = cookie;
        }

        public string Name { get; }

        public bool IsLoaded => entryPoints != null;

        public void Load(string basePath)
        {
            Context context = Collection.Context;
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(Path.Combine(basePath, path)).GetExportedTypes();
            }
            catch (Exception e)
            {
                context.Raise(true, e);
                throw;
            }
            var started = new List<IEntryPoint>();
            try
            {
                foreach (Type type in types)
                {
                    if (typeof(IEntryPoint).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        var entryPoint = (IEntryPoint)Activator.CreateInstance(type);
                        entryPoint.Startup(context.HostItemProvider.GetHostObject(context.HostItemType, cookie));
                        started.Add(entryPoint);
                    }
                }
            }
            catch (Exception e)
            {
                context.Raise(false, e);
                throw;
            }
            entryPoints = started;
        }

        public void Unload(int timeout)
        {
            foreach (IEntryPoint entryPoint in entryPoints)
                entryPoint.Shutdown();
            entryPoints = null;
        }
    }
}
