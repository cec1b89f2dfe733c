/*
 * Hosts add-in libraries for a host application reached through a native IDispatch pointer.
 * GetInstance builds one shared object whose constructor wraps that pointer in a HostItemProvider
 * and a Context. StartVSTA attaches exception handlers to that context, LoadAddIns loads every DLL
 * in the add-in folder into a new collection on it, and StopVSTA unloads them, disposes the
 * provider and drops the shared instance. After StopVSTA the instance has no context, so further
 * work needs a new instance from GetInstance.
 */
using System;
using System.IO;

using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.Contract;
using Microsoft.Win32;

using System.Diagnostics;

namespace BrivoVo.Integration
{
    public partial class VSTAHookup
    {
        /// <summary>
        /// This path is resolved once, at type initialization, under the user's documents folder.
        /// Because it is public and static, changing it before LoadAddIns changes where libraries
        /// are searched.
        /// </summary>
        public static String AppAddInPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"DALREZA\AppAddIns");
        private EnvDTE.DTE m_DTE;

        private Microsoft.VisualStudio.Tools.Applications.Context addInContext;

        private unsafe IDispatch* m_pApp;

        public void StartVSTA()
        {
            addInContext.UnhandledAddInException += new System.EventHandler<AddInExceptionEventArgs>(OnUnhandledException);
            addInContext.AddInException += new System.EventHandler<AddInExceptionEventArgs>(OnAddInException);
        }

        public void LoadAddIns()
        {
            Exception ex = null;

            if (Directory.Exists(AppAddInPath))
            {
                // Only the folder's top level is searched, so DLLs in subfolders are not loaded.
                string[] files = Directory.GetFiles(AppAddInPath, "*.dll", SearchOption.TopDirectoryOnly);

                var addIns = new AddInCollection();
                // Each call adds another collection to the context. After two calls there are two
                // collections, and AddIns still returns only the first.
                addInContext.Add(addIns);

                foreach (String f in files)
                {
                    // For a file such as "Tools.dll", the file name becomes the add-in's name and
                    // the full path its location.
                    AddIn addIn = new AddIn(Path.GetFileName(f), f, null);
                    addIns.Add(addIn);
                    try
                    {
                        addIn.Load(AppAddInPath);
                    }
                    catch (Exception exc)
                    {
                        // Every library is tried; the last failure is rethrown after the loop,
                        // earlier ones reach only the trace output.
                        ex = exc;
                        System.Diagnostics.Trace.Write(ex.Message);
                    }
                }
                // When the folder is missing or holds no DLL, the method returns without error.
                if (ex != null)
                    throw ex;
            }
        }

        public void UnloadAddIns()
        {
            if (addInContext != null)
            {
                foreach (AddInCollection aic in addInContext)
                {
                    foreach (AddIn ai in aic)
                    {
                        // Only loaded add-ins are unloaded, so ones whose load threw are skipped.
                        if (ai.IsLoaded)
                            ai.Unload(-1);
                    }
                }
                addInContext.Clear();
                
            }
        }
        

        public void StopVSTA()
        {

            // Add-ins are unloaded before the provider they were loaded against is disposed.
            UnloadAddIns();
            if(addInContext.HostItemProvider != null)
                ((HostItemProvider)addInContext.HostItemProvider).Dispose();

            addInContext = null;
            // Clearing the static field lets the next GetInstance call build a fresh instance with
            // a new context.
            singleton = null;

            // WaitForPendingFinalizers blocks until queued finalizers have run, so released
            // objects are finalized before StopVSTA returns.
            GC.Collect();
            GC.Collect();
            GC.WaitForPendingFinalizers();

        }

        private static VSTAHookup singleton;

        public static unsafe VSTAHookup GetInstance(IDispatch* pApp)
        {
            // The pointer is used only on the first call; later calls return the existing instance
            // and ignore the pointer they pass.
            if (singleton == null)
                singleton = new VSTAHookup(pApp);

            return singleton;
        }

        public AddInCollection AddIns
        {
            get
            {
                // This returns null before any load, and after UnloadAddIns or StopVSTA has
                // emptied or dropped the context.
                if (addInContext != null && addInContext.Count > 0)
                    return addInContext[0];
                else
                    return null;
            }
        }
        
        private void OnBeginShutdown()
        {
            m_DTE = null;
            
        }

        private unsafe VSTAHookup(IDispatch* pApp)
        {
            m_pApp = pApp;

            HostItemProvider hip;

            Microsoft.VisualStudio.Tools.Applications.TypeInfrastructureManager tim =
                CreateTypeInfrastructureManager();

            hip = new HostItemProvider(pApp, tim);

            //Create a context that will enable several add-ins to 
            //use the same host item provider.
            addInContext = new Microsoft.VisualStudio.Tools.Applications.Context("Application", hip);
           
        }

        private TypeInfrastructureManager CreateTypeInfrastructureManager()
        {
            return new TypeInfrastructureManager();
        }

        
        private void OnUnhandledException(object sender, AddInExceptionEventArgs e)
        {
            // Two boxes are shown in turn: a fixed notice, then the exception's own message.
            System.Windows.Forms.MessageBox.Show("An add-in failed to load (unhandled exception)");
            System.Windows.Forms.MessageBox.Show(e.Exception.Message);
        }

        private void OnAddInException(object sender, AddInExceptionEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("An add-in failed to load (add-in exception)");
            System.Windows.Forms.MessageBox.Show(e.Exception.Message);
        }
        
        
    }//end class
}
