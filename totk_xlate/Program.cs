/*
 * Translates captured shader binaries into SPIR-V for Vulkan through Ryujinx's translator, and
 * writes one .spv file and one .res.json resource layout per job key. Main picks one of four
 * modes: a disassembly dump, a delegated service, a line-based serve loop, or a batch run over a
 * JSON array of jobs. Translate, the one entry point per job, may first build a vertex variant
 * under a derived key, then the normal shader. Each TranslateOne builds a fresh Accessor that
 * answers the translator's GPU-state queries from the job object and collects notes and queried
 * slots, which then feed the JSON output.
 */
using System.Collections;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ryujinx.Common.Memory;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;
using Ryujinx.Graphics.Shader.Translation;
using TargetLanguage = Ryujinx.Graphics.Shader.Translation.TargetLanguage;
using TargetApi = Ryujinx.Graphics.Shader.Translation.TargetApi;

/// <summary>
/// 基于 Ryujinx 的着色器翻译节点：把采集到的着色器二进制译成 SPIR-V，并写出资源布局 json。
/// ConstantBuffer1Read 直接读任务里十六进制给出的 c1。纹理句柄 = c0[0x168 + slot*8]；
/// 格式不在 PC 表里就回落 R8G8B8A8Unorm。
/// </summary>
static partial class SwshXlate
{
    // 纹理句柄槽 base：0x168；到 0x568 为止
    const int TexBase = 0x168, SampBase = 0x568;

    /// <summary>
    /// 只读上一顶点位置的变体键：把键的每个字节 XOR 0x6D。
    /// 设置环境变量 MIDAREX_NO_PREVPOS 即不再编此变体。
    /// </summary>
    internal static string PrevPosKey(string key)
    {
        // Throws FormatException on a non-hex key; Translate catches it, so the normal translation
        // is skipped too. Example: "00ff" gives bytes 00 FF, which become 6D 92, so the result is
        // "6d92".
        var b = Convert.FromHexString(key);
        for (int i = 0; i < b.Length; i++) b[i] ^= 0x6D;
        return Convert.ToHexString(b).ToLowerInvariant();
    }

    /// <returns>null ⇒ 成功</returns>
    internal static string? Translate(JsonObject job, string outDir)
    {
        // The key is read outside the try, so a job without "key" throws to the caller instead of
        // returning an error string.
        string key = (string)job["key"]!;
        try
        {
            var code = File.ReadAllBytes((string)job["code"]!);
            // The variant is only attempted for vertex jobs whose key is 64 characters long. Its
            // result never changes the return value: "no position" is silent, and any other error
            // is only logged.
            if ((string?)job["stage"] == "vs" && key.Length == 64
                && Environment.GetEnvironmentVariable("MIDAREX_NO_PREVPOS") == null)
            {
                var prevErr = TranslateOne(job, outDir, code, PrevPosKey(key), true);
                if (prevErr != null && prevErr != "no position")
                    Console.Error.WriteLine("prevpos " + key + ": " + prevErr);
            }
            return TranslateOne(job, outDir, code, key, false);
        }
        catch (Exception x)
        {
            // DMSH_STACK ⇒ 打完整栈
            if (Environment.GetEnvironmentVariable("DMSH_STACK") != null) Console.Error.WriteLine(x.StackTrace);
            // Only the first line of the message is kept, so the one-line replies in Main stay on
            // one line.
            return x.GetType().Name + ": " + x.Message.Split('\n')[0];
        }
    }

    /// <returns>null ⇒ 成功</returns>
    static string? TranslateOne(JsonObject job, string outDir, byte[] code, string key, bool prevPos)
    {
        try
        {
            var acc = new Accessor(code, job){ PrevPos = prevPos };
            // DebugMode is on unless "debug" is present and false, so a job without "debug"
            // translates in debug mode.
            var flags = (job["debug"] is JsonNode dbg && !(bool)dbg ? TranslationFlags.None : TranslationFlags.DebugMode)
                        | ((string?)job["stage"] == "cs" ? TranslationFlags.Compute : TranslationFlags.None);
            var prog = Translator.CreateContext(0, acc,
                new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags)).Translate();
            // Returns before any file is written, so the variant leaves no output when the
            // translator never reported a previous-position location.
            if (prevPos && acc.PrevLocation < 0) return "no position"; // 只读 prev 也不写位置 → 无从修补
            // The .spv is written before the JSON is built, so a failure while building the JSON
            // leaves a .spv with no .res.json beside it.
            File.WriteAllBytes(Path.Combine(outDir, key + ".spv"),
                VertexCounterLowering.Apply(code, (string)job["stage"]!, prog.BinaryCode, acc.Notes));
            var res = new JsonObject {
                ["key"] = key, ["stage"] = (string)job["stage"]!,
                ["notes"] = new JsonArray(acc.Notes.ConvertAll<JsonNode>(n => n).ToArray()),
                ["cbufs"] = new JsonArray(), ["sbufs"] = new JsonArray(),
                ["textures"] = new JsonArray(), ["images"] = new JsonArray(),
                ["uses_frag_coord"] = prog.Info.UsesFragCoord,
                ["frag_out_map"] = prog.Info.FragmentOutputMap,
                ["tex_queried"] = new JsonArray(acc.TexQueried.Select(x => (JsonNode)x).ToArray()),
                ["img_queried"] = new JsonArray(acc.ImgQueried.Select(x => (JsonNode)x).ToArray())
            };
            // These fields appear only in variant output. PrevLocation is set through
            // ReportPreviousPosition during Translate.
            if (prevPos) { res["prev_location"] = acc.PrevLocation; res["prev_banks"] = acc.PrevBanks; }
            foreach (var b in prog.Info.CBuffers)
                res["cbufs"]!.AsArray().Add(new JsonObject { ["binding"] = b.Binding, ["slot"] = b.Slot });
            foreach (var b in prog.Info.SBuffers)
                res["sbufs"]!.AsArray().Add(new JsonObject { ["binding"] = b.Binding, ["slot"] = b.Slot,
                                                  ["cb_slot"] = b.SbCbSlot, ["cb_offset"] = b.SbCbOffset,
                                                  ["flags"] = (int)b.Flags });
            // Textures and images share one JSON shape, so one loop fills both arrays.
            foreach (var (a, k) in new[] { (prog.Info.Textures, "textures"), (prog.Info.Images, "images") })
                foreach (var t in a)
                    ((JsonArray)res[k]!).Add(new JsonObject {
                        ["binding"] = t.Binding, ["type"] = (int)t.Type,
                        ["format"] = t.Format.ToString(), ["cbuf_slot"] = t.CbufSlot,
                        ["handle"] = t.HandleIndex, ["array"] = t.ArrayLength,
                        ["separate"] = t.Separate, ["flags"] = (int)t.Flags });
            File.WriteAllText(Path.Combine(outDir, key + ".res.json"),
                res.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return null;
        }
        catch (Exception x)
        {
            if (Environment.GetEnvironmentVariable("DMSH_STACK") != null) Console.Error.WriteLine(x.StackTrace);
            // Same trimmed form as in Translate, so a caller can't tell which level caught the
            // error.
            return $"{x.GetType().Name}: {x.Message.Split('\n')[0]}";
        }
    }

    /// <summary>
    /// --disasm &lt;code.bin&gt; [vs|cs]：用同一个 IGpuAccessor 把 ISA 逐条译成可读行。
    /// 经反射读 TranslatorContext._program 的各 Blocks / OpCodes，须 JIT 构建。
    /// </summary>
    static int Disasm(string codePath, string stage)
    {
        // Reflection over private translator fields needs dynamic code, so ahead-of-time builds
        // exit with code 2.
        if (!RuntimeFeature.IsDynamicCodeSupported)
        {
            Console.Error.WriteLine("--disasm needs the JIT build: tooling/dotnet/dotnet build/totk_xlate/totk_xlate.dll --disasm ...");
            return 2;
        }
        var code = File.ReadAllBytes(codePath);
        // An empty c1 makes every constant-buffer-1 read fall out of range, so each such read
        // returns 0 and adds a note.
        var job = new JsonObject {
            ["key"] = "disasm", ["stage"] = stage, ["c1"] = "",
            ["debug"] = true, ["reduced"] = true };
        var acc = new Accessor(code, job);
        var flags = TranslationFlags.DebugMode | (stage == "cs" ? TranslationFlags.Compute : TranslationFlags.None);
        var ctx = Translator.CreateContext(0, acc,
            new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
        // Only the context is created and Translate is never called, so this lists decoded
        // instructions without producing SPIR-V.
        var funcs = (IEnumerable)typeof(TranslatorContext)
            .GetField("_program", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ctx)!;
        foreach (object func in funcs)
            foreach (object block in (Array)func.GetType().GetProperty("Blocks")!.GetValue(func)!)
                foreach (object op in (IEnumerable)block.GetType().GetProperty("OpCodes")!.GetValue(block)!)
                {
                    ulong addr = (ulong)op.GetType().GetField("Address")!.GetValue(op)!;
                    ulong raw = (ulong)op.GetType().GetField("RawOpCode")!.GetValue(op)!;
                    string name = op.GetType().GetField("Name")!.GetValue(op)!.ToString()!;
                    string detail = "";
                    // Fields are cut out of the 64-bit word by shift and mask. For Ldc the buffer
                    // index is bits 36–40 and the offset is bits 20–35.
                    if (name == "Ldc")
                        detail = $" c[{raw >> 36 & 0x1FUL}][{raw >> 20 & 0xFFFFUL:x}] + R{raw >> 8 & 0xFFUL} -> R{raw & 0xFFUL} size={raw >> 48 & 7UL} mode={raw >> 44 & 3UL}";
                    else if (name == "Ldg" || name == "Ld" || name == "Stg" || name == "St")
                        detail = $" [R{raw >> 8 & 0xFFUL} + {raw >> 20 & 0xFFFFFFUL:x}] R{raw & 0xFFUL} size={raw >> 48 & 7UL} e={raw >> 45 & 1UL}";
                    else if (name.EndsWith("C"))
                        detail = $" c[{raw >> 34 & 0x1FUL}][{(raw >> 20 & 0x3FFFUL) * 4UL:x}] rA=R{raw >> 8 & 0xFFUL} -> R{raw & 0xFFUL}";
                    else if (name.EndsWith("R") || name.EndsWith("I"))
                        detail = $" rA=R{raw >> 8 & 0xFFUL} rB=R{raw >> 20 & 0xFFUL} -> R{raw & 0xFFUL}";
                    // Prints the address as 4 hex digits, the name padded to 12 characters, and
                    // the raw word as 16 hex digits.
                    Console.WriteLine($"{addr:x4}: {name,-12} {raw:x16}{detail}");
                }
        return 0;
    }

    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "--disasm")
            return Disasm(args[1], args.Length > 2 ? args[2] : "vs");
        if (args.Length >= 1 && args[0] == "--service")
            return ShaderService.Run(args);
        // Serve mode needs exactly one argument; any other argument list falls through to batch
        // mode.
        if (args.Length == 1 && args[0] == "--serve")
        {
            // 每行一个 {"job":…, "out":…}，每行回一行 ok/fail
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines get no reply, so replies stay one per request.
                if (line.Length == 0) continue;
                var req = JsonNode.Parse(line)!.AsObject();
                var job = req["job"]!.AsObject();
                var outDir = (string)req["out"]!;
                Directory.CreateDirectory(outDir);
                var err = Translate(job, outDir);
                Console.WriteLine(err == null ? "ok " + (string?)job["key"] : "fail " + (string?)job["key"] + " " + err);
                // Flushes after each reply so a reading process sees it at once, not when the
                // buffer fills.
                Console.Out.Flush();
            }
            return 0;
        }
        // Batch mode reads a JSON array of jobs from args[0] and writes every output into the
        // folder args[1].
        var jobs = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
        string dir = args[1];
        Directory.CreateDirectory(dir);
        int ok = 0, fail = 0;
        foreach (JsonObject job in jobs)
        {
            var err = Translate(job, dir);
            if (err == null) ok++;
            else
            {
                fail++;
                Console.Error.WriteLine("【红】" + (string?)job["key"] + "：" + err);
            }
        }
        Console.WriteLine($"翻译 {ok} 成功，{fail} 失败");
        // Exit code 1 if any job failed, even when others succeeded.
        return fail != 0 ? 1 : 0;
    }

    sealed partial class Accessor : IGpuAccessor, ILogger
    {
        readonly byte[] _code;
        readonly JsonObject _job;
        readonly byte[] _c1;
        /// <summary>
        /// Read once per process; a missing or non-integer value gives 0.
        /// </summary>
        static readonly int GatherBias =
            int.TryParse(Environment.GetEnvironmentVariable("TOTK_GATHER_BIAS"), out var bias) ? bias : 0;
        public bool PrevPos;
        public int PrevBanks;
        /// <summary>
        /// One counter serves constant buffers, storage buffers, textures and images alike, all in
        /// set 0. It starts at 1; for example, a constant buffer takes 1, then a texture of count 3
        /// takes 2 to 4, and the next binding is 5.
        /// </summary>
        int _binding = 1;
        /// <summary>
        /// Messages about fallbacks and out-of-range reads, copied into the JSON "notes" array.
        /// </summary>
        public readonly List<string> Notes = new();
        public readonly SortedSet<int> TexQueried = new();
        public readonly SortedSet<int> ImgQueried = new();
        /// <summary>
        /// Stays -1 until ReportPreviousPosition is called; TranslateOne reads -1 as "no position".
        /// </summary>
        public int PrevLocation = -1;

        public Accessor(byte[] code, JsonObject job)
        {
            _code = code;
            _job = job;
            // Without "c1" the buffer is empty, so every read falls back to 0 and adds a note.
            _c1 = job["c1"] is JsonNode c1 ? Convert.FromHexString((string)c1!) : Array.Empty<byte>();
        }

        public uint ConstantBuffer1Read(int offset)
        {
            // The read must fit all 4 bytes and uses host byte order. With an 8-byte c1, offset 4
            // is read, but offset 6 needs bytes up to 10 and returns 0.
            if (offset >= 0 && offset + 4 <= _c1.Length) return BitConverter.ToUInt32(_c1, offset);
            Notes.Add($"c1 读越界 +{offset:X}（c1 长 {_c1.Length}）");
            return 0;
        }

        public SetBindingPair CreateConstantBufferBinding(int index) => new SetBindingPair(0, _binding++);

        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            int b = _binding;
            _binding += count;
            return new SetBindingPair(0, b);
        }

        public SetBindingPair CreateStorageBufferBinding(int index) => new SetBindingPair(0, _binding++);

        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            int b = _binding;
            _binding += count;
            return new SetBindingPair(0, b);
        }

        /// <summary>
        /// The slice runs from the address to the end of the code and minimumSize is not used; Cast
        /// drops trailing bytes that don't fill a whole ulong.
        /// </summary>
        public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize)
            => MemoryMarshal.Cast<byte, ulong>(new ReadOnlySpan<byte>(_code).Slice((int)address));

        /// <summary>
        /// The same fixed length of 32 answers all three array-length queries.
        /// </summary>
        public int QuerySamplerArrayLengthFromPool() => 32;
        public int QueryTextureArrayLengthFromBuffer(int slot) => 32;
        public int QueryTextureArrayLengthFromPool() => 32;

        // 表项可为类型串，或带 "type" 的对象
        string? Get(string table, int slot)
        {
            // Entries are keyed by the decimal slot number as a string.
            if (_job[table] is not JsonObject t || t[slot.ToString()] is not JsonNode n) return null;
            return n is JsonObject o ? (string?)o["type"] : (string?)n;
        }

        int TexSlot(int handle, int cbufSlot)
        {
            // The handle's first unpacked offset counts 4-byte words, so it is scaled to bytes.
            // The slot is accepted only for a constant buffer slot whose low 16 bits are 2, or for
            // a negative slot. For example, a word offset of 0x5C gives 0x170 and slot 1, while
            // 0x16C is not 8-aligned and gives -1.
            int off = TextureHandle.UnpackOffsets(handle).Item1 * 4;
            if ((cbufSlot >= 0 && (cbufSlot & 0xFFFF) != 2)
                || off < TexBase || off >= SampBase || (off - TexBase) % 8 != 0)
                return -1;
            return (off - TexBase) / 8;
        }

        public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
        {
            int slot = TexSlot(handle, cbufSlot);
            if (slot >= 0) TexQueried.Add(slot);
            // The "tex" table is checked before "img", so when both list a slot, the "tex" type is
            // used.
            string? type = slot < 0 ? null : Get("tex", slot) ?? Get("img", slot);
            if (type == null)
            {
                Notes.Add($"贴图句柄 {handle:X}（常量段 {cbufSlot}，槽 {slot}）无 PC 类型，按 2D");
                return SamplerType.Texture2D;
            }
            // The depth suffix doesn't change the sampler type: "2darray_depth" maps like
            // "2darray".
            if (type.EndsWith("_depth")) type = type.Substring(0, type.Length - 6);
            // Unknown type strings also map to Texture2D, but unlike a missing type they add no
            // note.
            return type switch
            {
                "1d" => SamplerType.Texture1D,
                "1darray" => SamplerType.Texture1D | SamplerType.Array,
                "buffer" => SamplerType.TextureBuffer,
                "2d" => SamplerType.Texture2D,
                "2darray" => SamplerType.Texture2D | SamplerType.Array,
                "2dms" => SamplerType.Texture2D | SamplerType.Multisample,
                "2dmsarray" => SamplerType.Texture2D | SamplerType.Array | SamplerType.Multisample,
                "3d" => SamplerType.Texture3D,
                "cube" => SamplerType.TextureCube,
                "cubearray" => SamplerType.TextureCube | SamplerType.Array,
                _ => SamplerType.Texture2D,
            };
        }

        public TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1)
        {
            int slot = TexSlot(handle, cbufSlot);
            if (slot >= 0) ImgQueried.Add(slot);
            // Only object entries in "img" can carry "fmt"; a plain string entry counts as having
            // no format.
            string? fmt = _job["img"] is JsonObject img && slot >= 0 && img[slot.ToString()] is JsonObject e
                ? (string?)e["fmt"] : null;
            if (fmt == null)
            {
                Notes.Add($"图像句柄 {handle:X} 槽 {slot} 无 PC 格式，按 R8G8B8A8Unorm");
                return TextureFormat.R8G8B8A8Unorm;
            }
            // Parsing ignores case. A name that doesn't parse also gives R8G8B8A8Unorm, without a
            // note.
            return Enum.TryParse<TextureFormat>(fmt, true, out var f) ? f : TextureFormat.R8G8B8A8Unorm;
        }

        /// <summary>
        /// A missing or short "local" array gives 1 for that dimension.
        /// </summary>
        int Local(int i) => _job["local"] is not JsonArray a || a.Count <= i ? 1 : (int)a[i]!;

        public int QueryComputeLocalSizeX() => Local(0);
        public int QueryComputeLocalSizeY() => Local(1);
        public int QueryComputeLocalSizeZ() => Local(2);

        /// <summary>
        /// Without "shared" the compute shared memory size is 0.
        /// </summary>
        public int QueryComputeSharedMemorySize() => _job["shared"] is JsonNode n ? (int)n : 0;

        static AttributeType Attr(string s) => s switch
        {
            "sint" => AttributeType.Sint,
            "uint" => AttributeType.Uint,
            _ => AttributeType.Float,
        };

        /// <summary>
        /// Attribute types come from "attr" (key: location), fragment output types from "fout" (key:
        /// target), and the depth mode from "depth_minus_w".
        /// </summary>
        public GpuGraphicsState QueryGraphicsState()
        {
            var attributeTypes = new Array32<AttributeType>();
            var fragmentOutputTypes = new Array8<AttributeType>();
            // Keys are decimal indices and must fit the 32 attribute entries, or the 8 output
            // entries below. Entries not listed keep their default value.
            foreach (var (k, v) in _job["attr"] as JsonObject ?? [])
                attributeTypes[int.Parse(k)] = Attr((string)v!);
            foreach (var (k, v) in _job["fout"] as JsonObject ?? [])
                fragmentOutputTypes[int.Parse(k)] = Attr((string)v!);
            return new GpuGraphicsState(
                false,
                InputTopology.Triangles,
                false,
                TessPatchType.Triangles,
                TessSpacing.EqualSpacing,
                false,
                false,
                false,
                _job["depth_minus_w"] is JsonNode d && (bool)d,
                false,
                1.0f,
                AlphaTestOp.Always,
                0,
                ref attributeTypes,
                true,
                ref fragmentOutputTypes,
                false,
                false,
                true,
                false);
        }

        /// <summary>
        /// Everything except these answers is a fixed capability reply.
        /// </summary>
        public bool QueryHostSupportsDepthClipControl() => false;

        public bool QueryHostSupportsShaderFloat64()
            => !(_job["softfloat64"] is JsonValue v && v.TryGetValue<bool>(out var soft) && soft);

        public bool QueryHostSupportsTextureShadowLod() => true;
        public int QueryHostGatherBiasPrecision() => GatherBias;
        public bool QueryHostSupportsNonConstantTextureOffset() => false;
        public bool QueryHostReducedPrecision() => _job["reduced"] is JsonNode r && (bool)r;
        /// <summary>
        /// Only the variant accessor answers true, and that lets the translator call
        /// ReportPreviousPosition.
        /// </summary>
        public bool QueryPreviousPosition() => PrevPos;

        public void ReportPreviousPosition(int location, int banks)
        {
            PrevLocation = location;
            PrevBanks = banks;
        }
    }
}
