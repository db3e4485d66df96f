/*
 * Runs SwshXlate on a JSON array of jobs, one per shader, and reads the per-key .res.json and .spv
 * files it writes. Each job has a key, a stage and optional answer tables such as tex, img, attr,
 * fout, mesh, local and shared. The tests cover geometry shaders that also yield a vertex reader
 * module, and texture and image types taken from the tables or the shader's own instructions, with
 * notes for fallbacks. They also cover mesh-shader location lists, FP64 lowering and shared-memory
 * spill in compute, and the --source-sha mode.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;
using static Tests.Guest;

namespace Tests;

public class SwshXlateTests
{
    /// <summary>Writes each job's code, runs the jobs file, and returns the run and the output folder.</summary>
    private static ((int Code, string Out, string Err) Run, string OutDir) Jobs(params (JsonObject Job, byte[] Code)[] jobs)
    {
        var dir = Tool.TempDir();
        foreach (var (job, code) in jobs)
        {
            // Each job's code path is derived from its key, so keys must be unique within one
            // call. arch defaults to sm86 only when the job leaves it unset.
            job["code"] = Path.Combine(dir, (string)job["key"]! + ".bin");
            job["arch"] ??= "sm86";
            File.WriteAllBytes((string)job["code"]!, code);
        }
        File.WriteAllText(Path.Combine(dir, "jobs.json"), new JsonArray([.. jobs.Select(j => j.Job)]).ToJsonString());
        string outDir = Path.Combine(dir, "out");
        return (Tool.Program("SwshXlate", "SwshXlate", [Path.Combine(dir, "jobs.json"), outDir]), outDir);
    }

    /// <summary>
    /// notes is a list of strings in which the translator explains choices such as fallbacks.
    /// </summary>
    private static string[] Notes(JsonObject res) => [.. res["notes"]!.AsArray().Select(n => (string)n!)];

    [Fact]
    public void JobsFile_WritesGeometryReaderTexturesAndMeshOutputs()
    {
        // The last job is a mesh shader without a mesh array. It must fail with
        // NullReferenceException while the other five still translate.
        var ((code, output, err), outDir) = Jobs(
            (new JsonObject { ["key"] = "g", ["stage"] = "gs", ["geometry_topology"] = "triangles" },
                [.. Header(4, maxOutputVertices: 4), .. Code(Ldc(3, 0x10), Ast(0x70, 4), Ast(0x90), Ast(0xB0), Exit)]),
            (new JsonObject { ["key"] = "f", ["stage"] = "ps", ["tex"] = new JsonObject { ["1"] = "1d", ["2"] = "buffer" },
                ["fout"] = new JsonObject { ["0"] = "uint" } }, [.. Header(5, fragmentOutputs: 0xF), .. Code(Texs(0x0A), Texs(0x0C), Exit)]),
            (new JsonObject { ["key"] = "v", ["stage"] = "vs", ["attr"] = new JsonObject { ["0"] = "sint" } },
                Program(1, Ald(0x80), Ast(0x70, 4), Exit)),
            (new JsonObject { ["key"] = "m", ["stage"] = "ms", ["mesh"] = new JsonArray(64, 126, 0, 4, 5, 9, -1, 8, -2, 7) }, Code(Exit)),
            (new JsonObject { ["key"] = "n", ["stage"] = "ms", ["mesh"] = new JsonArray(32, 16, 0, 4, 8, -2, 3) }, Code(Exit)),
            (new JsonObject { ["key"] = "bad", ["stage"] = "ms" }, Code(Exit)));

        Assert.Equal(1, code);
        Assert.Equal("translated: 5 ok, 1 failed", output.Trim());
        Assert.StartsWith("[RED] bad: NullReferenceException: ", err);

        var g = Tool.Json(Path.Combine(outDir, "g.res.json"));
        Assert.Equal(16 * 3 * 4, (int)g["geometry_stride"]!);
        Assert.Equal(41, (int)g["cbufs"]![0]!["binding"]!);
        // A geometry job yields two modules: g.spv with a GLCompute entry point and g.reader.spv
        // with a Vertex one.
        Assert.True(Tool.Valid(Path.Combine(outDir, "g.spv")));
        Assert.Contains("OpEntryPoint GLCompute", Tool.Disassemble(Path.Combine(outDir, "g.spv")));
        Assert.True(Tool.Valid(Path.Combine(outDir, "g.reader.spv")));
        Assert.Contains("OpEntryPoint Vertex", Tool.Disassemble(Path.Combine(outDir, "g.reader.spv")));

        var f = Tool.Json(Path.Combine(outDir, "f.res.json"));
        // Handle 0x0A is texture slot 1, typed 1d, so slot 1 is listed in fetch1d. The buffer
        // texture at slot 2 gets tbx 0 and the 1D one gets none.
        Assert.Equal("[1]", f["fetch1d"]!.ToJsonString());
        Assert.Null(f["textures"]![0]!["tbx"]);
        Assert.Equal(0, (int)f["textures"]![1]!["tbx"]!);
        Assert.Contains("uint4 out_color0 [[color(0)]]", Tool.Msl(Path.Combine(outDir, "f.spv")));
        Assert.Contains("int4 in_attr0 [[attribute(0)]]", Tool.Msl(Path.Combine(outDir, "v.spv")));

        // The first two mesh entries become max_vertices and max_primitives, and the location
        // lists are checked as given. A list with no primitive entries gives an empty
        // primitive_locations.
        Assert.Equal("{\"max_vertices\":64,\"max_primitives\":126,\"vertex_locations\":[0,1,7],\"primitive_locations\":[1]}",
            Tool.Json(Path.Combine(outDir, "m.res.json"))["mesh"]!.ToJsonString());
        Assert.Equal("{\"max_vertices\":32,\"max_primitives\":16,\"vertex_locations\":[0,1,3],\"primitive_locations\":[]}",
            Tool.Json(Path.Combine(outDir, "n.res.json"))["mesh"]!.ToJsonString());
        Assert.False(File.Exists(Path.Combine(outDir, "bad.res.json")));
    }

    [Fact]
    public void SourceSha_HashesTheEmbeddedSources()
    {
        var (code, output, _) = Tool.Program("SwshXlate", "SwshXlate", ["--source-sha"]);

        Assert.Equal(0, code);
        var sources = new[] { "Program.cs", "VertexCounterLowering.cs" }
            .SelectMany(f => File.ReadAllBytes(Path.Combine(Tool.Root, "SwshXlate", f))).ToArray();
        Assert.Equal(Convert.ToHexString(SHA256.HashData(sources))[..16].ToLowerInvariant(), output.Trim());
    }

    [Fact]
    public void Slot_MapsTextureSeparateTextureAndImageWords()
    {
        var ((code, _, _), outDir) = Jobs((new JsonObject
        {
            ["key"] = "s", ["stage"] = "ps",
            ["tex"] = new JsonObject { ["1"] = "3d", ["129"] = "cube" },
            ["img"] = new JsonObject { ["1"] = new JsonObject { ["type"] = "2darray", ["fmt"] = "R32Float" } },
        }, Program(5, Texs(0x0A), Texs(0x5C), Texs(0x4A), Texs(0x0B), Suld(0x4A), Exit)));

        Assert.Equal(0, code);
        var res = Tool.Json(Path.Combine(outDir, "s.res.json"));
        Assert.Equal([4, 5, 259, 3], res["textures"]!.AsArray().Select(t => (int)t!["type"]!));
        Assert.Equal("R32Float", (string)res["images"]![0]!["format"]!);
        Assert.Equal(["texture handle B (constant buffer -1, slot -1) has no type in the answer table, using 2D"], Notes(res));
    }

    [Fact]
    public void SecondPass_TakesTypesFromTheShadersOwnInstructions()
    {
        var ((code, _, _), outDir) = Jobs((new JsonObject { ["key"] = "h", ["stage"] = "ps" },
            Program(5, Tex(0x0A, dimension: 4), Texs(0x0A), Suld(0x4C, dimension: 5), Texs(0x4C), Exit)));

        Assert.Equal(0, code);
        var res = Tool.Json(Path.Combine(outDir, "h.res.json"));
        Assert.Equal([
            "texture handle A is texture slot 1: type Texture3D from the shader's other instructions",
            "texture handle 4C is image slot 2: type Texture3D from the shader's image instructions",
            "image handle 4C slot 2 has no format in the answer table, using R8G8B8A8Unorm"], Notes(res));
        Assert.Equal([4, 4], res["textures"]!.AsArray().Select(t => (int)t!["type"]!));
    }

    [Fact]
    public void ComputePasses_LowerFloat64AndRecordSharedSpill()
    {
        var ((code, _, _), outDir) = Jobs((new JsonObject
        {
            ["key"] = "d", ["stage"] = "cs", ["local"] = new JsonArray(4, 4), ["shared"] = 8192, ["shared_max"] = 4096,
        }, Code(DaddC(3, 0), Exit)));

        Assert.Equal(0, code);
        var res = Tool.Json(Path.Combine(outDir, "d.res.json"));
        Assert.Equal(["FP64 lowered to FP32 (DoubleToFloat)"], Notes(res));
        Assert.Equal("{\"bytes\":4096,\"workgroup\":8192}", res["shared_spill"]!.ToJsonString());
        var dis = Tool.Disassemble(Path.Combine(outDir, "d.spv"));
        Assert.DoesNotContain("OpTypeFloat 64", dis);
        Assert.Contains("OpExecutionMode %main LocalSize 4 4 1", dis);
    }
}
