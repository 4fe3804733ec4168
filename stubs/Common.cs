// Stand-in for xBIM's configuration and geometry types, which are not served here.
using Microsoft.Extensions.Logging;
using Xbim.ModelGeometry.Scene;

namespace Xbim.Common.Configuration
{
    public sealed class XbimServices
    {
        public static XbimServices Current { get; } = new();
        public ILoggerFactory? LoggerFactory { get; private set; }
        public void ConfigureServices(Action<XbimServices> configure) => configure(this);
        public void AddXbimToolkit(Action<XbimServices> configure) => configure(this);
        public void AddLoggerFactory(ILoggerFactory factory) => LoggerFactory = factory;
    }
}

namespace Xbim.Common.Geometry
{
    public enum XbimGeometryRepresentationType { OpeningsAndAdditionsIncluded, OpeningsOnly }
    public interface IXbimShapeGeometryData { byte[] ShapeData { get; } }
}

namespace Xbim.Common.XbimExtensions
{
    public sealed record XbimFaceTriangulation(List<int> Indices);
    public sealed record XbimShapeTriangulation(List<XbimPoint3D> Vertices, List<XbimFaceTriangulation> Faces);

    public static class BinaryReaderExtensions
    {
        // Reads back what Xbim3DModelContext.ShapeGeometry writes.
        public static XbimShapeTriangulation ReadShapeTriangulation(this BinaryReader reader)
        {
            var vertices = Enumerable.Range(0, reader.ReadInt32())
                .Select(_ => new XbimPoint3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble())).ToList();
            // Every index goes into one face, read in this stub's own layout; xBIM's reader parses
            // its own binary format, which also carries normals.
            return new(vertices, [new(Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToList())]);
        }
    }
}
