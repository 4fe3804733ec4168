// Stand-in for xBIM's geometry engine, which is not served here: meshes IfcTriangulatedFaceSet 'Body' items only.
using Microsoft.Extensions.Logging;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using static Xbim.Common.Geometry.XbimGeometryRepresentationType;

namespace Xbim.ModelGeometry.Scene;

public readonly record struct XbimPoint3D(double X, double Y, double Z);

// O is the origin and X, Y, Z the axes of a placement, in world coordinates.
public sealed record XbimMatrix3D(XbimPoint3D O, XbimPoint3D X, XbimPoint3D Y, XbimPoint3D Z)
{
    public XbimPoint3D Transform(XbimPoint3D p) => new(O.X + p.X * X.X + p.Y * Y.X + p.Z * Z.X,
        O.Y + p.X * X.Y + p.Y * Y.Y + p.Z * Z.Y, O.Z + p.X * X.Z + p.Y * Y.Z + p.Z * Z.Z);
}
public sealed record XbimShapeInstance(int IfcProductLabel, int ShapeGeometryLabel,
    XbimGeometryRepresentationType RepresentationType, XbimMatrix3D Transformation);
public sealed record XbimShapeGeometry(byte[] ShapeData) : IXbimShapeGeometryData;

public sealed class Xbim3DModelContext(IfcStore model, ILogger? logger = null, ILoggerFactory? loggerFactory = null)
{
    private static readonly XbimMatrix3D World = new(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    private readonly ILogger? log = logger ?? loggerFactory?.CreateLogger<Xbim3DModelContext>();

    /// <summary>
    /// Returns true without doing anything; xBIM's CreateContext meshes the model up front, while
    /// this stub builds each face set's bytes in ShapeGeometry whenever it is called.
    /// </summary>
    public bool CreateContext() => true;

    // A face set's geometry has the face set's label.
    public IEnumerable<XbimShapeInstance> ShapeInstances()
    {
        foreach (var product in model.Instances.OfType<IIfcProduct>().Where(p => p.Representation is not null))
        {
            var placement = Place(product.A[5]);
            foreach (var item in IfcEntity.List(((IfcEntity)product.Representation!).A[2]).OfType<IfcEntity>()
                .Where(r => r.A[1] as string == "Body").SelectMany(r => IfcEntity.List(r.A[3]).OfType<IfcEntity>()))
            {
                if (item is IfcTriangulatedFaceSet)
                    yield return new(product.EntityLabel, item.EntityLabel,
                        product is IIfcFeatureElement ? OpeningsOnly : OpeningsAndAdditionsIncluded, placement);
                else log?.LogWarning("#{Item} of product {GlobalId} is not meshed by the xBIM stand-in: only IfcTriangulatedFaceSet is.",
                    item.EntityLabel, product.GlobalId);
            }
        }
    }

    /// <summary>
    /// Reads the face set under label straight from the model, not from geometry stored by a
    /// context run.
    /// </summary>
    public IXbimShapeGeometryData ShapeGeometry(int label)
    {
        var set = model.Instances[label]!;
        var points = IfcEntity.List(((IfcEntity)set.A[0]!).A[0]);
        var indices = IfcEntity.List(set.A[3]).SelectMany(IfcEntity.List).ToList();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(points.Count);
        foreach (var c in points.SelectMany(IfcEntity.Xyz)) writer.Write(c);
        writer.Write(indices.Count);
        foreach (var i in indices) writer.Write((int)(double)i! - 1); // CoordIndex counts from 1.
        writer.Flush();
        return new XbimShapeGeometry(stream.ToArray());
    }

    // The world placement of an IfcLocalPlacement chain.
    private static XbimMatrix3D Place(object? placement)
    {
        if (placement is not IfcLocalPlacement { A: [var relTo, IfcAxis2Placement3D { A: [var o, var axis, var refDirection] }] })
            return World;
        var parent = Place(relTo);
        double[] z = Unit(axis is null ? [0, 0, 1] : IfcEntity.Xyz(axis)), r = refDirection is null ? [1, 0, 0] : IfcEntity.Xyz(refDirection);
        var x = Unit(r.Select((c, i) => c - z[i] * r.Zip(z, (a, b) => a * b).Sum()).ToArray());
        XbimPoint3D Turn(double[] v, XbimPoint3D origin = default) => (parent with { O = origin }).Transform(new(v[0], v[1], v[2]));
        return new(Turn(IfcEntity.Xyz(o), parent.O), Turn(x),
            Turn([z[1] * x[2] - z[2] * x[1], z[2] * x[0] - z[0] * x[2], z[0] * x[1] - z[1] * x[0]]), Turn(z));
    }

    private static double[] Unit(double[] v) => v.Select(c => c / Math.Sqrt(v.Sum(d => d * d))).ToArray();
}
