/*
 * Drives the viewer's load and selection state. LoadStepAsync opens a bridge session on a worker
 * thread, reads the shape list, tessellates each shape and publishes shapes and meshes into
 * observable collections; LoadShapeListAsync does only the shape-list part and empties the meshes.
 * Progress, busy and selection properties are privately set and raise PropertyChanged only when
 * the value changes. Collection updates happen on the context the caller awaited from, not on the
 * worker.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using MyStepViewer.Core.Models;
using MyStepViewer.Core.Services;
using MyStepViewer.Core.Utils;

namespace MyStepViewer.Core.ViewModels;

public sealed class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Called once per load; each call yields a new session that the worker disposes when it
    /// finishes.
    /// </summary>
    private readonly Func<IStepBridgeSession> _sessionFactory;
    private bool _isBusy;
    private int _progressPercent;
    private string _progressText;
    private int? _selectedShapeId;
    private string _selectedShapeName;
    private bool _wireframeEnabled;
    private bool _useAltMaterial;
    private bool _sectionEnabled;
    private double _sectionOffset;

    public ObservableCollection<MeshData> Meshes { get; } = new();
    public ObservableCollection<ShapeInfo> Shapes { get; } = new();

    public MainViewModel(Func<IStepBridgeSession> sessionFactory)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));

        // The commands carry no logic; opening a file and fitting the view belong to subscribers
        // of the matching events, and nothing happens if none is attached.
        OpenStepCommand = new RelayCommand(() => OpenStepRequested?.Invoke());
        FitViewCommand = new RelayCommand(() => FitViewRequested?.Invoke());
    }

    public event Action OpenStepRequested;
    public event Action FitViewRequested;

    public RelayCommand OpenStepCommand { get; }
    public RelayCommand FitViewCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
        }
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            if (_progressPercent == value) return;
            _progressPercent = value;
            OnPropertyChanged();
        }
    }

    public string ProgressText
    {
        get => _progressText;
        private set
        {
            if (_progressText == value) return;
            _progressText = value;
            OnPropertyChanged();
        }
    }

    public int? SelectedShapeId
    {
        get => _selectedShapeId;
        private set
        {
            if (_selectedShapeId == value) return;
            _selectedShapeId = value;
            OnPropertyChanged();
        }
    }

    public string SelectedShapeName
    {
        get => _selectedShapeName;
        private set
        {
            if (_selectedShapeName == value) return;
            _selectedShapeName = value;
            OnPropertyChanged();
        }
    }

    public bool WireframeEnabled
    {
        get => _wireframeEnabled;
        set
        {
            if (_wireframeEnabled == value) return;
            _wireframeEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool UseAltMaterial
    {
        get => _useAltMaterial;
        set
        {
            if (_useAltMaterial == value) return;
            _useAltMaterial = value;
            OnPropertyChanged();
        }
    }

    public bool SectionEnabled
    {
        get => _sectionEnabled;
        set
        {
            if (_sectionEnabled == value) return;
            _sectionEnabled = value;
            OnPropertyChanged();
        }
    }

    public double SectionOffset
    {
        get => _sectionOffset;
        set
        {
            // Changes under 1e-6 count as equal, so a slider moving from 1.0 to 1.0000001 raises
            // no notification.
            if (Math.Abs(_sectionOffset - value) < 1e-6) return;
            _sectionOffset = value;
            OnPropertyChanged();
        }
    }


    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// An exception from LoadStep or GetShapeList escapes to the caller, after the session is
    /// disposed and IsBusy is reset.
    /// </summary>
    public async Task LoadStepAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // Captured before Task.Run because the worker thread has no context; it is used to post
        // the shape list early, and when it is null the shapes are copied after the await instead.
        var sync = SynchronizationContext.Current;
        IsBusy = true;
        ProgressPercent = 0;
        ProgressText = "Loading STEP...";

        // Progress<T> captures the current context when constructed, so Report calls from the
        // worker run these setters on the caller's thread.
        IProgress<(int pct, string text)> uiProgress = new Progress<(int pct, string text)>(p =>
        {
            ProgressPercent = p.pct;
            ProgressText = p.text;
        });

        try
        {
            var (result, canceled) = await Task.Run(() =>
            {
                var result = new StepLoadResult();

                using var session = _sessionFactory.Invoke();
                // A cancel seen here returns an empty result, which later clears Meshes.
                if (ct.IsCancellationRequested) return (result, canceled: true);
                session.LoadStep(path);
                var shapes = session.GetShapeList();
                if (shapes is not null) result.Shapes.AddRange(shapes);

                // Push shape list to UI as soon as it is available (if we have a UI context).
                if (sync is not null)
                {
                    try
                    {
                        // A copy is posted because the worker keeps iterating result.Shapes while
                        // the UI rebuilds the collection.
                        var shapeSnapshot = result.Shapes.ToList();
                        sync.Post(_ =>
                        {
                            Shapes.Clear();
                            foreach (var s in shapeSnapshot) Shapes.Add(s);
                        }, null);
                    }
                    catch { /* ignore */ }
                }

                var totalShapes = result.Shapes.Count;
                var processed = 0;

                // Level-of-detail: coarser tessellation for very complex shapes.
                var currentDeflection = 0.2;
                var currentAngular = 0.5;
                // The thresholds are checked in order, so the second overrides the first: 500
                // shapes use 0.2/0.5, 1500 use 0.8/0.9, 2500 use 2.0/1.2.
                if (totalShapes > 800)
                {
                    currentDeflection = 0.8;
                    currentAngular = 0.9;
                }
                if (totalShapes > 2000)
                {
                    currentDeflection = 2.0;
                    currentAngular = 1.2;
                }

                uiProgress.Report((5, "Preparing tessellation..."));

                foreach (var s in result.Shapes)
                {
                    // Cancelling mid-loop returns the meshes made so far, and they are still
                    // published below.
                    if (ct.IsCancellationRequested) return (result, canceled: true);
                    try
                    {
                        // A null mesh or a shape that throws is skipped but still counts toward
                        // progress.
                        var mesh = session.Tessellate(s.ShapeId, currentDeflection, currentAngular);
                        if (mesh is not null) result.Meshes.Add(mesh);
                    }
                    catch
                    {
                        // Ignore a single shape failure; other shapes may still load.
                    }

                    processed++;
                    // Maps progress onto 5–100 after the 5% preparation step: with 200 shapes,
                    // after 50 the value is (int)(95.0*50/200)+5 = 28, and the last shape gives
                    // 100.
                    var pct = totalShapes <= 0 ? 50 : (int)(95.0 * processed / totalShapes) + 5;
                    uiProgress.Report((pct, $"Tessellating {processed}/{totalShapes}"));
                }

                uiProgress.Report((100, "Done"));
                return (result, canceled: false);
            }).ConfigureAwait(true);

            // With a context the shapes were already posted from the worker; without one they are
            // copied here.
            if (sync is null)
            {
                Shapes.Clear();
                foreach (var s in result.Shapes) Shapes.Add(s);
            }

            Meshes.Clear();
            foreach (var m in result.Meshes) Meshes.Add(m);

            // Selection is cleared because earlier shape ids may not exist in the new model.
            SelectedShapeId = null;
            SelectedShapeName = null;

            if (canceled)
                ProgressText = "Canceled";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads only the shape list, without tessellation, and leaves Meshes empty.
    /// </summary>
    public async Task LoadShapeListAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        IsBusy = true;
        ProgressPercent = 0;
        ProgressText = "Loading shapes...";

        try
        {
            var shapes = await Task.Run(() =>
            {
                using var session = _sessionFactory.Invoke();
                if (ct.IsCancellationRequested) return new System.Collections.Generic.List<ShapeInfo>();
                session.LoadStep(path);
                var list = session.GetShapeList();
                return list is null ? new System.Collections.Generic.List<ShapeInfo>() : new System.Collections.Generic.List<ShapeInfo>(list);
            }).ConfigureAwait(true);

            // Checked again after the worker so a cancel during loading discards the list and
            // leaves the current collections untouched.
            if (ct.IsCancellationRequested) return;

            Shapes.Clear();
            foreach (var s in shapes) Shapes.Add(s);

            Meshes.Clear();
            SelectedShapeId = null;
            SelectedShapeName = null;

            ProgressPercent = 100;
            ProgressText = "Done";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// SelectedShapeName becomes null when no shape in Shapes has the id; the id is stored either
    /// way.
    /// </summary>
    public void SetSelected(int shapeId)
    {
        SelectedShapeId = shapeId;
        SelectedShapeName = Shapes.FirstOrDefault(s => s.ShapeId == shapeId)?.Name;
    }

    /// <summary>
    /// CallerMemberName fills in the name of the property whose setter calls this.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
