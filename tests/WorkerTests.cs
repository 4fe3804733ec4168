/*
 * The tests run the built worker in a child process, passing it an IFC path and an output JSON
 * path. They check its exit code, its standard-output summary, its standard-error message and the
 * JSON it writes. Convert saves the sample model, with any extra records, in a new temporary
 * folder and runs the worker on it. Run parses the JSON only after a successful two-argument call.
 * The cases cover conversion to metres, zipped input, map conversions, refusals and warnings for
 * unmeshed products.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

public class WorkerTests
{
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "model.ifc");
    private static readonly string Sample = File.ReadAllText(SamplePath);
    /// <summary>
    /// A projected CRS #91 whose map unit #92 is the plain SI metre; map cases prepend it so their
    /// conversions can name #91.
    /// </summary>
    private const string Crs = "#91=IFCPROJECTEDCRS('EPSG:25832',$,$,$,$,$,#92);#92=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);";

    // Runs the built worker as its caller does, in a process of its own.
    private static (int Code, string Out, string Err, JsonNode Json) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "RECAP.IfcWorker.dll"), .. args])
            { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start);
        // Standard error drains in the background while standard output is read, so neither full
        // pipe can stall the child.
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        // JSON stays null unless there are two arguments and the output file exists.
        return (process.ExitCode, output, err.Result.Trim(), args.Length == 2 && File.Exists(args[1]) ? JsonNode.Parse(File.ReadAllText(args[1])) : null);
    }

    private static (int Code, string Out, string Err, JsonNode Json) Convert(string model, string add = "")
    {
        var path = Directory.CreateTempSubdirectory().FullName + "/model.ifc";
        // Records in add land right after each DATA; marker, ahead of the sample's own records.
        File.WriteAllText(path, model.Replace("DATA;", "DATA;" + add));
        return Run(path, path + ".json");
    }

    [Fact]
    public void ConvertsModelToElementsInMetres()
    {
        var (code, output, _, json) = Convert(Sample);
        // The wall's six indices make two triangles and the slab's three make one.
        Assert.Equal((0, "2 elements; 3 triangles"), (code, output));
        // The wall's (1000, 0, 0) mm is moved by its placement, then turned and moved by the site's.
        Assert.Equal(("[{'GlobalId':'1Wall','Name':'Wall','Type':'IfcWall','Vertices':[[1,2.5,0],[1,3.5,0],[0,2.5,0],[1,2.5,3],"
            + "[1,3.5,3],[0,2.5,3]],'Triangles':[0,1,2,3,4,5]},{'GlobalId':'1Slab','Name':'1Slab','Type':'IfcSlab',"
            + "'Vertices':[[0,0,0],[1,0,0],[0,1,0]],'Triangles':[0,1,2]}]").Replace('\'', '"'), json["Elements"].ToJsonString());
        // Neither the site without a representation nor the opening is counted as missing.
        Assert.Equal("No IFC map conversion. Local engineering coordinates are in metres; specify placement in the survey frame.",
            (string)json["Warnings"].AsArray().Single());

        var zipped = Directory.CreateTempSubdirectory().FullName + "/model.ifczip";
        using (var zip = ZipFile.Open(zipped, ZipArchiveMode.Create)) zip.CreateEntryFromFile(SamplePath, "model.ifc");
        Assert.Equal(json["Elements"].ToJsonString(), Run(zipped, zipped + ".json").Json["Elements"].ToJsonString());
    }

    /// <summary>
    /// In the first case the matrix holds only 0 and ±500: a quarter turn for axis (0, 2), with 500
    /// = 0.5 × 1000. In the second, 304.8 = 1000 × 0.3048, and offsets 1000, 2000 and 10 give
    /// 304.8, 609.6 and 3.048.
    /// </summary>
    [Theory]
    [InlineData(Crs + "#90=IFCMAPCONVERSION($,#91,500000.,4000000.,12.5,0.,2.,0.5);", "EPSG:25832",
        new[] { 0, -500, 0, 500, 0, 0, 0, 0, 500, 500000, 4000000, 12.5 }, null)]
    [InlineData("#90=IFCMAPCONVERSION($,#91,1000.,2000.,10.,$,$,$);#91=IFCPROJECTEDCRS('Feet',$,$,$,$,$,#92);" +
        "#92=IFCCONVERSIONBASEDUNIT(*,.LENGTHUNIT.,'foot',#93);#93=IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#94);" +
        "#94=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);", "Feet", new[] { 304.8, 0, 0, 0, 304.8, 0, 0, 0, 304.8, 304.8, 609.6, 3.048 }, null)]
    [InlineData(Crs + "#89=IFCMAPCONVERSION($,#91,0.,0.,0.,$,$,$);#90=IFCMAPCONVERSION($,#91,1.,0.,0.,$,$,$);", "", null,
        "Multiple map conversions: choose/export one model context before mapping.")]
    [InlineData(Crs + "#90=IFCMAPCONVERSION($,#91,0.,0.,0.,0.,0.,$);", "EPSG:25832", null,
        "Invalid map-conversion axis; use explicit placement.")]
    [InlineData(Crs + "#90=IFCMAPCONVERSIONSCALED($,#91,0.,0.,0.,$,$,$,1.,2.,1.);", "EPSG:25832", null,
        "Nonuniform IFC map conversion is not supported; use explicit placement.")]
    public void MapsThroughSingleUsableMapConversion(string map, string reference, double[] transform, string warning)
    {
        var json = Convert(Sample, map).Json;
        Assert.Equal(reference, (string)json["MapReference"]);
        // Refusing cases write no MapTransform, so the null-conditional yields null to match their
        // null rows. These cases are two conversions, a zero-length axis (0, 0), and scales 1, 2,
        // 1 that differ by axis.
        Assert.Equal(transform, json["MapTransform"]?.AsArray().Select(v => (double)v));
        Assert.Equal(warning is null ? [] : [warning], json["Warnings"].AsArray().Select(w => (string)w));
    }

    /// <summary>
    /// Each row replaces every occurrence of its first string in the sample with the second. 'Box'
    /// leaves no Body items. 1.E400 parses to infinity. 201 slabs share a face set of 10,000
    /// triangles, 2,010,000 in all. The last row gives the map CRS an area unit.
    /// </summary>
    public static TheoryData<string, string, string> Unusable => new()
    {
        { "'Body'", "'Box'", "No usable solid/surface geometry was produced from this IFC." },
        { "(1000.,0.,0.)", "(1.E400,0.,0.)", "IFC geometry contains non-finite coordinates." },
        // 201 products share one face set of 10,000 triangles.
        { "#33=IFCTRIANGULATEDFACESET(#34,$,.F.,(", string.Concat(Enumerable.Range(100, 201).Select(i => $"#{i}=IFCSLAB('{i}',$,$,$,$,$,#41,$,$);"))
            + "#33=IFCTRIANGULATEDFACESET(#34,$,.F.,(" + string.Concat(Enumerable.Repeat("(1,2,3),", 9999)),
            "IFC exceeds 2 million triangles. Export a selected building / storey for checking." },
        { "DATA;", "DATA;#90=IFCMAPCONVERSION($,#91,0.,0.,0.,$,$,$);#91=IFCPROJECTEDCRS('A',$,$,$,$,$,#92);" +
            "#92=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);", "Unsupported IFC map unit. Convert the map CRS to metres before import." },
    };

    [Theory]
    [MemberData(nameof(Unusable))]
    public void RefusesUnusableModelWithoutWritingJson(string part, string replacement, string error) =>
        Assert.Equal((2, "", error, null), Convert(Sample.Replace(part, replacement)));

    [Fact]
    public void RefusesWrongArguments()
    {
        // One argument gets the usage line; a .txt input gets the file-type message.
        Assert.Equal((2, "", "Usage: RECAP.IfcWorker input.ifc output.json", null), Run(SamplePath));
        Assert.Equal((2, "", "Select an IFC file.", null), Run("model.txt", "model.json"));
    }

    [Fact]
    public void WarnsAboutProductsGivingNoMesh()
    {
        var (code, output, err, json) = Convert(Sample, "#60=IFCBEAM('1Beam',$,'Beam',$,$,$,#61,$,$);#61=IFCPRODUCTDEFINITIONSHAPE(" +
            "$,$,(#62));#62=IFCSHAPEREPRESENTATION($,'Body','SweptSolid',(#63));#63=IFCEXTRUDEDAREASOLID($,$,$,1000.);");
        Assert.Equal((0, "2 elements; 3 triangles"), (code, output));
        Assert.Contains("1 products with representations produced no usable mesh. They cannot be checked.", (string)json["Warnings"][0]);
        Assert.Contains("#63 of product 1Beam", err);
    }
}
