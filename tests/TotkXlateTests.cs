/*
 * Exercises totk_xlate in four modes. A jobs file writes <key>.spv and <key>.res.json per job,
 * plus a previous-position vertex variant. --serve and --service read one JSON request per stdin
 * line and answer on stdout, and --disasm prints each decoded op. The jobs-file summary, failure
 * lines and notes are in Chinese and are matched literally. Job tables answer texture types, image
 * formats, and attribute and fragment-output types; a handle without an answer falls back to 2D or
 * R8G8B8A8Unorm with a note. Service requests produce Metal source and a JSON description with
 * bindings, driver-constant reads and dependencies.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Tests.Guest;

namespace Tests;

public class TotkXlateTests
{
    /// <summary>
    /// A 64-hex-character key. PreviousPosition derives a second, distinct key from it with
    /// Replace.
    /// </summary>
    private const string Key = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    private static (int Code, string Out, string Err) Xlate(string[] args, string? stdin = null, Dictionary<string, string>? env = null)
        => Tool.Program("totk_xlate", "totk_xlate", args, stdin, env);

    private static string Write(string dir, string name, byte[] code)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, code);
        return path;
    }

    /// <summary>Runs a jobs file; returns the run and the output folder.</summary>
    private static ((int Code, string Out, string Err) Run, string OutDir) Jobs(string dir, JsonArray jobs,
        Dictionary<string, string>? env = null)
    {
        // The jobs array is written as JSON next to the code files, and output goes to a fresh out
        // folder in the same directory.
        File.WriteAllText(Path.Combine(dir, "jobs.json"), jobs.ToJsonString());
        string outDir = Path.Combine(dir, "out");
        return (Xlate([Path.Combine(dir, "jobs.json"), outDir], env: env), outDir);
    }

    [Fact]
    public void JobsFile_WritesSpirvResourcesAndPreviousPositionVariant()
    {
        var dir = Tool.TempDir();
        // FaddC(1, 0x40) reads c1 at byte 0x40, but the job's c1 is the 8-hex-digit string
        // "00112233", 4 bytes long. A note therefore records the out-of-range read.
        var vs = Write(dir, "vs.bin", Program(1, Ldc(3, 0x10), Ald(0x80), Texs(0x5A), FaddC(1, 0x40), Ast(0x70, 4), Ast(0x80), Exit));
        var ps = Write(dir, "ps.bin", [.. Header(5, fragmentOutputs: 0xF0), .. Code(Ipa(0x70), Texs(0x62), Exit)]);
        // Ldc(0, 0x110) loads a c0 word into R8, and Ldg and Stg go through it. 0x110 = 272 bytes
        // is word 68, the expected cb_offset, and the expected flags 1 on the buffer and the Sust
        // image go with their stores.
        var cs = Write(dir, "cs.bin", Code(Ldc(0, 0x110, rd: 8), Ldg(8, 0x10), Stg(8, 0x20), Sust(0x5A), Exit));
        var ((code, output, err), outDir) = Jobs(dir, [
            new JsonObject { ["key"] = Key, ["stage"] = "vs", ["code"] = vs, ["c1"] = "00112233",
                ["tex"] = new JsonObject { ["0"] = "2darray" }, ["attr"] = new JsonObject { ["0"] = "sint" } },
            new JsonObject { ["key"] = "ps", ["stage"] = "ps", ["code"] = ps, ["tex"] = new JsonObject { ["4"] = new JsonObject { ["type"] = "cube" } },
                ["fout"] = new JsonObject { ["1"] = "uint" } },
            new JsonObject { ["key"] = "cs", ["stage"] = "cs", ["code"] = cs, ["local"] = new JsonArray(8, 4),
                ["img"] = new JsonObject { ["0"] = new JsonObject { ["type"] = "2d", ["fmt"] = "R32Float" } } },
            new JsonObject { ["key"] = "gone", ["stage"] = "vs", ["code"] = Path.Combine(dir, "gone.bin") }]);

        Assert.Equal(1, code);
        // Three jobs translate and the missing file fails, so the exit code is 1 and the failure
        // line goes to stderr.
        Assert.Equal("翻译 3 成功，1 失败", output.Trim());
        Assert.StartsWith("【红】gone：FileNotFoundException: ", err.Trim());

        var res = Tool.Json(Path.Combine(outDir, Key + ".res.json"));
        Assert.Equal("[{\"binding\":1,\"slot\":3}]", res["cbufs"]!.ToJsonString());
        Assert.Equal(259, (int)res["textures"]![0]!["type"]!);
        Assert.Equal("[0]", res["tex_queried"]!.ToJsonString());
        Assert.Equal(["c1 读越界 +40（c1 长 4）"], res["notes"]!.AsArray().Select(n => (string)n!));
        Assert.Contains("int4 in_attr0 [[attribute(0)]]", Tool.Msl(Path.Combine(outDir, Key + ".spv")));
        // The vertex job writes position, so a second result appears under another
        // 64-hex-character name, given literally here. It records prev_location 1, and prev_banks
        // has bit 3 set, matching bank 3 read by Ldc.
        var prev = Tool.Json(Path.Combine(outDir, "6d7c4f5e29380b1ae5f4c7d6a1b083926d7c4f5e29380b1ae5f4c7d6a1b08392.res.json"));
        Assert.Equal(1, (int)prev["prev_location"]!);
        Assert.Equal(1 << 3, (int)prev["prev_banks"]!);
        Assert.True(Tool.Valid(Path.Combine(outDir, "6d7c4f5e29380b1ae5f4c7d6a1b083926d7c4f5e29380b1ae5f4c7d6a1b08392.spv")));

        res = Tool.Json(Path.Combine(outDir, "ps.res.json"));
        // Ipa(0x70) is the shader's only input read and makes uses_frag_coord true. frag_out_map
        // echoes the header's fragment-output mask 0xF0.
        Assert.True((bool)res["uses_frag_coord"]!);
        Assert.Equal(0xF0, (int)res["frag_out_map"]!);
        Assert.Equal(5, (int)res["textures"]![0]!["type"]!);
        Assert.Contains("uint4 out_color1 [[color(1)]]", Tool.Msl(Path.Combine(outDir, "ps.spv")));

        res = Tool.Json(Path.Combine(outDir, "cs.res.json"));
        Assert.Equal("[{\"binding\":2,\"slot\":0,\"cb_slot\":0,\"cb_offset\":68,\"flags\":1}]", res["sbufs"]!.ToJsonString());
        Assert.Equal("R32Float", (string)res["images"]![0]!["format"]!);
        Assert.Equal(1, (int)res["images"]![0]!["flags"]!);
        Assert.Equal("[0]", res["img_queried"]!.ToJsonString());
        Assert.Contains("OpExecutionMode %main LocalSize 8 4 1", Tool.Disassemble(Path.Combine(outDir, "cs.spv")));
    }

    [Fact]
    public void Tables_AnswerTextureTypesAndImageFormats()
    {
        var dir = Tool.TempDir();
        // Each of these handles fits slot = (handle − 0x5A) / 2: 0x5A→0, 0x62→4, 0x66→6, 0x6A→8
        // and 0x6E→10, matching tex_queried and img_queried below. 0x0C falls outside that run and
        // is reported with constant buffer and slot -1.
        var ps = Write(dir, "ps.bin", Program(5, Texs(0x5A), Texs(0x62), Texs(0x0C), Texs(0x66), Suld(0x6A), Suld(0x6E), Exit));
        var ((code, _, _), outDir) = Jobs(dir, [new JsonObject
        {
            ["key"] = "t", ["stage"] = "ps", ["code"] = ps,
            ["tex"] = new JsonObject { ["0"] = "2darray_depth", ["6"] = "bogus" },
            ["img"] = new JsonObject { ["4"] = new JsonObject { ["type"] = "3d" }, ["8"] = new JsonObject { ["fmt"] = "r32uint" }, ["10"] = "2d" },
        }]);

        Assert.Equal(0, code);
        var res = Tool.Json(Path.Combine(outDir, "t.res.json"));
        Assert.Equal([259, 4, 3, 3], res["textures"]!.AsArray().Select(t => (int)t!["type"]!));
        Assert.Equal(["R32Uint", "R8G8B8A8Unorm"], res["images"]!.AsArray().Select(t => (string)t!["format"]!));
        Assert.Equal(["贴图句柄 C（常量段 -1，槽 -1）无 PC 类型，按 2D", "图像句柄 6E 槽 10 无 PC 格式，按 R8G8B8A8Unorm"],
            res["notes"]!.AsArray().Select(n => (string)n!));
        Assert.Equal("[0,4,6]", res["tex_queried"]!.ToJsonString());
        Assert.Equal("[8,10]", res["img_queried"]!.ToJsonString());
    }

    [Fact]
    public void PreviousPositionVariant_SkippedWithoutPositionOrWhenDisabled()
    {
        var dir = Tool.TempDir();
        var noPosition = Write(dir, "a.bin", Program(1, Ldc(3, 0x10), Ast(0x80), Exit));
        var withPosition = Write(dir, "b.bin", Program(1, Ast(0x70, 4), Exit));
        string other = Key.Replace("00", "11");
        var job = (string key, string path) => new JsonObject { ["key"] = key, ["stage"] = "vs", ["code"] = path };

        var ((code, _, err), outDir) = Jobs(dir, [job(Key, noPosition)]);
        Assert.Equal(0, code);
        Assert.Equal("", err);
        // Without a position store only the job's own two files appear, with no previous-position
        // variant.
        Assert.Equal([Key + ".res.json", Key + ".spv"], Directory.GetFiles(outDir).Select(Path.GetFileName).Order());

        (_, outDir) = Jobs(Tool.TempDir(), [job(other, withPosition)], new() { ["MIDAREX_NO_PREVPOS"] = "1" });
        Assert.Equal(2, Directory.GetFiles(outDir).Length);
    }

    [Fact]
    public void Serve_AnswersEachRequestLine()
    {
        var dir = Tool.TempDir();
        var ps = Write(dir, "ps.bin", Program(5, Ipa(0x70), Exit));
        string outDir = Path.Combine(dir, "out");
        // Each request wraps a job and names the output folder, and each gets one stdout line in
        // reply.
        string Request(string key, string code) => new JsonObject
        {
            ["job"] = new JsonObject { ["key"] = key, ["stage"] = "ps", ["code"] = code }, ["out"] = outDir,
        }.ToJsonString();

        // The empty line between the requests produces no reply line. The missing code file gives
        // a fail line instead of ending the loop, and the exit code stays 0.
        var (code, output, _) = Xlate(["--serve"], $"{Request("a", ps)}\n\n{Request("b", Path.Combine(dir, "gone.bin"))}\n");

        Assert.Equal(0, code);
        var lines = output.TrimEnd().Split('\n');
        Assert.Equal("ok a", lines[0]);
        Assert.StartsWith("fail b FileNotFoundException: ", lines[1]);
        Assert.Equal(2, lines.Length);
        Assert.True(Tool.Valid(Path.Combine(outDir, "a.spv")));
    }

    /// <summary>
    /// --service takes the spirv-cross path, the output folder and a chain name. Requests are sent
    /// one per line, ending with a newline.
    /// </summary>
    private static (int Code, string Out, string Err) Service(string outDir, params JsonObject[] requests)
        => Xlate(["--service", "--spirv-cross", "/usr/bin/spirv-cross", "--out", outDir, "--chain", "main"],
            string.Join("\n", requests.Select(r => r.ToJsonString())) + "\n");

    [Fact]
    public void Service_WritesMslAndDescriptionAndRefusesBadRequests()
    {
        var dir = Tool.TempDir();
        string outDir = Path.Combine(dir, "out");
        var vs = Write(dir, "vs.bin", Program(1, Ldc(3, 0x20), Ald(0x80), Ast(0x70, 4), Exit));

        // The first request is a compute shader without local and the second a gs stage; both are
        // refused with ok false and an error. The third, a vertex shader with a uint attribute and
        // depth_minus_w, succeeds.
        var (code, output, _) = Service(outDir,
            new JsonObject { ["variant"] = "c", ["stage"] = "cs", ["code"] = vs },
            new JsonObject { ["variant"] = "g", ["stage"] = "gs", ["code"] = vs },
            new JsonObject { ["variant"] = "v", ["stage"] = "vs", ["code"] = vs, ["attr"] = new JsonObject { ["0"] = "uint" }, ["depth_minus_w"] = true });

        Assert.Equal(0, code);
        Assert.Equal([
            "{\"ok\": false, \"error\": \"RuntimeError: compute shader without thread group size\"}",
            "{\"ok\": false, \"error\": \"RuntimeError: stage gs not supported by the translation chain\"}",
            "{\"ok\": true}"], output.TrimEnd().Split('\n'));
        // Output files are named <variant>_b. depth_minus_w shows up as (z + w) / 2, which maps z
        // = -w to 0 and z = w to w.
        var metal = File.ReadAllText(Path.Combine(outDir, "v_b.metal"));
        Assert.Contains("out.gl_Position.z = (out.gl_Position.z + out.gl_Position.w) / 2.0;", metal);
        var b = Tool.Json(Path.Combine(outDir, "v_b.json"));
        Assert.Equal("vertex", (string)b["msl_entry_kind"]!);
        Assert.Equal("[{\"location\":0,\"msl_type\":\"uint4\"}]", b["vertex_inputs"]!.ToJsonString());
        // deps records the tables the request supplied, with empty objects for the ones it left
        // out.
        Assert.Equal("{\"tex\":{},\"img\":{},\"attr\":{\"0\":\"uint\"},\"fout\":{}}", b["deps"]!.ToJsonString());
        Assert.False((bool)b["softfloat64"]!);

        // With only --out given, the service prints its usage and exits 2.
        var usage = Xlate(["--service", "--out", outDir]);
        Assert.Equal(2, usage.Code);
        Assert.StartsWith("usage: totk_xlate --service", usage.Err);
    }

    [Fact]
    public void Service_ReflectsBindingKindsDriverReadsAndRetriesWithoutFloat64()
    {
        var dir = Tool.TempDir();
        string outDir = Path.Combine(dir, "out");
        // Bank 0 is read at 0x100 (256), at a register index, and at 0x230 (560) to form the
        // address Stg writes through. Both constant offsets land in drv_reads, while the indexed
        // read and 0x100 are listed as unfillable.
        var cs = Write(dir, "cs.bin", Code(Ldc(0, 0x100), Ldc(0, 0, ra: 5), Ldc(0, 0x230, rd: 8), Stg(8, 4), Suld(0x4A), DaddC(3, 0), Texs(0x5A), Exit));

        Assert.Equal("{\"ok\": true}", Service(outDir, new JsonObject { ["variant"] = "c", ["stage"] = "cs", ["code"] = cs, ["local"] = new JsonArray(64) }).Out.Trim());

        var b = Tool.Json(Path.Combine(outDir, "c_b.json"));
        Assert.Equal(["c0 dynamic index", "c0+0x100"], b["drv_unfillable"]!.AsArray().Select(n => (string)n!));
        Assert.Equal("[256,560]", b["drv_reads"]!["0"]!["vec4_offsets"]!.ToJsonString());
        var kinds = b["bindings"]!.AsArray().ToDictionary(x => (string)x!["msl_name"]!, x => x!.AsObject());
        Assert.Equal("drvcb", (string)kinds["cp_c0"]["kind"]!);
        // c3, read by DaddC, gets cbuf register 0, and the stored-to buffer gets ubo_ptr register
        // 2 with rw set. The image and the texture take registers 1 and 0, and the texture brings
        // a separate Smplr binding.
        Assert.Equal(("cbuf", 0), ((string)kinds["cp_c3"]["kind"]!, (int)kinds["cp_c3"]["reg"]!));
        Assert.Equal(("ubo_ptr", 2, true), ((string)kinds["cp_s0"]["kind"]!, (int)kinds["cp_s0"]["reg"]!, (bool)kinds["cp_s0"]["rw"]!));
        Assert.Equal(("img", 1), ((string)kinds["cp_i_tcb_4A"]["kind"]!, (int)kinds["cp_i_tcb_4A"]["reg"]!));
        Assert.Equal(("tex", 0), ((string)kinds["cp_t_tcb_5A"]["kind"]!, (int)kinds["cp_t_tcb_5A"]["reg"]!));
        Assert.Equal("samp_tex", (string)kinds["cp_t_tcb_5ASmplr"]["kind"]!);
        // DaddC is a double add, so the expected softfloat64 flag and a Metal source free of
        // double go with the retry without float64.
        Assert.True((bool)b["softfloat64"]!);
        Assert.DoesNotContain("double", File.ReadAllText(Path.Combine(outDir, "c_b.metal")));
    }

    [Fact]
    public void Service_RewritesDepthTextures()
    {
        var dir = Tool.TempDir();
        string outDir = Path.Combine(dir, "out");
        var ps = Write(dir, "ps.bin", Program(5, Texs(0x0C), Texs(0x0E), Exit));

        // Only slot 2 is typed 2d_depth. Handles 0x0C and 0x0E are expected in deps as slots 2 and
        // 3.
        Assert.Equal("{\"ok\": true}", Service(outDir, new JsonObject
        {
            ["variant"] = "p", ["stage"] = "ps", ["code"] = ps, ["tex"] = new JsonObject { ["2"] = "2d_depth" },
        }).Out.Trim());

        var metal = File.ReadAllText(Path.Combine(outDir, "p_b.metal"));
        // Only the depth texture is declared as depth2d and has its samples wrapped in
        // totk_depth_fetch; the slot 3 texture stays texture2d.
        Assert.Contains("static inline float4 totk_depth_fetch(float d)", metal);
        Assert.Contains("depth2d<float> fp_t_tcb_C [[id(", metal);
        Assert.Contains("texture2d<float> fp_t_tcb_E [[id(", metal);
        Assert.Contains("totk_depth_fetch(spvDescriptorSet0.fp_t_tcb_C.sample(", metal);
        Assert.DoesNotContain("totk_depth_fetch(spvDescriptorSet0.fp_t_tcb_E", metal);
        var deps = Tool.Json(Path.Combine(outDir, "p_b.json"))["deps"]!["tex"]!;
        // deps lists slot 3 as 2d even though the request gave no entry for it.
        Assert.Equal("{\"2\":\"2d_depth\",\"3\":\"2d\"}", deps.ToJsonString());
    }

    [Fact]
    public void Disasm_PrintsEachDecodedOp()
    {
        var dir = Tool.TempDir();
        var cs = Write(dir, "cs.bin", Code(Ldc(2, 0x110, rd: 8), Ldg(8, 0x10), FaddC(3, 0x24), 0x1234000000000000, Exit));

        // --disasm takes the code file and the stage, and prints the offset, op name, raw word and
        // operands of each op.
        var (code, output, _) = Xlate(["--disasm", cs, "cs"]);

        Assert.Equal(0, code);
        // Offsets skip the scheduling words at 0x00 and 0x20. The invalid word is still printed,
        // as Invalid, and decoding carries on to Exit.
        Assert.Equal([
            "0008: Ldc          ef9000201100ff08 c[2][110] + R255 -> R8 size=0 mode=0",
            "0010: Ldg          eed0000001000804 [R8 + 10] R4 size=0 e=0",
            "0018: FaddC        4c58000c0090ff06 c[3][24] rA=R255 -> R6",
            "0028: Invalid      1234000000000000",
            "0030: Exit         e300000000070000"], output.TrimEnd().Split('\n'));
    }
}
