// Stand-in for xBIM's IFC classes, which are not served here: attributes are read by their schema position.
namespace Xbim.Ifc4.Interfaces;

public interface IIfcEntity { int EntityLabel { get; } List<object?> A { get; } }
public interface IIfcProduct : IIfcEntity
{
    string GlobalId => (string)A[0]!;
    string? Name => A[2] as string;
    object? Representation => A[6];
}
public interface IIfcFeatureElement : IIfcProduct;
public interface IIfcValue { object Value { get; } }
public interface IIfcNamedUnit : IIfcEntity;
public interface IIfcSIUnit : IIfcNamedUnit
{
    IfcSIUnitName Name => Enum.Parse<IfcSIUnitName>((string)A[3]!);
    IfcSIPrefix? Prefix => A[2] is string p ? Enum.Parse<IfcSIPrefix>(p) : null;
}
public interface IIfcMeasureWithUnit : IIfcEntity { IIfcValue ValueComponent => (IIfcValue)A[0]!; object UnitComponent => A[1]!; }
public interface IIfcConversionBasedUnit : IIfcNamedUnit { IIfcMeasureWithUnit ConversionFactor => (IIfcMeasureWithUnit)A[3]!; }
public interface IIfcProjectedCRS : IIfcEntity { string Name => (string)A[0]!; IIfcNamedUnit? MapUnit => A[6] as IIfcNamedUnit; }
public interface IIfcMapConversion : IIfcEntity
{
    object? TargetCRS => A[1];
    double Eastings => (double)A[2]!;
    double Northings => (double)A[3]!;
    double OrthogonalHeight => (double)A[4]!;
    double? XAxisAbscissa => A[5] as double?;
    double? XAxisOrdinate => A[6] as double?;
    double? Scale => A[7] as double?;
}
public enum IfcSIUnitName
{
    AMPERE, BECQUEREL, CANDELA, COULOMB, CUBIC_METRE, DEGREE_CELSIUS, FARAD, GRAM, GRAY, HENRY, HERTZ, JOULE, KELVIN, LUMEN,
    LUX, METRE, MOLE, NEWTON, OHM, PASCAL, RADIAN, SECOND, SIEMENS, SIEVERT, SQUARE_METRE, STERADIAN, TESLA, VOLT, WATT, WEBER
}
// Each prefix stands for this power of ten.
public enum IfcSIPrefix
{
    /// <summary>
    /// These members are valued as powers of ten, which IfcStore's Metres casts straight to an
    /// exponent; xBIM's generated enum does not carry these values.
    /// </summary>
    EXA = 18, PETA = 15, TERA = 12, GIGA = 9, MEGA = 6, KILO = 3, HECTO = 2, DECA = 1,
    DECI = -1, CENTI = -2, MILLI = -3, MICRO = -6, NANO = -9, PICO = -12, FEMTO = -15, ATTO = -18
}
public sealed record IfcTypedValue(object Value) : IIfcValue;

// Any instance; a type read by name has a class of its own, named as in IFC.
public class IfcEntity : IIfcEntity
{
    public int EntityLabel { get; set; }
    public List<object?> A { get; set; } = new();
    public static List<object?> List(object? value) => value as List<object?> ?? new();
    // x, y, z of a point, a direction or a list; 0 where missing.
    public static double[] Xyz(object? value)
    {
        var list = List(value is IfcEntity e ? e.A[0] : value);
        return Enumerable.Range(0, 3).Select(i => i < list.Count ? (double)list[i]! : 0).ToArray();
    }
}
/// <summary>
/// Only type names declared in this file get their own class; any other type loads as a plain
/// IfcEntity, which OfType&lt;IIfcProduct&gt;() skips, whereas xBIM has a class for every schema
/// type.
/// </summary>
public class IfcProduct : IfcEntity, IIfcProduct;
public class IfcWall : IfcProduct;
public class IfcWallStandardCase : IfcWall;
public class IfcSlab : IfcProduct;
public class IfcRoof : IfcProduct;
public class IfcBeam : IfcProduct;
public class IfcColumn : IfcProduct;
public class IfcMember : IfcProduct;
public class IfcPlate : IfcProduct;
public class IfcDoor : IfcProduct;
public class IfcWindow : IfcProduct;
public class IfcStair : IfcProduct;
public class IfcRailing : IfcProduct;
public class IfcCovering : IfcProduct;
public class IfcFooting : IfcProduct;
public class IfcBuildingElementProxy : IfcProduct;
public class IfcFurnishingElement : IfcProduct;
public class IfcSpace : IfcProduct;
public class IfcSite : IfcProduct;
public class IfcOpeningElement : IfcProduct, IIfcFeatureElement;
public class IfcProject : IfcEntity;
public class IfcLocalPlacement : IfcEntity;
public class IfcAxis2Placement3D : IfcEntity;
public class IfcTriangulatedFaceSet : IfcEntity;
public class IfcSIUnit : IfcEntity, IIfcSIUnit;
public class IfcConversionBasedUnit : IfcEntity, IIfcConversionBasedUnit;
public class IfcMeasureWithUnit : IfcEntity, IIfcMeasureWithUnit;
public class IfcProjectedCRS : IfcEntity, IIfcProjectedCRS;
public class IfcMapConversion : IfcEntity, IIfcMapConversion;
public class IfcMapConversionScaled : IfcMapConversion;
