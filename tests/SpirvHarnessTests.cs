/*
 * Drives the SpirvHarness program with a tab-separated jobs file and reads back one JSON object
 * per job from results.jsonl. A cuda job has a code file and a control blob built by Cuda. An nvn
 * job has a code file, a control file, a stage value and optionally a glslc reflection blob built
 * by Glslc. The tests check query strings for local size, shared memory and sampler types,
 * resource counts, and the cross-check between texture handle words and sampler bindings. They
 * also check per-group summaries and the exit code when a job fails or spirv-val rejects the
 * module.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static Tests.Guest;

namespace Tests;

public class SpirvHarnessTests
{
    /// <summary>
    /// Concatenates each value's BitConverter bytes; on a little-endian machine 0x01020304 becomes
    /// 04 03 02 01.
    /// </summary>
    private static byte[] Ints(params int[] values) => [.. values.SelectMany(BitConverter.GetBytes)];

    /// <summary>A CUDA control blob: the 17 header words, a one-entry call table, then 4 bank-4 bytes.</summary>
    private static byte[] Cuda(int textSize, int shared, int[] maxThreads, int[] reqNtid)
        => Ints([0x41445543, 0, 75, textSize, 0, 0, shared, .. maxThreads, .. reqNtid, 32, 0, 4, 1, 7, 2, 99, 98, 0x01020304]);

    /// <summary>
    /// A glslc reflection blob: a section of another kind, then one of kind 3 with uniform block
    /// "ub0" at binding 0 and the given opaque uniforms, all for stage 0.
    /// </summary>
    private static byte[] Glslc(params (string Name, int Type, int Binding)[] opaque)
    {
        var pool = new List<byte>();
        // Appends the name and a zero byte to the pool and returns the name's starting offset.
        // After "ub0" the pool holds 4 bytes, and 4 - 3 - 1 = 0.
        int Name(string name)
        {
            pool.AddRange(Encoding.ASCII.GetBytes(name + "\0"));
            return pool.Count - name.Length - 1;
        }
        // In the body the uniform records start at byte 108, right after this 27-int block, and
        // the string pool starts at 108 + uniforms.Count. section[14] and section[26] hold those
        // two offsets.
        var block = new int[27];
        (block[1], block[2], block[11], block[13]) = (Name("ub0"), 4, 16, 1);
        // The uniform block takes binding 0 and the other five entries stay -1. The tests expect
        // ub0 at binding 0 to be reported as c3.
        int[] bindings = [0, -1, -1, -1, -1, -1];
        bindings.CopyTo(block, 14);
        var uniforms = new List<byte>();
        foreach (var (name, type, binding) in opaque)
        {
            var u = new int[41];
            (u[0], u[1], u[10], u[11], u[17]) = (Name(name), name.Length + 1, type, -1, 1);
            // bindings is reused, so each opaque uniform carries its own binding in the first
            // entry. The block copied the array earlier, so this change does not reach it.
            bindings[0] = binding;
            bindings.CopyTo(u, 18);
            uniforms.AddRange(Ints(u));
        }
        byte[] body = [.. Ints(block), .. uniforms, .. pool];
        var section = new int[38];
        (section[0], section[1], section[2], section[11], section[13], section[14], section[26])
            = (body.Length, 168 + 2 * 152, 3, 1, opaque.Length, 108, 108 + uniforms.Count);
        var head = new int[42];
        (head[0], head[25]) = (0x19866891, 2);
        var other = new int[38];
        other[2] = 2;
        // The result is the 42-int head, a 38-int section of kind 2, then the kind-3 section
        // followed by its body.
        return [.. Ints(head), .. Ints(other), .. Ints(section), .. body];
    }

    private static (int Code, string Out, JsonObject[] Results, string OutDir) Run(string[] lines, Dictionary<string, string>? env = null)
    {
        var dir = Tool.TempDir();
        File.WriteAllLines(Path.Combine(dir, "jobs.tsv"), lines);
        string outDir = Path.Combine(dir, "out");
        // The harness takes the jobs file and the output folder. env lets a test override
        // variables such as PATH for the child.
        var (code, output, _) = Tool.Program("SpirvHarness", "SpirvHarness", [Path.Combine(dir, "jobs.tsv"), outDir], env: env);
        var results = File.ReadAllLines(Path.Combine(outDir, "results.jsonl")).Select(l => JsonNode.Parse(l)!.AsObject()).ToArray();
        return (code, output, results, outDir);
    }

    private static string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(Tool.TempDir(), name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Jobs_TranslateCudaAndNvnAndReportFailures()
    {
        byte[] kernel = Code(Ldc(0, 0x10), Ldc(3, 0));
        // The trailing invalid word lies past kernel.Length, the text size the control blob
        // declares, and the job is still expected to succeed.
        string cudaCode = Write("k.bin", [.. kernel, .. Code(0x1234000000000000)]);
        string cudaCtrl = Write("k.ctrl", Cuda(kernel.Length, 256, [64, 2, 0], [0, 0, 0]));
        string nvnCode = Write("n.bin", Program(1, Texs(10), Texs(12), Ldc(4, 0), Ast(0x70, 4), Exit));
        string nvnCtrl = Write("n.ctrl", new byte[8]);
        string glslc = Write("n.glslc", Glslc(("samp", 0x4F, 1), ("tex", 0x43, 2)));

        // nvn rows carry code, control, a stage value echoed as Stages (17 here) and an optional
        // glslc path. The third row names a missing file.
        var (code, output, results, outDir) = Run([
            $"k1\tcuda\t{cudaCode}\t{cudaCtrl}\t0",
            $"n1\tnvn\t{nvnCode}\t{nvnCtrl}\t17\t{glslc}",
            $"n2\tnvn\t{nvnCode}.gone\t{nvnCtrl}\t1"]);

        Assert.Equal(1, code);
        // Summary lines are printed per group, and one failure makes the exit code 1.
        Assert.Equal(["cuda: 1 ok, 0 failed", "nvn: 1 ok, 1 failed"], output.TrimEnd().Split('\n'));
        var (k, n, gone) = (results[0], results[1], results[2]);
        Assert.Equal(("k1", "cuda", "Compute", "ok"), ((string)k["Hash"]!, (string)k["Group"]!, (string)k["Stage"]!, (string)k["Status"]!));
        // With reqNtid all zero, maxThreads [64, 2, 0] is used and its zero z is reported as 1.
        Assert.Equal("QueryComputeLocalSizeX=64 QueryComputeLocalSizeY=2 QueryComputeLocalSizeZ=1 QueryComputeSharedMemorySize=256 ", (string)k["Queries"]!);
        // cb=2 counts the two banks read, c0 and c3.
        Assert.Equal("cb=2 sb=0 tex=0 img=0", (string)k["Resources"]!);
        Assert.Empty(k["Unsupported"]!.AsArray());
        Assert.True(Tool.Valid(Path.Combine(outDir, "k1.spv")));
        Assert.Equal((int)new FileInfo(Path.Combine(outDir, "k1.spv")).Length, (int)k["SpvBytes"]!);

        Assert.Equal(("Vertex", "ok", 17), ((string)n["Stage"]!, (string)n["Status"]!, (int)n["Stages"]!));
        Assert.Equal("QuerySamplerType(10,-1)=TextureBuffer QuerySamplerType(12,-1)=Texture2D ", (string)n["Queries"]!);
        // Sampler binding b1 pairs with handle word 10 and b2 with word 12, so both Texs calls
        // resolve. Ldc(4, 0) reads c[4], where no uniform block is bound.
        Assert.Equal("ub:ub0=c3 opaque:samp=b1(Buffer) opaque:tex=b2(2D); reflection: c[4] used, no uniform block bound there",
            (string)n["Reflection"]!);

        Assert.Equal(("?", "fail"), ((string)gone["Stage"]!, (string)gone["Status"]!));
        Assert.StartsWith("FileNotFoundException: ", (string)gone["Error"]!);
        Assert.StartsWith("at ", (string)gone["Stack"]!);
    }

    [Fact]
    public void CudaKernel_LocalSizeFallsBackFromRequiredToMaximumToDefault()
    {
        byte[] kernel = Code(Exit);
        string code = Write("k.bin", kernel);
        // Job a has a required size [32, 0, 0], which wins over its maximum and gives 32×1×1. Job
        // b has neither and gets the default 128×1×1.
        string required = Write("a.ctrl", Cuda(kernel.Length, 0, [64, 2, 2], [32, 0, 0]));
        string none = Write("b.ctrl", Cuda(kernel.Length, 0, [0, 0, 0], [0, 0, 0]));

        var (_, _, results, _) = Run([$"a\tcuda\t{code}\t{required}\t0", $"b\tcuda\t{code}\t{none}\t0"]);

        Assert.StartsWith("QueryComputeLocalSizeX=32 QueryComputeLocalSizeY=1 QueryComputeLocalSizeZ=1 ", (string)results[0]["Queries"]!);
        Assert.StartsWith("QueryComputeLocalSizeX=128 QueryComputeLocalSizeY=1 QueryComputeLocalSizeZ=1 ", (string)results[1]["Queries"]!);
    }

    [Fact]
    public void Check_ReportsOddLowAndUndeclaredHandleWords()
    {
        // Only tex at b1 is declared, so handle word 10 is accepted. Words 9, 6 and 14 are each
        // reported, in the order the shader uses them.
        string code = Write("n.bin", Program(1, Texs(9), Texs(6), Texs(10), Texs(14), Ldc(3, 0), Exit));
        string ctrl = Write("n.ctrl", new byte[8]);
        string glslc = Write("n.glslc", Glslc(("tex", 0x43, 1)));

        var (exit, _, results, _) = Run([$"n\tnvn\t{code}\t{ctrl}\t1\t{glslc}"]);

        Assert.Equal(0, exit);
        Assert.Equal("ub:ub0=c3 opaque:tex=b1(2D)" +
            "; reflection: texture handle word 9 of c[2] matches no sampler binding" +
            "; reflection: texture handle word 6 of c[2] matches no sampler binding" +
            "; reflection: texture handle word 14 of c[2] matches no sampler binding", (string)results[0]["Reflection"]!);
    }

    [Fact]
    public void SpirvValRefusal_MarksTheJobInvalid()
    {
        var bin = Tool.TempDir();
        // A shell script named spirv-val that prints to stderr and exits 1. Putting its folder
        // first on PATH makes the harness run it instead of the installed tool.
        File.WriteAllText(Path.Combine(bin, "spirv-val"), "#!/bin/sh\necho 'error: refused' >&2\nexit 1\n");
        Tool.Run("chmod", ["+x", Path.Combine(bin, "spirv-val")]);
        string code = Write("n.bin", Program(1, Ast(0x70, 4), Exit));

        // The code file doubles as the control file here.
        var (exit, output, results, _) = Run([$"n\tnvn\t{code}\t{code}\t1"],
            new() { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") });

        Assert.Equal(1, exit);
        Assert.Equal("nvn: 0 ok, 1 failed", output.Trim());
        // The job counts as failed with status invalid, and ValError carries the script's stderr
        // text.
        Assert.Equal(("invalid", "error: refused"), ((string)results[0]["Status"]!, (string)results[0]["ValError"]!));
    }
}
