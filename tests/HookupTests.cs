/*
 * Tests the hookup by putting files in a fresh add-in folder and calling its methods. Hookup
 * builds that folder and gets the instance, and each test ends with StopVSTA so the next
 * GetInstance returns a new hookup. This test assembly is itself copied in as an add-in, so the
 * runtime starts TestAddIn. Its static fields are how the tests see what the host passed to it.
 */
using System;
using System.AddIn.Contract;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrivoVo.Integration;
using Microsoft.VisualStudio.Tools.Applications;
using Microsoft.VisualStudio.Tools.Applications.Contract;
using Microsoft.VisualStudio.Tools.Applications.InteropAdapter;
using Xunit;

/// <summary>
/// Its static fields keep what the host passed and how many started instances remain, and Fail
/// makes Startup throw.
/// </summary>
public class TestAddIn : IEntryPoint
{
    public static IContract HostObject;
    public static int Running;
    public static bool Fail;

    public void Startup(IContract hostObject)
    {
        // It throws before counting, so a failed start leaves Running unchanged.
        if (Fail)
            throw new InvalidOperationException("add-in failed");
        HostObject = hostObject;
        Running++;
    }

    public void Shutdown() => Running--;
}

public unsafe class HookupTests
{
    /// <summary>
    /// Its address is the pointer handed to GetInstance, and it is taken only inside fixed.
    /// </summary>
    private static IDispatch app;
    private static readonly string Self = typeof(TestAddIn).Assembly.Location;

    /// <summary>
    /// A name that names an existing file is copied in under its file name. Any other name becomes
    /// a text file that is not an assembly, so "broken.dll" fails to load.
    /// </summary>
    private static VSTAHookup Hookup(params string[] addIns)
    {
        VSTAHookup.AppAddInPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(VSTAHookup.AppAddInPath);
        foreach (string addIn in addIns)
        {
            string target = Path.Combine(VSTAHookup.AppAddInPath, Path.GetFileName(addIn));
            if (File.Exists(addIn))
                File.Copy(addIn, target);
            else
                File.WriteAllText(target, "not an assembly");
        }
        fixed (IDispatch* pApp = &app)
            return VSTAHookup.GetInstance(pApp);
    }

    [Fact]
    public void GetInstanceKeepsOneHookupUntilStopped()
    {
        VSTAHookup hookup = Hookup();
        // While a hookup exists, GetInstance(null) is expected to return that same instance.
        Assert.Same(hookup, VSTAHookup.GetInstance(null));
        hookup.StopVSTA();
        VSTAHookup next = VSTAHookup.GetInstance(null);
        Assert.NotSame(hookup, next);
        next.StopVSTA();
    }

    [Fact]
    public void LoadAddInsListsEveryLibraryAndLoadsTheAssemblies()
    {
        VSTAHookup hookup = Hookup(typeof(Assert).Assembly.Location, "broken.dll");
        // The load failure escapes LoadAddIns, yet both files are still listed. xunit.assert.dll
        // counts as loaded even though it has no IEntryPoint class.
        Assert.Throws<BadImageFormatException>(hookup.LoadAddIns);
        Assert.Equal(new[] { "broken.dll: False", "xunit.assert.dll: True" },
            hookup.AddIns.Select(a => a.Name + ": " + a.IsLoaded).OrderBy(s => s));
        hookup.StopVSTA();

        hookup = Hookup();
        // With no folder, LoadAddIns is expected to succeed and leave AddIns null.
        Directory.Delete(VSTAHookup.AppAddInPath);
        hookup.LoadAddIns();
        Assert.Null(hookup.AddIns);
        hookup.StopVSTA();
    }

    [Fact]
    public void UnloadAddInsUnloadsEveryCollection()
    {
        VSTAHookup hookup = Hookup(Self);
        hookup.LoadAddIns();
        AddInCollection first = hookup.AddIns;
        // A second load adds a second collection that starts TestAddIn again, so UnloadAddIns must
        // shut down the first collection as well.
        hookup.LoadAddIns();
        Assert.Equal(2, TestAddIn.Running);
        hookup.UnloadAddIns();
        Assert.Equal(0, TestAddIn.Running);
        Assert.False(first[0].IsLoaded);
        Assert.Null(hookup.AddIns);
        hookup.StopVSTA();
    }

    [Fact]
    public void AddInsGetTheHostApplicationUntilStopVSTA()
    {
        VSTAHookup hookup = Hookup(Self);
        hookup.LoadAddIns();
        // The adapter is expected to hold the address of app until StopVSTA revokes it to zero.
        var hostObject = (ComObjectAdapter)TestAddIn.HostObject;
        fixed (IDispatch* pApp = &app)
            Assert.Equal((IntPtr)pApp, hostObject.ComObject);
        hookup.StopVSTA();
        Assert.Equal(IntPtr.Zero, hostObject.ComObject);
    }

    [Fact]
    public void QueryContractAnswersOnlyTheExactProviderContractName()
    {
        IContract provider = new HostItemProvider(null, new TypeInfrastructureManager());
        string name = typeof(IHostItemProviderContract).AssemblyQualifiedName;
        Assert.Same(provider, provider.QueryContract(name));
        // The upper-cased name gets null, so the name match is case-sensitive.
        Assert.Null(provider.QueryContract(name.ToUpperInvariant()));
    }

    /// <summary>
    /// Counts the forms opened while a LoadAddIns that is expected to throw is running. The
    /// WinForms timer ticks only inside a message loop, such as the one a modal box runs, and
    /// closes each new form it sees. The set keeps a form that is still closing from being counted
    /// twice.
    /// </summary>
    private static int Boxes(bool start, bool fail, params string[] addIns)
    {
        VSTAHookup hookup = Hookup(addIns);
        if (start)
            hookup.StartVSTA();
        var boxes = new System.Collections.Generic.HashSet<Form>();
        using (var timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    if (boxes.Add(box))
                        box.Close();
            };
            timer.Start();
            // Fail is reset at once so that later loads of TestAddIn start normally.
            TestAddIn.Fail = fail;
            Assert.NotNull(Record.Exception(hookup.LoadAddIns));
            TestAddIn.Fail = false;
        }
        hookup.StopVSTA();
        return boxes.Count;
    }

    [Fact]
    public void AddInFailuresShowMessageBoxesOnlyAfterStartVSTA()
    {
        // After StartVSTA, a file that is not an assembly or a Startup that throws each gives two
        // boxes; without StartVSTA there are none.
        Assert.Equal(2, Boxes(true, false, "broken.dll"));
        Assert.Equal(2, Boxes(true, true, Self));
        Assert.Equal(0, Boxes(false, false, "broken.dll"));
    }
}
