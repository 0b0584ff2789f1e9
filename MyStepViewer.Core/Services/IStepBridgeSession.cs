using System;
using System.Collections.Generic;
using MyStepViewer.Core.Models;

namespace MyStepViewer.Core.Services;

/// <summary>
/// Session wrapper over native bridge. Disposing should tear down underlying native state.
/// </summary>
public interface IStepBridgeSession : IDisposable
{
    void LoadStep(string path);
    IReadOnlyList<ShapeInfo> GetShapeList();
    /// <summary>
    /// May return null; callers skip the shape in that case.
    /// </summary>
    MeshData Tessellate(int shapeId, double deflection, double angularDeflection);
}
