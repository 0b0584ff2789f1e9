/*
 * Holds the shapes and meshes one load produces, filled on the worker thread.
 */
using System.Collections.Generic;
using MyStepViewer.Core.Models;

namespace MyStepViewer.Core.Services;

public sealed class StepLoadResult
{
    public List<ShapeInfo> Shapes { get; } = new();
    public List<MeshData> Meshes { get; } = new();
}
