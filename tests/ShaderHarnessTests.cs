/*
 * Runs the ShaderHarness program as a process on guest code built with Guest, then checks what it
 * writes. The single-file mode prints resource lines and a usage error; the tab-separated batch
 * mode records a failing row and carries on. The nvn modes take a blob plus a code offset and a
 * constants offset, write SPIR-V and a JSON description, and rewrite the gl_PerVertex
 * clip-distance array. Every module produced is checked with spirv-val, and its text is inspected
 * through spirv-dis or spirv-cross.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static Tests.Guest;

namespace Tests;

public class ShaderHarnessTests
{
    /// <summary>
    /// Tool.Program runs the built ShaderHarness.dll under dotnet, so the exit code, stdout and
    /// stderr come back as a user would see them.
    /// </summary>
    private static (int Code, string Out, string Err) Harness(params string[] args)
        => Tool.Program("ShaderHarness", "ShaderHarness", args);

    /// <summary>
    /// A vertex program with an Ldc from bank 3 at byte 0x10, one Tex on handle 0x5A, and attribute
    /// stores at 0x80 and 0x2C0. SingleFile expects exactly one cbuffer (slot 3) and one texture
    /// (handleIdx 90, which is 0x5A) from it, and a ClipDistance member in gl_PerVertex.
    /// </summary>
    private static readonly byte[] Vertex = Program(1, Ldc(3, 0x10), Tex(0x5A), Ast(0x80), Ast(0x2C0), Exit);

    [Fact]
    public void SingleFile_WritesSpirvAndPrintsResources()
    {
        var dir = Tool.TempDir();
        string input = Path.Combine(dir, "vs.bin"), spv = Path.Combine(dir, "vs.spv");
        File.WriteAllBytes(input, Vertex);

        // Arguments are the input, the output, then mode words. The printed spv= field must equal
        // the size of the file actually written.
        var (code, output, _) = Harness(input, spv, "graphics", "info");

        Assert.Equal(0, code);
        Assert.Equal([
            $"ok stage=Vertex cb=1 tex=1 ssbo=0 spv={new FileInfo(spv).Length}",
            "  tex set=2 bind=0 cbufSlot=-1 handleIdx=90 type=Texture2D fmt=R8G8B8A8Unorm flags=None",
            "  cbuf set=0 bind=4 slot=3"], output.TrimEnd().Split('\n'));
        Assert.True(Tool.Valid(spv));
        var dis = Tool.Disassemble(spv);
        Assert.Contains("OpName %vp_c3 \"vp_c3\"", dis);
        Assert.Contains("OpName %vp_t_tcb_5A \"vp_t_tcb_5A\"", dis);
        Assert.Contains("OpMemberDecorate %gl_PerVertex 2 BuiltIn ClipDistance", dis);
        Assert.DoesNotContain("OpMemberName", dis);
        // Byte offset 0x10 in c3 is the second 16-byte vector (0x10 / 16 = 1), so spirv-cross
        // indexes _m0[1].
        Assert.Contains("(*spvDescriptorSet0.vp_c3)._m0[1]", Tool.Msl(spv));

        // Given only the input path, the program prints its usage line to stderr and exits with
        // code 2.
        var usage = Harness(input);
        Assert.Equal(2, usage.Code);
        Assert.Equal("usage: in.bin out.spv [compute]", usage.Err.Trim());
    }

    [Fact]
    public void Batch_WritesOkAndFailRowsAndGoesOn()
    {
        var dir = Tool.TempDir();
        string vs = Path.Combine(dir, "vs.bin"), cs = Path.Combine(dir, "cs.bin"), outDir = Path.Combine(dir, "out");
        File.WriteAllBytes(vs, Vertex);
        File.WriteAllBytes(cs, Code(Ldc(0, 0x110, rd: 8), Ldg(8, 0x10), Exit));
        // Each list line is a path and a stage tag separated by a tab. The first path does not
        // exist, so that row must fail without stopping the other two.
        File.WriteAllText(Path.Combine(dir, "list"), $"{Path.Combine(dir, "gone.bin")}\tVS\n{vs}\tVS\n{cs}\tCS\n");

        // The batch exits 0 even though one row failed.
        Assert.Equal(0, Harness("--batch", Path.Combine(dir, "list"), outDir).Code);

        // Rows are keyed by the file name without its extension. After name and status come the
        // SPIR-V size and three counts, which for vs repeat cb=1 tex=1 ssbo=0 from the single-file
        // output.
        var rows = File.ReadAllLines(Path.Combine(outDir, "results.tsv")).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(["gone", "FAIL"], rows[0][..2]);
        Assert.StartsWith("FileNotFoundException: ", rows[0][2]);
        Assert.Equal(["vs", "ok", new FileInfo(Path.Combine(outDir, "vs.spv")).Length.ToString(), "1", "1", "0"], rows[1][..6]);
        // The compute shader loads an address from c0 at 0x110 into R8 and reads global memory
        // through it. The expected row counts this as one cbuffer and one storage buffer.
        Assert.Equal(["cs", "ok", new FileInfo(Path.Combine(outDir, "cs.spv")).Length.ToString(), "1", "0", "1"], rows[2][..6]);
        Assert.False(File.Exists(Path.Combine(outDir, "gone.spv")));
    }

    /// <summary>A blob with 16 bytes before the code and the constants after it: (blob, constOff).</summary>
    private static (byte[], int) Blob(byte[] code)
    {
        byte[] blob = [.. new byte[16], .. code];
        // constOff is the length before the floats, so 0.0f, 0.0f and 2.5f sit at constOff,
        // constOff + 4 and constOff + 8.
        return ([.. blob, .. BitConverter.GetBytes(0.0f), .. BitConverter.GetBytes(0.0f), .. BitConverter.GetBytes(2.5f)], blob.Length);
    }

    [Fact]
    public void Nvn_ShortensClipDistanceArrayToSeven()
    {
        var dir = Tool.TempDir();
        // Ast(0x70, 4) stores four words at 0x70. The stores at 0x2C0 and 0x2C4 are clip distances
        // 0 and 1, so the JSON mask is 0b11 = 3 and the array can shrink to seven entries.
        var (blob, constOff) = Blob(Program(1, Ldc(3, 0x10), FaddC(1, 8), Ast(0x70, 4), Ast(0x2C0), Ast(0x2C4), Exit));
        File.WriteAllBytes(Path.Combine(dir, "blob"), blob);
        string spv = Path.Combine(dir, "out.spv"), json = Path.Combine(dir, "out.json");

        // After --nvn come the blob, the SPIR-V and JSON outputs, and the stage number (1 here,
        // echoed as "stage":1). Then come the constants offset and 16, the count of zero bytes
        // Blob puts before the program.
        var (code, _, err) = Harness("--nvn", Path.Combine(dir, "blob"), spv, json, "1", constOff.ToString(), "16");

        Assert.Equal(0, code);
        Assert.Equal("", err);
        Assert.Equal("{\"stage\":1,\"usesInstanceId\":0,\"usesFragCoord\":0,\"clipDistances\":3,\"fragmentOutputMap\":0," +
            "\"cbuffers\":[{\"slot\":3,\"set\":0,\"binding\":20}],\"sbuffers\":[],\"textures\":[],\"images\":[]}",
            File.ReadAllText(json));
        Assert.True(Tool.Valid(spv));
        // The new constant 7 takes the old id bound as its id, and the bound grows by one.
        var w = MemoryMarshalWords(File.ReadAllBytes(spv));
        // An OpConstant with one literal is 4 words long: its first word holds the count 4 in the
        // high 16 bits and opcode 43 in the low 16. Word i+2 is the result id and word i+3 the
        // literal, 7 here, while w[3] is the id bound in the module header.
        var seven = Instructions(w).Single(i => w[i] == (4u << 16 | 43) && w[i + 3] == 7);
        Assert.Equal(w[3] - 1, w[seven + 2]);
        var dis = Tool.Disassemble(spv);
        Assert.Contains("%gl_PerVertex = OpTypeStruct %v4float %float %_arr_float_uint_7 %_arr_float_uint_1", dis);
        Assert.Contains("%uint_8 = OpConstant %uint 8", dis);
        // c1 reads come from the constants: 2.5f at constOff + 8.
        Assert.Contains("OpConstant %uint 1075838976", dis);
    }

    [Fact]
    public void Nvn_ClipDistance7Written_WarnsAndLeavesArray()
    {
        var dir = Tool.TempDir();
        // 0x2DC is 0x1C = 28 bytes past 0x2C0, which is clip distance 7, so the mask is 1 << 7 =
        // 128. With the eighth entry in use the array keeps its eight elements and a warning goes
        // to stderr, yet the exit code stays 0.
        var (blob, constOff) = Blob(Program(1, Ast(0x70, 4), Ast(0x2DC), Exit));
        File.WriteAllBytes(Path.Combine(dir, "blob"), blob);
        string spv = Path.Combine(dir, "out.spv");

        var (code, _, err) = Harness("--nvn", Path.Combine(dir, "blob"), spv, Path.Combine(dir, "out.json"), "0", constOff.ToString(), "16");

        Assert.Equal(0, code);
        Assert.Equal("warning: clip distance 7 written; leaving gl_PerVertex as translated", err.Trim());
        Assert.Contains("%gl_PerVertex = OpTypeStruct %v4float %float %_arr_float_uint_8", Tool.Disassemble(spv));
        Assert.Contains("\"clipDistances\":128", File.ReadAllText(Path.Combine(dir, "out.json")));
    }

    [Fact]
    public void NvnBatch_TranslatesTheSelectedRangeAndListsFailures()
    {
        var dir = Tool.TempDir();
        string blobs = Path.Combine(dir, "blobs"), outDir = Path.Combine(dir, "out"), log = Path.Combine(dir, "xlate.log");
        Directory.CreateDirectory(blobs);
        // 0x1234000000000000 decodes as no known op. In the good blob it only produces a log line
        // naming the manifest label, while the bad blob fails on its header type 7.
        var (good, constOff) = Blob(Program(1, Ldc(3, 0x10), 0x1234000000000000, Ast(0x70, 4), Exit));
        File.WriteAllBytes(Path.Combine(blobs, "good.bin"), good);
        File.WriteAllBytes(Path.Combine(blobs, "bad.bin"), Blob(Program(7, Ldc(3, 0x10), 0x1234000000000000, Ast(0x70, 4), Exit)).Item1);
        // Manifest columns are blob name, constants offset, code offset, a value mixed into the
        // output hash, and a label. The third and fourth rows differ only in that value and label.
        File.WriteAllLines(Path.Combine(dir, "manifest"), [
            $"good\t{constOff}\t16\t3\tskipped", $"good\t{constOff}\t16\t3\tfirst",
            $"bad\t{constOff}\t16\t3\tsecond", $"bad\t{constOff}\t16\t4\tpast"]);

        // After the manifest, blob folder and output folder, "2" is the stage written into the
        // JSON. "1" "2" select only the rows labelled first and second, so the other two leave no
        // output and no log line. SNAP_XLATE_LOG names the file that receives invalid-instruction
        // messages.
        var (code, output, _) = Tool.Program("ShaderHarness", "ShaderHarness",
            ["--nvn-batch", Path.Combine(dir, "manifest"), blobs, outDir, "2", "1", "2"],
            env: new() { ["SNAP_XLATE_LOG"] = log });

        Assert.Equal(1, code);
        Assert.Equal("ok 1 failed 1", output.Trim());
        // Outputs are named by the lowercase hex SHA-256 of the blob bytes followed by ASCII
        // "stage|constOff|fourth column". Two rows with the same blob and the same values
        // therefore share files.
        string Hash(string blob) => Convert.ToHexString(SHA256.HashData([.. File.ReadAllBytes(Path.Combine(blobs, blob + ".bin")),
            .. Encoding.ASCII.GetBytes($"2|{constOff}|3")])).ToLowerInvariant();
        string h = Hash("good");
        Assert.Contains("\"stage\":2,", File.ReadAllText(Path.Combine(outDir, h + ".json")));
        Assert.Contains("\"binding\":36}", File.ReadAllText(Path.Combine(outDir, h + ".json")));
        Assert.True(Tool.Valid(Path.Combine(outDir, h + ".spv")));
        // failures1.tsv holds name, hash, label and exception for each failed row, and that
        // failure alone makes the run exit 1.
        Assert.Equal([$"bad\t{Hash("bad")}\tsecond\tInvalidOperationException: unknown shader type 7 in the shader header"],
            File.ReadAllLines(Path.Combine(outDir, "failures1.tsv")));
        Assert.Equal(2, Directory.GetFiles(outDir, "*.spv").Length + Directory.GetFiles(outDir, "*.json").Length);
        // 0x0010 is the bad word's offset within the code: the scheduling word is at 0, Ldc at 8,
        // then this word.
        Assert.Equal(["first\tinvalid instruction at 0x0010: 1234000000000000"], File.ReadAllLines(log));
    }

    private static uint[] MemoryMarshalWords(byte[] bytes)
        => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(bytes).ToArray();

    /// <summary>
    /// A SPIR-V module starts with a five-word header. Each instruction's first word holds its word
    /// count in the high 16 bits, which is the step to the next instruction.
    /// </summary>
    private static IEnumerable<int> Instructions(uint[] w)
    {
        for (int i = 5; i < w.Length; i += (int)(w[i] >> 16))
            yield return i;
    }
}
