// Stand-in for the native STEP bridge (a CAD kernel), which is not rebuilt here. It reads the
// STEP file's text and lists its solids; the meshes it hands back hold no geometry.
using System.Text.RegularExpressions;
using MyStepViewer.Core.Models;
using MyStepViewer.Core.Services;

namespace StepBridge;

public sealed class StepBridgeSession : IStepBridgeSession
{
    // An entity instance such as #12=MANIFOLD_SOLID_BREP('Block',#13); its first value is the
    // label, a STEP string in which '' stands for one quote.
    private static readonly Regex Solid = new(@"#\d+\s*=\s*MANIFOLD_SOLID_BREP\s*\(\s*'((?:[^']|'')*)'");

    private readonly List<ShapeInfo> _shapes = new();

    public void LoadStep(string path)
    {
        _shapes.Clear();
        foreach (Match match in Solid.Matches(File.ReadAllText(path)))
            _shapes.Add(new ShapeInfo { ShapeId = _shapes.Count + 1, Name = match.Groups[1].Value.Replace("''", "'") });
    }

    public IReadOnlyList<ShapeInfo> GetShapeList() => _shapes;

    public MeshData Tessellate(int shapeId, double deflection, double angularDeflection)
        => _shapes.Any(s => s.ShapeId == shapeId) ? new MeshData() : null;

    public void Dispose()
    {
        // Nothing native to release.
    }
}
