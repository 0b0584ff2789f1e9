// Does the viewer window's part: hands the view model a session factory, loads the STEP file
// given as the argument and selects its first shape.
using MyStepViewer.Core.ViewModels;
using StepBridge;

var viewModel = new MainViewModel(() => new StepBridgeSession());
await viewModel.LoadStepAsync(args.FirstOrDefault(), CancellationToken.None);

foreach (var shape in viewModel.Shapes)
    Console.WriteLine($"{shape.ShapeId}: {shape.Name}");
Console.WriteLine($"Meshes: {viewModel.Meshes.Count}");

if (viewModel.Shapes.Count == 0)
{
    Console.WriteLine("No shapes loaded.");
    return;
}

viewModel.SetSelected(viewModel.Shapes[0].ShapeId);
Console.WriteLine($"Selected: {viewModel.SelectedShapeName}");
