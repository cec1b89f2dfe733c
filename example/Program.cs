// Does the native host's part: hands the hookup an IDispatch of its own and lists the add-ins.
using System;
using BrivoVo.Integration;
using Microsoft.VisualStudio.Tools.Applications;

static class Program
{
    static unsafe void Main()
    {
        IDispatch app;
        VSTAHookup hookup = VSTAHookup.GetInstance(&app);
        hookup.StartVSTA();
        try
        {
            hookup.LoadAddIns();
        }
        catch (Exception e)
        {
            Console.WriteLine("LoadAddIns failed: " + e.Message);
        }
        if (hookup.AddIns != null)
            foreach (AddIn addIn in hookup.AddIns)
                Console.WriteLine(addIn.Name + (addIn.IsLoaded ? ": loaded" : ": not loaded"));
        hookup.StopVSTA();
    }
}
