// Stand-in for xBIM's IfcStore, which is not served here: reads IFC-SPF text from .ifc and .ifczip files.
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Xbim.Common.Configuration;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc;

public enum XbimSchemaVersion { Ifc2X3, Ifc4, Ifc4X3 }
public sealed record XbimModelFactors(double OneMetre);

public sealed class XbimInstanceCollection : Dictionary<int, IfcEntity>
{
    public IEnumerable<T> OfType<T>() => Values.OfType<T>();
}

public sealed class IfcStore : IDisposable
{
    private static readonly Dictionary<string, Type> Types = typeof(IfcEntity).Assembly.GetTypes()
        .Where(t => t.IsAssignableTo(typeof(IfcEntity))).ToDictionary(t => t.Name.ToUpperInvariant());
    private readonly IEnumerator<string> tokens;
    public XbimInstanceCollection Instances { get; } = new();
    public XbimSchemaVersion SchemaVersion { get; }
    public XbimModelFactors ModelFactors { get; }

    private IfcStore(string text)
    {
        SchemaVersion = Enum.Parse<XbimSchemaVersion>(Regex.Match(text, @"FILE_SCHEMA\W*'([^'_]*)").Groups[1].Value, true);
        tokens = Regex.Matches(text[(text.IndexOf("DATA;") + 5)..], @"'(?:[^']|'')*'|[^\s(),;=']+|\S").Select(m => m.Value).GetEnumerator();
        // Each record is #label=TYPE(attributes);
        for (string label; (label = Next())[0] == '#'; Next())
        {
            Next();
            var entity = (IfcEntity)Activator.CreateInstance(Types.GetValueOrDefault(Next(), typeof(IfcEntity)))!;
            Next();
            (entity.EntityLabel, entity.A) = (int.Parse(label[1..]), List());
            Instances[entity.EntityLabel] = entity;
        }
        var log = XbimServices.Current.LoggerFactory?.CreateLogger<IfcStore>();
        foreach (var entity in Instances.Values) Resolve(entity.A, entity.EntityLabel, log);
        var units = IfcEntity.List((Instances.OfType<IfcProject>().FirstOrDefault()?.A[8] as IfcEntity)?.A[0]);
        ModelFactors = new(1 / Metres(units.OfType<IfcEntity>().FirstOrDefault(u => u.A[1] as string == "LENGTHUNIT")));
    }

    public static IfcStore Open(string path)
    {
        if (path.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) return new(File.ReadAllText(path));
        // Other extensions throw, including .ifcxml and .xbim, which xBIM's IfcStore.Open also
        // reads.
        using var zip = path.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase) ? ZipFile.OpenRead(path)
            : throw new NotSupportedException("The xBIM stand-in reads .ifc and .ifczip files only.");
        return new(new StreamReader(zip.Entries[0].Open()).ReadToEnd());
    }

    // Metres in one length unit; 1 where there is none.
    private static double Metres(object? unit) => unit switch
    {
        IIfcSIUnit si => Math.Pow(10, (int?)si.Prefix ?? 0),
        IIfcConversionBasedUnit c => Convert.ToDouble(c.ConversionFactor.ValueComponent.Value) * Metres(c.ConversionFactor.UnitComponent),
        _ => 1,
    };

    private sealed record Reference(int Label);

    private void Resolve(List<object?> list, int label, ILogger? log)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] is List<object?> inner) Resolve(inner, label, log);
            else if (list[i] is Reference r && (list[i] = Instances.GetValueOrDefault(r.Label)) is null)
                log?.LogWarning("#{Label} refers to #{Missing}, which is not in the model.", label, r.Label);
    }

    private string Next() { tokens.MoveNext(); return tokens.Current; }

    private List<object?> List()
    {
        var list = new List<object?>();
        for (string token; (token = Next()) != ")";) if (token != ",") list.Add(Value(token));
        return list;
    }

    // $ and * are null, .X. an enum's name, '...' a string, (...) a list, #n a reference, TYPE(v) a typed value.
    private object? Value(string token) => token[0] switch
    {
        '$' or '*' => null,
        '#' => new Reference(int.Parse(token[1..])),
        '.' => token.Trim('.'),
        '\'' => token[1..^1].Replace("''", "'"),
        '(' => List(),
        _ when char.IsLetter(token[0]) => new IfcTypedValue(((List<object?>)Value(Next())!)[0]!),
        _ => double.Parse(token, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Nothing stays open after construction, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
