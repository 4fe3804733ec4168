/*
 * Records serialised to JSON by the worker; MapTransform stays null unless exactly one usable map
 * conversion exists.
 */
namespace RECAP.FloorAI.Models;

public sealed record IfcQaModel(int Version, string Schema, string Source, string Coordinates,
    string[] Warnings, IfcQaElement[] Elements)
{
    public double[]? MapTransform { get; init; }
    public string MapReference { get; init; } = "";
}

public sealed record IfcQaElement(string GlobalId, string Name, string Type,
    double[][] Vertices, int[] Triangles);
