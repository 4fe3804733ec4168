/*
 * Converts one IFC file into a JSON quality-check model. It opens the file with xBIM, triangulates
 * each product's shape instances into world coordinates in metres, and merges the meshes per
 * product entity label. Products that have representations but no mesh are counted into a warning.
 * A single map conversion becomes a 12-value georeferencing transform. Any exception prints its
 * base message to standard error and the process returns 2, while xBIM logging goes through
 * ImportLogFactory.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RECAP.FloorAI.Models;
using Xbim.Common.Configuration;
using Xbim.Common.XbimExtensions;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length != 2) throw new ArgumentException(
                "Usage: RECAP.IfcWorker input.ifc output.json");
            var input = Path.GetFullPath(args[0]); var output = Path.GetFullPath(args[1]);
            var extension = Path.GetExtension(input).ToLowerInvariant();
            if (!new[] { ".ifc", ".ifczip", ".ifcxml" }.Contains(extension)) throw new ArgumentException(
                "Select an IFC file.");
            XbimServices.Current.ConfigureServices(s => s.AddXbimToolkit(c => c.AddLoggerFactory(new ImportLogFactory())));
            using var model = IfcStore.Open(input);
            // OneMetre is model units per metre, so metres is metres per model unit; for example,
            // a millimetre model gives OneMetre 1000 and metres 0.001.
            double metres = 1 / model.ModelFactors.OneMetre;
            var context = new Xbim3DModelContext(model, logger: null, loggerFactory: new ImportLogFactory());
            if (!context.CreateContext()) throw new InvalidDataException("IFC geometry context could not be generated.");
            var warnings = new List<string>();
            var products = new Dictionary<int, (IIfcProduct Product, List<double[]> Vertices, List<int> Triangles)>();
            long triangleCount = 0;
            // Only shape instances with openings and additions applied are read.
            foreach (var instance in context.ShapeInstances()
                .Where(s => s.RepresentationType == Xbim.Common.Geometry.XbimGeometryRepresentationType.OpeningsAndAdditionsIncluded))
            {
                if (model.Instances[instance.IfcProductLabel] is not IIfcProduct product) continue;
                // Feature elements are skipped here and also left out of the missing-mesh count
                // below.
                if (product is IIfcFeatureElement) continue;
                var shapeData = (Xbim.Common.Geometry.IXbimShapeGeometryData)context.ShapeGeometry(instance.ShapeGeometryLabel);
                using var stream = new MemoryStream(shapeData.ShapeData);
                using var reader = new BinaryReader(stream);
                var mesh = reader.ReadShapeTriangulation();
                // Each vertex gets its instance transformation first and is then scaled to metres.
                var vertices = mesh.Vertices.Select(p => instance.Transformation.Transform(p))
                    .Select(p => new[] { p.X * metres, p.Y * metres, p.Z * metres }).ToArray();
                var indices = mesh.Faces.SelectMany(f => f.Indices).ToList();
                if (vertices.Length == 0 || indices.Count == 0) continue;
                if (vertices.Any(p => p.Any(v => !double.IsFinite(v))))
                    throw new InvalidDataException("IFC geometry contains non-finite coordinates.");
                // The 2,000,000 limit applies to the running total over all instances read so far,
                // so the worker can abort partway through the loop.
                triangleCount += indices.Count / 3;
                if (triangleCount > 2_000_000) throw new InvalidDataException(
                    "IFC exceeds 2 million triangles. Export a selected building / storey for checking.");
                if (!products.TryGetValue(product.EntityLabel, out var combined))
                    combined = (product, new List<double[]>(), new List<int>());
                // New indices are shifted past the vertices already stored for this product; for
                // example, after 8 stored vertices, local index 0 becomes 8.
                int offset = combined.Vertices.Count;
                combined.Vertices.AddRange(vertices);
                combined.Triangles.AddRange(indices.Select(i => i + offset));
                // The tuple is a value, so writing it back is what stores a first-seen product,
                // while its lists are shared references.
                products[product.EntityLabel] = combined;
            }
            // Name falls back to GlobalId when it is null, and Type is the runtime xBIM class
            // name.
            var elements = products.Values.Select(e => new IfcQaElement(e.Product.GlobalId.ToString(),
                e.Product.Name?.ToString() ?? e.Product.GlobalId.ToString(), e.Product.GetType().Name,
                e.Vertices.ToArray(), e.Triangles.ToArray())).ToArray();
            // This counts products with a representation whose instances were all empty or absent
            // from the filtered shape list.
            int missing = model.Instances.OfType<IIfcProduct>().Count(p => p.Representation is not null
                && p is not IIfcFeatureElement && !products.ContainsKey(p.EntityLabel));
            if (missing > 0) warnings.Add(
                $"{missing} products with representations produced no usable mesh. They cannot be checked.");
            double[]? mapTransform = null; string mapReference = "";
            var maps = model.Instances.OfType<IIfcMapConversion>().ToArray();
            if (maps.Length == 1)
            {
                var m = maps[0];
                // IFC map conversion applies scale before rotation.
                double xAxis = (double)(m.XAxisAbscissa ?? 1d), yAxis = (double)(m.XAxisOrdinate ?? 0d);
                double axisLength = Math.Sqrt(xAxis * xAxis + yAxis * yAxis);
                double targetMeter = metres; var target = m.TargetCRS as IIfcProjectedCRS;
                // Without a projected CRS or a map unit, targetMeter keeps the model's metres
                // factor.
                if (target is not null) { mapReference = target.Name.ToString(); if (target.MapUnit is { } u) targetMeter = UnitFactorToMetre(u); }
                if (axisLength < 1e-12) warnings.Add("Invalid map-conversion axis; use explicit placement.");
                // IfcMapConversionScaled and nonuniform semantics cannot be represented by the one scale factor below.
                // Refuse rather than applying an unsupported similarity transform.
                else if (m.GetType().Name.Contains("Scaled"))
                    warnings.Add("Nonuniform IFC map conversion is not supported; use explicit placement.");
                else
                {
                    // Vertices are already in metres, so dividing by metres returns model units,
                    // and Scale and targetMeter then give metres in the map frame. For example, a
                    // millimetre model with a metre map and Scale 0.001 gives 0.001 × 1 / 0.001 =
                    // 1.
                    double scale = (double)(m.Scale ?? 1d) * targetMeter / metres;
                    // Normalising keeps the axis length from affecting the rotation, so that scale
                    // alone sets the size.
                    xAxis /= axisLength; yAxis /= axisLength;
                    // The first nine values form a row-major 3×3 matrix that rotates about Z and
                    // scales uniformly. The last three are eastings, northings and height in
                    // metres.
                    mapTransform = [scale * xAxis, -scale * yAxis, 0, scale * yAxis, scale * xAxis, 0, 0, 0, scale,
                        (double)m.Eastings * targetMeter, (double)m.Northings * targetMeter,
                        (double)m.OrthogonalHeight * targetMeter];
                }
            }
            else if (maps.Length > 1) warnings.Add("Multiple map conversions: choose/export one model context before mapping.");
            else warnings.Add("No IFC map conversion. Local engineering coordinates are in metres; specify placement in the survey frame.");
            // This check runs after the map processing and before any output file is created.
            if (elements.Length == 0) throw new InvalidDataException(
                "No usable solid/surface geometry was produced from this IFC.");
            var result = new IfcQaModel(1, model.SchemaVersion.ToString(), input,
                 "IFC engineering coordinates, metres; placements applied; no survey registration",
                warnings.ToArray(), elements) { MapTransform = mapTransform, MapReference = mapReference };
            using var outputStream = File.Create(output);
            JsonSerializer.Serialize(outputStream, result);
            Console.WriteLine($"{elements.Length} elements; {triangleCount} triangles"); return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e.GetBaseException().Message); return 2; }
    }
    /// <summary>
    /// Returns metres per map unit. An SI metre uses its prefix, with no prefix giving 1. A
    /// conversion-based unit multiplies its factor by its base unit's value recursively; for
    /// example, factor 0.3048 on a metre gives 0.3048. Other units throw.
    /// </summary>
    internal static double UnitFactorToMetre(IIfcNamedUnit unit)
    {
        if (unit is IIfcSIUnit { Name: IfcSIUnitName.METRE } si)
            return (si.Prefix?.ToString()) switch
            {
                "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6, "KILO" => 1e3,
                "HECTO" => 1e2, "DECA" => 10, "DECI" => 0.1, "CENTI" => 0.01, "MILLI" => 0.001,
                "MICRO" => 1e-6, "NANO" => 1e-9, "PICO" => 1e-12, "FEMTO" => 1e-15, "ATTO" => 1e-18,
                null => 1,
                _ => throw new InvalidDataException("Unsupported IFC SI prefix.") };
        if (unit is IIfcConversionBasedUnit conversion)
        {
            var factor = conversion.ConversionFactor;
            // The invariant culture keeps the numeric conversion independent of the machine's
            // locale.
            return Convert.ToDouble(factor.ValueComponent.Value, System.Globalization.CultureInfo.InvariantCulture) *
                UnitFactorToMetre((IIfcNamedUnit)factor.UnitComponent);
        }
        throw new InvalidDataException("Unsupported IFC map unit. Convert the map CRS to metres before import.");
    }
}

// Logging is routed to standard error.
internal sealed class ImportLogFactory : ILoggerFactory
{
    /// <summary>
    /// Providers are ignored, and each call to CreateLogger returns a new ImportLog.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) { }
    public void Dispose() { }
    public ILogger CreateLogger(string categoryName) =>
        new ImportLog();
    private sealed class ImportLog : ILogger
    {
        /// <summary>
        /// Scopes are not supported, and null is returned as the scope handle.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
        /// <summary>
        /// Messages below Warning are discarded.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Warning;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        { if (IsEnabled(level)) Console.Error.WriteLine(formatter(state, exception)); }
    }
}
