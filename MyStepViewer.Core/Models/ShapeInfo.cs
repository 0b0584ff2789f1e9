namespace MyStepViewer.Core.Models;

/// <summary>
/// One shape of a loaded model, as the bridge lists it; ShapeId is what Tessellate takes.
/// </summary>
public sealed class ShapeInfo
{
    public int ShapeId { get; init; }
    public string Name { get; init; }
}
