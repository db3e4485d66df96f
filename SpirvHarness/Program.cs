/*
 * Main parses one Job per non-empty line and hands each to Run, which translates it through an
 * Accessor built from the code, an optional CUDA kernel read from the control blob and optional
 * reflection data. The Accessor writes every query answer and translator message into the job's
 * Result as translation runs, so Run reads Messages only after Translate returns. Run then writes
 * the SPIR-V to outDir and passes that path to SpirvVal, setting Status to ok, invalid or fail.
 * Main holds every Result until all jobs finish, then writes them and prints counts per group.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.Translation;

namespace SpirvHarness;

/// <summary>
/// Per-title acceptance: translates each job of a tab-separated list, checks the SPIR-V with
/// spirv-val, and writes one JSON result a line to outDir/results.jsonl.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Any other argument count prints usage and exits with 2, apart from the 0 and 1 that
        // report results.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: SpirvHarness jobs.tsv outDir");
            return 2;
        }
        Directory.CreateDirectory(args[1]);
        var results = new List<Result>();
        foreach (var line in File.ReadLines(args[0]).Where(l => l.Length > 0))
        {
            // Fields in the record's order: hash, group, code, ctrl, stages and an optional glslc blob.
            var f = line.Split('\t');
            results.Add(Run(new Job(f[0], f[1], f[2], f[3], int.Parse(f[4]), f.Length > 5 ? f[5] : null), args[1]));
        }
        var json = new JsonSerializerOptions { IncludeFields = true };
        // IncludeFields makes the serializer also write Result's public fields, not only its
        // properties.
        File.WriteAllLines(Path.Combine(args[1], "results.jsonl"), results.Select(r => JsonSerializer.Serialize(r, json)));
        foreach (var g in results.GroupBy(r => r.Group))
            Console.WriteLine($"{g.Key}: {g.Count(r => r.Status == "ok")} ok, {g.Count(r => r.Status != "ok")} failed");
        // Both "invalid" and "fail" count as not ok here.
        return results.All(r => r.Status == "ok") ? 0 : 1;
    }

    private static Result Run(Job job, string outDir)
    {
        var r = new Result { Hash = job.Hash, Group = job.Group, Stages = job.Stages };
        var sw = Stopwatch.StartNew();
        try
        {
            var code = File.ReadAllBytes(job.CodePath);
            var ctrl = File.ReadAllBytes(job.CtrlPath);
            // A CUDA control blob makes a compute kernel; otherwise the lowest stage bit, in NVN
            // order, names the stage.
            var kernel = CudaKernel.Is(ctrl) ? CudaKernel.Read(ctrl) : null;
            // For example, Stages 20 (binary 10100) has two trailing zeros and gives stage 2.
            int stage = kernel != null ? 5 : BitOperations.TrailingZeroCount(job.Stages);
            if (kernel != null)
                code = code[..Math.Min(kernel.TextSize, code.Length)];
            var reflection = job.GlslcPath != null ? Nvn2Reflection.Read(job.GlslcPath) : null;
            // Without reflection the set is empty, so every sampler query answers 2D.
            var acc = new Accessor(r, code, kernel, reflection?.BufferTextureHandles(stage, ctrl).ToHashSet() ?? []);
            var flags = TranslationFlags.DebugMode | (stage == 5 ? TranslationFlags.Compute : TranslationFlags.None);
            var prog = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags)).Translate();
            var info = prog.Info;
            r.Stage = info.Stage.ToString();
            r.SpvBytes = prog.BinaryCode.Length;
            r.Resources = $"cb={info.CBuffers.Count} sb={info.SBuffers.Count} tex={info.Textures.Count} img={info.Images.Count}";
            // The reflection's description comes first, followed by each Check message, all joined
            // by "; ".
            if (reflection != null)
                r.Reflection = string.Join("; ", [reflection.Describe(stage), .. reflection.Check(stage, info)]);
            // This reads Messages after Translate because Log fills them during translation.
            r.Unsupported = r.Messages.Where(m => m.StartsWith("invalid instruction")).ToList();
            var spv = Path.Combine(outDir, job.Hash + ".spv");
            // The module is written before validation because spirv-val takes a file path.
            File.WriteAllBytes(spv, prog.BinaryCode);
            r.ValError = SpirvVal(spv);
            r.Status = r.ValError.Length == 0 ? "ok" : "invalid";
        }
        catch (Exception e)
        {
            r.Status = "fail";
            r.Error = e.GetType().Name + ": " + e.Message;
            // Only the first stack frame is kept; a null stack trace gives "".
            r.Stack = e.StackTrace?.Split('\n')[0].Trim() ?? "";
        }
        // Set after the try block, so failed jobs are timed too.
        r.Ms = sw.Elapsed.TotalMilliseconds;
        return r;
    }

    /// <summary>spirv-val's message, or "" when it accepts the module.</summary>
    private static string SpirvVal(string spv)
    {
        var start = new ProcessStartInfo("spirv-val") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(spv);
        using var p = Process.Start(start)!;
        // Reading stderr asynchronously while stdout is read to its end stops the child from
        // blocking on a full pipe.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // If spirv-val fails but prints nothing, the exit code alone is reported, so a failure
        // never returns "".
        return p.ExitCode == 0 ? "" : (output + err.Result).Trim() is { Length: > 0 } m ? m : "spirv-val exit code " + p.ExitCode;
    }

    /// <summary>
    /// Answers the translator from one job. Bindings come from one counter in set 0, and every
    /// query is added to the result with its answer.
    /// </summary>
    private sealed class Accessor(Result result, byte[] code, CudaKernel kernel, HashSet<(int, int)> bufferTextures)
        : IGpuAccessor, ILogger
    {
        private int _binding;

        private T Query<T>(string query, T answer)
        {
            // Each answer is appended as "name=value " to a single string, in the order the
            // translator asks.
            result.Queries += $"{query}={answer} ";
            return answer;
        }

        /// <summary>
        /// Cast drops trailing bytes that do not fill a 64-bit word.
        /// </summary>
        public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize)
            => MemoryMarshal.Cast<byte, ulong>(code.AsSpan((int)address));

        /// <summary>
        /// The buffer index is ignored; each call takes the next number from the shared counter.
        /// </summary>
        public SetBindingPair CreateConstantBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateStorageBufferBinding(int index) => new(0, _binding++);

        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            // An array takes count numbers; for example, _binding 3 with count 4 returns 3 and
            // leaves 7.
            int b = _binding;
            _binding += count;
            return new(0, b);
        }

        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            int b = _binding;
            _binding += count;
            return new(0, b);
        }

        /// <summary>The reflection's buffer samplers are buffer textures; everything else is 2D.</summary>
        public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
            => Query($"QuerySamplerType({handle},{cbufSlot})",
                bufferTextures.Contains((cbufSlot, handle)) ? SamplerType.TextureBuffer : SamplerType.Texture2D);

        /// <summary>
        /// Without a kernel, every local size is 1 and shared memory is 0.
        /// </summary>
        public int QueryComputeLocalSizeX() => Query("QueryComputeLocalSizeX", kernel?.LocalSize.X ?? 1);
        public int QueryComputeLocalSizeY() => Query("QueryComputeLocalSizeY", kernel?.LocalSize.Y ?? 1);
        public int QueryComputeLocalSizeZ() => Query("QueryComputeLocalSizeZ", kernel?.LocalSize.Z ?? 1);
        public int QueryComputeSharedMemorySize() => Query("QueryComputeSharedMemorySize", kernel?.Shared ?? 0);

        public void Log(string message) => result.Messages.Add(message);
    }
}
