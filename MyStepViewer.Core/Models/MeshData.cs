namespace MyStepViewer.Core.Models;

/// <summary>
/// The mesh that Tessellate hands back for one shape; the view model only collects it for the view.
/// </summary>
public sealed class MeshData
{
}
