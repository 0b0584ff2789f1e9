/*
 * Drives MainViewModel through a scripted session and a synchronization context that the test
 * pumps itself, then checks the order of property changes, the collections, the tessellation
 * settings and the error paths. Pump installs that context, starts the load, releases the
 * session's LoadStep through _callerAwaits once the task is in hand, runs each posted callback on
 * the test thread, and rethrows any failure from the task. FakeSession serves shapes named Solid 1
 * to Solid n, records the settings of every Tessellate call, and can be told to fail or to cancel.
 */
using System.Collections.Concurrent;
using MyStepViewer.Core.Models;
using MyStepViewer.Core.Services;
using MyStepViewer.Core.ViewModels;
using Xunit;

namespace Tests;

public sealed class MainViewModelTests
{
    // Opened once the load has yielded to the pump, so that the worker never ends before the caller
    // awaits it and the continuation always follows the progress reports.
    private readonly ManualResetEventSlim _callerAwaits = new();

    [Fact]
    public void LoadStepListsShapesAndTessellatesEachWithProgress()
    {
        var session = Session(2);
        var viewModel = new MainViewModel(() => session);
        // Shape 1 is selected before the load, and the expected sequence has SelectedShapeId
        // raised again after Done.
        viewModel.SetSelected(1);
        var changes = Record(viewModel);
        var shapeThreads = new List<int>();
        viewModel.Shapes.CollectionChanged += (_, _) => shapeThreads.Add(Environment.CurrentManagedThreadId);

        // A blank path is expected to finish at once and raise nothing.
        Assert.True(viewModel.LoadStepAsync(" ", CancellationToken.None).IsCompletedSuccessfully);
        Assert.Empty(changes);

        Pump(() => viewModel.LoadStepAsync("model.step", CancellationToken.None));

        // The percent steps for two shapes are 5 before tessellation, 52 after the first and 100
        // after the second.
        Assert.Equal(new[] { "busy", "Loading STEP...", "5%", "Preparing tessellation...", "52%", "Tessellating 1/2",
            "100%", "Tessellating 2/2", "Done", "SelectedShapeId", "idle" }, changes);
        Assert.Equal("model.step", session.LoadedPath);
        Assert.Equal(new[] { "Solid 1", "Solid 2" }, viewModel.Shapes.Select(s => s.Name));
        Assert.Equal(2, viewModel.Meshes.Count);
        // The shape list is posted to the caller's context, never filled from the worker.
        Assert.All(shapeThreads, thread => Assert.Equal(Environment.CurrentManagedThreadId, thread));
    }

    [Fact]
    public void CancelEndsInCanceledKeepingTheMeshesSoFar()
    {
        using var cts = new CancellationTokenSource();
        var canceling = Session(3);
        // Cancels during the first Tessellate but still returns that mesh, so one mesh is expected
        // before the load stops.
        canceling.Mesh = _ => { cts.Cancel(); return new MeshData(); };
        var viewModel = new MainViewModel(() => canceling);
        Pump(() => viewModel.LoadStepAsync("model.step", cts.Token));
        Assert.Equal(("Canceled", 1), (viewModel.ProgressText, viewModel.Meshes.Count));

        // Canceled before the load: the file is not even read.
        var session = Session(3);
        viewModel = new MainViewModel(() => session);
        // cts is already canceled here, and LoadedPath staying null shows that LoadStep was never
        // called.
        Pump(() => viewModel.LoadStepAsync("model.step", cts.Token));
        Assert.Equal(("Canceled", 0, null), (viewModel.ProgressText, viewModel.Meshes.Count, session.LoadedPath));
    }

    [Fact]
    public void LoadShapeListReplacesShapesAndClearsMeshes()
    {
        var sessions = new Queue<FakeSession>(new[] { Session(2), Session(3) });
        // Each load takes the next session from the queue, and a third request would throw on the
        // empty queue.
        var viewModel = new MainViewModel(sessions.Dequeue);
        Pump(() => viewModel.LoadStepAsync("a.step", CancellationToken.None));

        // Listing the shapes from the second session is expected to drop the meshes of the first
        // load.
        Pump(() => viewModel.LoadShapeListAsync("b.step", CancellationToken.None));

        Assert.Equal(3, viewModel.Shapes.Count);
        Assert.Empty(viewModel.Meshes);
        Assert.Equal(("Done", false), (viewModel.ProgressText, viewModel.IsBusy));
    }

    [Fact]
    public void SetSelectedKeepsTheIdAndLooksUpTheName()
    {
        var viewModel = new MainViewModel(() => Session(2));
        Pump(() => viewModel.LoadStepAsync("model.step", CancellationToken.None));

        viewModel.SetSelected(2);
        Assert.Equal((2, "Solid 2"), (viewModel.SelectedShapeId, viewModel.SelectedShapeName));
        viewModel.SetSelected(9);
        // An id that matches no shape is kept as it is, with a null name.
        Assert.Equal((9, null), (viewModel.SelectedShapeId, viewModel.SelectedShapeName));
    }

    [Fact]
    public void CommandsRaiseTheirRequests()
    {
        var viewModel = new MainViewModel(() => null);
        var raised = new List<string>();
        viewModel.OpenStepRequested += () => raised.Add("open");
        viewModel.FitViewRequested += () => raised.Add("fit");

        viewModel.OpenStepCommand.Execute(null);
        viewModel.FitViewCommand.Execute(null);

        Assert.Equal(new[] { "open", "fit" }, raised);
    }

    [Fact]
    public void ViewOptionsRaisePropertyChangedOnlyOnARealChange()
    {
        var viewModel = new MainViewModel(() => null);
        var changed = new List<string>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewModel.WireframeEnabled = true;
        viewModel.WireframeEnabled = true;
        viewModel.UseAltMaterial = true;
        viewModel.UseAltMaterial = true;
        viewModel.SectionEnabled = true;
        viewModel.SectionEnabled = true;
        viewModel.SectionOffset = 1.5;
        // A step of 1e-7 is expected to count as no change, so the value stays 1.5 and no event
        // follows.
        viewModel.SectionOffset = 1.5 + 1e-7;

        Assert.Equal(new[] { "WireframeEnabled", "UseAltMaterial", "SectionEnabled", "SectionOffset" }, changed);
        Assert.Equal(1.5, viewModel.SectionOffset);
    }

    [Theory]
    [InlineData(800, 0.2, 0.5)]
    [InlineData(801, 0.8, 0.9)]
    [InlineData(2001, 2.0, 1.2)]
    public void DetailFollowsTheShapeCount(int count, double deflection, double angular)
    {
        // Counts of 800 and 801 bracket the switch from the finest setting to the middle one, and
        // 2001 falls in the coarsest.
        var session = Session(count);
        Pump(() => new MainViewModel(() => session).LoadStepAsync("model.step", CancellationToken.None));

        Assert.Equal(new[] { (deflection, angular) }, session.Tessellations.Distinct());
    }

    [Fact]
    public void AShapeThatFailsToTessellateIsSkipped()
    {
        var session = Session(3);
        // Shape 1 throws and shape 2 yields null, so only the mesh of shape 3 is expected and the
        // load still completes.
        session.Mesh = id => id switch { 1 => throw new InvalidOperationException(), 2 => null, _ => new MeshData() };
        var viewModel = new MainViewModel(() => session);

        Pump(() => viewModel.LoadStepAsync("model.step", CancellationToken.None));

        Assert.Single(viewModel.Meshes);
        Assert.Equal(3, viewModel.Shapes.Count);
    }

    [Fact]
    public void ALoadErrorReachesTheCallerWithBusyCleared()
    {
        var session = Session(1);
        session.LoadError = new FileNotFoundException();
        var viewModel = new MainViewModel(() => session);

        // GetResult in Pump rethrows the FileNotFoundException itself, not an AggregateException.
        Assert.Throws<FileNotFoundException>(() => Pump(() => viewModel.LoadStepAsync("missing.step", CancellationToken.None)));
        Assert.False(viewModel.IsBusy);
        Assert.True(session.Disposed);
    }

    /// <summary>
    /// Every fake shares _callerAwaits, so its LoadStep blocks until Pump sets it.
    /// </summary>
    private FakeSession Session(int count)
        => new(Enumerable.Range(1, count).Select(i => new ShapeInfo { ShapeId = i, Name = $"Solid {i}" }).ToList(), _callerAwaits);

    /// <summary>
    /// Runs a load under a UI context of the test's own, which runs what is posted to it, in order,
    /// until the load ends.
    /// </summary>
    private void Pump(Func<Task> start)
    {
        var previous = SynchronizationContext.Current;
        var context = new PumpedContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            // Reset first so that the worker's LoadStep waits, and Set only after start has
            // returned the task.
            _callerAwaits.Reset();
            var task = start();
            _callerAwaits.Set();
            // Runs on the thread pool when the task ends in any state, which ends the loop below.
            task.ContinueWith(_ => context.Queue.CompleteAdding(), TaskScheduler.Default);
            // Callbacks run on this thread in the order they were posted.
            foreach (var (callback, state) in context.Queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            // Restored even when the load throws.
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private static List<string> Record(MainViewModel viewModel)
    {
        var changes = new List<string>();
        // Values are read as each event is raised, so the list keeps every intermediate state.
        viewModel.PropertyChanged += (_, e) => changes.Add(e.PropertyName switch
        {
            nameof(MainViewModel.IsBusy) => viewModel.IsBusy ? "busy" : "idle",
            nameof(MainViewModel.ProgressPercent) => $"{viewModel.ProgressPercent}%",
            nameof(MainViewModel.ProgressText) => viewModel.ProgressText,
            _ => e.PropertyName,
        });
        return changes;
    }

    private sealed class FakeSession(IReadOnlyList<ShapeInfo> shapes, ManualResetEventSlim callerAwaits) : IStepBridgeSession
    {
        public Func<int, MeshData> Mesh { get; set; } = _ => new MeshData();
        public Exception LoadError { get; set; }
        public List<(double, double)> Tessellations { get; } = new();
        public string LoadedPath { get; private set; }
        public bool Disposed { get; private set; }

        public void LoadStep(string path)
        {
            callerAwaits.Wait();
            // Throws the configured error instead of recording the path.
            LoadedPath = LoadError is null ? path : throw LoadError;
        }

        public IReadOnlyList<ShapeInfo> GetShapeList() => shapes;

        public MeshData Tessellate(int shapeId, double deflection, double angularDeflection)
        {
            // Recorded before Mesh runs, so a call whose Mesh throws or cancels still counts.
            Tessellations.Add((deflection, angularDeflection));
            return Mesh(shapeId);
        }

        public void Dispose() => Disposed = true;
    }

    private sealed class PumpedContext : SynchronizationContext
    {
        /// <summary>
        /// BlockingCollection is backed by a ConcurrentQueue by default, so posts come out first
        /// in, first out.
        /// </summary>
        public BlockingCollection<(SendOrPostCallback, object)> Queue { get; } = new();

        /// <summary>
        /// Only Post is queued, while Send keeps the base behavior of running the callback at once
        /// on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => Queue.Add((d, state));
    }
}
