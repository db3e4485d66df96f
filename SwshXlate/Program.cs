/*
 * Translates each job in a JSON list of dumped guest shaders into Vulkan SPIR-V and writes
 * `<key>.spv`, `<key>.res.json` and, for geometry jobs, `<key>.reader.spv` for every job that
 * succeeds. Main drives Ryujinx's Translator through Accessor, which answers every query from the
 * job object: texture types, image formats, constant buffer 1 bytes, local sizes and host limits.
 * Main may translate a shader up to three times. Each pass gets a fresh Accessor, so the binding
 * numbers and notes start over. A second pass feeds back texture and image types that the first
 * pass recovered, and a third pass lowers FP64. The static Slot method maps handle words in
 * constant buffer 2 to the slot numbers used as keys in the job's "tex" and "img" tables.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ryujinx.Common.Memory;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;
using Ryujinx.Graphics.Shader.Translation;

// Translate dumped guest shaders with Ryujinx.Graphics.Shader and emit Vulkan SPIR-V.
// Usage: <jobs.json> <output dir>, or --source-sha to print a short hash of the embedded sources.
// JOB: a JSON array, one object per shader:
//   {"key":..., "stage":"cs"|"ts"|"ms"|<graphics stage>, "code":<path of the guest binary>, "arch":...,
//    "debug", "ssbo_align", "c1":<hex of constant buffer 1>, "local":[x,y,z], "shared", "shared_max",
//    "tex":{slot:type,...}, "img":{slot:type or {"type","fmt"},...}, "mesh", "geometry_topology", "gs_passthrough", ...}
// Output per key: <key>.spv, <key>.res.json and, for geometry jobs, <key>.reader.spv.
internal static class SwshXlate
{
    /// <summary>
    /// Byte offsets into constant buffer 2 that bound the handle ranges Slot recognises: texture
    /// words from TexBase to SepTexBase, separate-texture words from SepTexBase to SampBase, and
    /// ImgSlots image words from ImgBase. The texture range also covers the image range.
    /// </summary>
    private const int TexBase = 32, ImgBase = 288, ImgSlots = 8, SepTexBase = 360, SepTexSlot0 = 128, SampBase = 1384;
    private const int C2HandleWords = 301;

    // Emit the meta's "mesh" value: {max_vertices,max_primitives,vertex_locations,primitive_locations}.
    private static JsonObject MeshOutputs(int[] layout)
    {
        // Index 0 holds the maximum vertex count and index 1 the maximum primitive count; entries
        // start at index 3. A -1 starts the primitive list and a -2 starts raw vertex location
        // numbers.
        int li = Array.IndexOf(layout, -1, 3), pi = Array.IndexOf(layout, -2, 3);
        // end closes the vertex entries at the first marker found; pend closes the primitive
        // entries at -2, or at the end of the array.
        int end = li < 0 ? (pi < 0 ? layout.Length : pi) : li, pend = pi < 0 ? layout.Length : pi;
        // Each entry c in 4..131 maps to location (c-4)>>2, so four consecutive entries share a
        // location. For example, for [64,126,0,4,5,9,-1,8,-2,7] the entries 4,5,9 give locations
        // 0,0,1; adding the 7 after -2 gives {0,1,7}.
        var verts = layout.Skip(3).Take(end - 3).Where(c => c >= 4 && c < 4 + 128).Select(c => (c - 4) >> 2)
            .Concat(pi < 0 ? [] : layout.Skip(pi + 1)).Distinct().OrderBy(g => g).ToArray();
        // In the same example, the primitive entries are those between -1 and -2, here [8], which
        // gives location {1}.
        var prims = li < 0 ? [] : layout.Skip(li + 1).Take(pend - li - 1).Where(c => c >= 4).Select(c => (c - 4) >> 2)
            .Distinct().OrderBy(g => g).ToArray();
        return new JsonObject { ["max_vertices"] = layout[0], ["max_primitives"] = layout[1],
            ["vertex_locations"] = new JsonArray(verts.Select(g => (JsonNode)g).ToArray()),
            ["primitive_locations"] = new JsonArray(prims.Select(g => (JsonNode)g).ToArray()) };
    }

    private static int Main(string[] args)
    {
        // Hashes the embedded resources src0 and src1 in that order and prints the first 16 hex
        // digits of the SHA-256, in lower case.
        if (args.Length == 1 && args[0] == "--source-sha")
        {
            Assembly a = typeof(SwshXlate).Assembly;
            var all = new MemoryStream();
            foreach (var n in new[] { "src0", "src1" })
                a.GetManifestResourceStream(n)!.CopyTo(all);
            Console.WriteLine(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(all.ToArray())).Substring(0, 16).ToLowerInvariant());
            return 0;
        }
        // args[0] is the jobs file and args[1] is the output directory, which is created if
        // needed.
        var jobs = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
        string outDir = args[1];
        Directory.CreateDirectory(outDir);
        int ok = 0, failed = 0;
        foreach (JsonObject job in jobs)
        {
            string key = (string)job!["key"]!;
            // Each job is in its own try block, so a job that fails is counted and reported and
            // the loop moves on to the next job.
            try
            {
                byte[] code = File.ReadAllBytes((string)job["code"]!);
                var acc = new Accessor(code, job);
                // The flags come from the job. A missing "ssbo_align" adds the 32-bit storage
                // buffer pass. "debug" adds DebugMode unless it is present and false. The stage
                // picks Compute, Task or Mesh, and arch "sm86" adds texture patching.
                var flags = TranslationFlags.AmpereShaderIndexing | (job["ssbo_align"] == null ? TranslationFlags.AmpereStorageBufferPass32 : 0)
                    | (job["debug"] is JsonNode d && !(bool)d ? TranslationFlags.None : TranslationFlags.DebugMode)
                    | ((string)job["stage"]! switch { "cs" => TranslationFlags.Compute, "ts" => TranslationFlags.Compute | TranslationFlags.TaskStage, "ms" => TranslationFlags.Compute | TranslationFlags.MeshStage, _ => TranslationFlags.None })
                    | ((string)job["arch"]! == "sm86" ? TranslationFlags.AmpereTexturePatching : 0);
                var ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
                bool geom = job["geometry_topology"] != null;
                // The first pass also records, in acc, which texture and image handles fell back
                // to the 2D default.
                var prog = ctx.Translate(geom);
                // Resource type guesses: translate again with the types the first pass recovered.
                Dictionary<int, SamplerType>? imgHints = null, texHints = null;
                // Image hints are gathered only when some constant image handle had no answer, and
                // an empty result counts as no hints.
                if (acc.ImageQueryGuessed)
                    if ((imgHints = Accessor.ImageTypesOf(prog)).Count == 0) imgHints = null;
                if ((texHints = acc.TextureTypesOf(prog)).Count == 0) texHints = null;
                if (imgHints != null || texHints != null)
                {
                    // A new Accessor restarts binding numbers and notes, so the output holds only
                    // the notes and bindings of the final pass.
                    acc = new Accessor(code, job, imgHints, texHints);
                    ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
                    prog = ctx.Translate(geom);
                }
                // FP64: when the SPIR-V declares 64-bit floats, translate again without host FP64 support.
                if (UsesFloat64(prog.BinaryCode))
                {
                    // Setting this flag on the job makes QueryHostSupportsShaderFloat64 return
                    // false for the new Accessor and for the reader built below.
                    job["softfloat64"] = true;
                    acc = new Accessor(code, job, imgHints, texHints);
                    ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
                    prog = ctx.Translate(geom);
                    // The note is added after Translate so it follows any notes the translator
                    // logs in this pass.
                    acc.Notes.Add("FP64 lowered to FP32 (DoubleToFloat)");
                }
                if (geom)
                {
                    // The reader uses its own Accessor, so its bindings start again at 40 and its
                    // notes are not kept.
                    var reader = Translator
                        .CreateContext(0, new Accessor(code, job, imgHints, texHints), new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags))
                        .GenerateVertexPassthroughForCompute();
                    File.WriteAllBytes(Path.Combine(outDir, key + ".reader.spv"), reader.BinaryCode);
                }
                // The notes are copied into the meta only after this call, so they include
                // anything appended to acc.Notes here.
                File.WriteAllBytes(Path.Combine(outDir, key + ".spv"), VertexCounterLowering.Apply(code, (string)job["stage"]!, prog.BinaryCode, acc.Notes));

                var meta = new JsonObject
                {
                    ["key"] = key,
                    ["stage"] = (string)job["stage"]!,
                    ["notes"] = new JsonArray(acc.Notes.Select(n => (JsonNode)n).ToArray()),
                    ["cbufs"] = new JsonArray(),
                    ["sbufs"] = new JsonArray(),
                    ["textures"] = new JsonArray(),
                    ["images"] = new JsonArray(),
                    ["geometry_stride"] = geom ? ctx.GetResourceReservations().OutputSizePerInvocation : 0,
                    ["uses_frag_coord"] = prog.Info.UsesFragCoord,
                    ["frag_out_map"] = prog.Info.FragmentOutputMap,
                };
                // For mesh jobs the "mesh" array is required here, so a mesh job without one
                // throws and counts as failed.
                if ((string)job["stage"]! == "ms")
                    meta["mesh"] = MeshOutputs(job["mesh"]!.AsArray().Select(v => (int)v!).ToArray());
                foreach (var cbuf in prog.Info.CBuffers)
                    meta["cbufs"]!.AsArray().Add(new JsonObject { ["binding"] = cbuf.Binding, ["slot"] = cbuf.Slot, ["fixed"] = cbuf.FixedSize });
                foreach (var buf in prog.Info.SBuffers)
                    meta["sbufs"]!.AsArray().Add(new JsonObject { ["binding"] = buf.Binding, ["slot"] = buf.Slot, ["cb_slot"] = buf.SbCbSlot, ["cb_offset"] = buf.SbCbOffset, ["flags"] = (int)buf.Flags });
                // Textures and images are written with the same entry shape into their own arrays.
                foreach (var (list, lname) in new[] { (prog.Info.Textures, "textures"), (prog.Info.Images, "images") })
                    foreach (var t in list)
                    {
                        var entry = new JsonObject { ["binding"] = t.Binding, ["type"] = (int)t.Type, ["format"] = t.Format.ToString(),
                            ["cbuf_slot"] = t.CbufSlot, ["handle"] = t.HandleIndex, ["array"] = t.ArrayLength,
                            ["separate"] = t.Separate, ["flags"] = (int)t.Flags };
                        // "tbx" is written only when BufferBias is zero or more.
                        if (t.BufferBias >= 0) entry["tbx"] = t.BufferBias;
                        meta[lname]!.AsArray().Add(entry);
                    }
                // Set only when the translator called RecordSharedSpill during the final pass.
                if (acc.SharedSpill is var (bytes, workgroup))
                    meta["shared_spill"] = new JsonObject { ["bytes"] = bytes, ["workgroup"] = workgroup };
                if (acc.Fetch1D.Count > 0)
                {
                    var arr = new JsonArray();
                    foreach (int s in acc.Fetch1D) arr.Add(JsonValue.Create(s));
                    meta["fetch1d"] = arr;
                }
                // The JSON is written last, so a job that throws partway may leave SPIR-V files
                // behind without a matching .res.json.
                File.WriteAllText(Path.Combine(outDir, key + ".res.json"), meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                ok++;
            }
            catch (Exception x)
            {
                failed++;
                // Only the first line of the message is printed; setting DMSH_STACK also prints
                // the stack trace.
                Console.Error.WriteLine($"[RED] {key}: {x.GetType().Name}: {x.Message.Split('\n')[0]}");
                if (Environment.GetEnvironmentVariable("DMSH_STACK") != null) Console.Error.WriteLine(x.StackTrace);
            }
        }
        Console.WriteLine($"translated: {ok} ok, {failed} failed");
        // The exit code is 1 if any job failed, even when others succeeded.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Answers every translator query from one job and collects notes, guessed handles, 1D fetch
    /// slots and shared spill sizes for Main to read after Translate.
    /// </summary>
    private sealed class Accessor : IGpuAccessor, ILogger
    {
        private readonly byte[] _code;
        private readonly JsonObject _job;
        private readonly byte[] _c1;
        /// <summary>
        /// Handed out in request order by the Create*Binding methods, all in set 0, so the binding
        /// numbers in the output follow the order in which the translator asks.
        /// </summary>
        private int _binding = 1;
        private readonly Dictionary<int, SamplerType>? _imageTypes;
        // Set when an image handle had no type in the answer table and no hint.
        public bool ImageQueryGuessed;
        private readonly Dictionary<int, SamplerType>? _textureTypes;
        public readonly List<string> Notes = [];
        /// <summary>
        /// Handles whose texture type fell back to 2D; TextureTypesOf uses them to decide which
        /// slots a later pass may override.
        /// </summary>
        private readonly HashSet<int> _guessedHandles = [];
        public readonly SortedSet<int> Fetch1D = [];
        public Accessor(byte[] code, JsonObject job, Dictionary<int, SamplerType>? imageTypes = null, Dictionary<int, SamplerType>? textureTypes = null)
        {
            // Bindings for geometry jobs start at 40 instead of 1.
            if (job["geometry_topology"] != null) _binding = 40;
            _code = code;
            _job = job;
            // Without "c1", constant buffer 1 is empty: its size is 0 and every read goes out of
            // bounds and returns 0.
            _c1 = job["c1"] is JsonNode c1 ? Convert.FromHexString((string)c1!) : [];
            _imageTypes = imageTypes;
            _textureTypes = textureTypes;
        }

        // Image types a translated program recovered, keyed by handle, for constant buffer 2 and constant handles.
        public static Dictionary<int, SamplerType> ImageTypesOf(ShaderProgram p)
        {
            var types = new Dictionary<int, SamplerType>();
            foreach (var t in p.Info.Images)
                if (t.CbufSlot == 2 || t.CbufSlot < 0)
                    types[t.HandleIndex] = t.Type & (SamplerType.Mask | SamplerType.Array);
            return types;
        }

        // Texture types of guessed slots that the program's instructions decided unambiguously and not as 2D.
        public Dictionary<int, SamplerType> TextureTypesOf(ShaderProgram p)
        {
            var have = new Dictionary<int, SamplerType>();
            var mixed = new HashSet<int>();
            foreach (var t in p.Info.Textures)
                if (t.ArrayLength == 1)
                {
                    // Unlike the image types, this keeps the multisample bit.
                    var ty = t.Type & (SamplerType.Mask | SamplerType.Array | SamplerType.Multisample);
                    int slot = Slot(t.HandleIndex, t.CbufSlot, false);
                    if (slot < 0) continue;
                    if (ty == SamplerType.Texture2D && _guessedHandles.Contains(t.HandleIndex)) continue; // only a query has decided it
                    // A slot seen with two different types goes into mixed and is dropped below.
                    if (have.TryGetValue(slot, out var prev) && prev != ty) mixed.Add(slot); else have[slot] = ty;
                }
            // Guessed handles are mapped as constant handles (cbufSlot -1) into texture slots.
            var guessed = new HashSet<int>(_guessedHandles.Select(h => Slot(h, -1, false)));
            // A slot is kept only if it was guessed, has one type and that type is not 2D. For
            // example, a guessed slot 3 that was sampled as 3D everywhere comes back as {3:
            // Texture3D}.
            return have
                .Where(kv => !mixed.Contains(kv.Key) && guessed.Contains(kv.Key) && kv.Value != SamplerType.Texture2D)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public int QueryConstantBuffer1Size() => _c1.Length;

        public int[]? QueryAmpereComputeC0Layout()
        {
            // Returns null when "nvn2_cs" is missing.
            if (_job["nvn2_cs"] is not JsonArray a) return null;
            return a.Select(v => (int)v!).ToArray();
        }

        public int[]? QueryMeshShaderLayout()
            => _job["mesh"] is JsonArray a ? a.Select(v => (int)v!).ToArray() : null;

        /// <summary>
        /// Without "mesh_topology" the answer is 3; without "gl_depth_spec" it is -1.
        /// </summary>
        public int QueryMeshShaderTopology() => _job["mesh_topology"] is JsonNode n ? (int)n! : 3;
        public int QueryMeshShaderGlDepthSpecId() => _job["gl_depth_spec"] is JsonNode n ? (int)n! : -1;

        public int QueryAmpereStageBank() => _job["stage_bank"] is JsonNode n ? (int)n! : -1;
        public int[]? QueryAmpereStageMemory()
            => _job["stage_memory"] is JsonArray a ? a.Select(v => (int)v!).ToArray() : null;

        public bool QueryHostStorageHandles() => _job["ssbo_align"] == null;

        public uint ConstantBuffer1Read(int offset)
        {
            // Reads that run past the buffer return 0 and add a note instead of throwing.
            if (offset < 0 || offset + 4 > _c1.Length)
            {
                Notes.Add($"c1 read out of bounds +{offset:X} (c1 length {_c1.Length})");
                return 0;
            }
            return BitConverter.ToUInt32(_c1, offset);
        }

        public void Log(string message) => Notes.Add("translator: " + message);

        public SetBindingPair CreateConstantBufferBinding(int index) => new(0, _binding++);
        /// <summary>
        /// Arrays take count consecutive bindings and return the first; for example, with _binding
        /// at 5 and count 4, this returns 5 and leaves 9.
        /// </summary>
        public SetBindingPair CreateImageBinding(int count, bool isBuffer) { int b = _binding; _binding += count; return new(0, b); }
        public SetBindingPair CreateStorageBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateTextureBinding(int count, bool isBuffer) { int b = _binding; _binding += count; return new(0, b); }

        /// <summary>
        /// Reinterprets the code from address to its end as 64-bit words and drops trailing bytes
        /// that do not fill a word. minimumSize is not used, and an address past the end yields an
        /// empty span.
        /// </summary>
        public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize)
            => address < (ulong)_code.Length ? MemoryMarshal.Cast<byte, ulong>(new ReadOnlySpan<byte>(_code)[(int)address..]) : [];

        public int QuerySamplerArrayLengthFromPool() => 4096;
        /// <summary>
        /// Constant buffer 2 gets C2HandleWords entries and every other slot gets 32.
        /// </summary>
        public int QueryTextureArrayLengthFromBuffer(int slot) => slot == 2 ? C2HandleWords : 32;
        public int QueryTextureArrayLengthFromPool() => 1048576;

        private string? Get(string table, int slot)
        {
            if (_job[table] is not JsonObject tbl) return null;
            if (tbl[slot.ToString()] is not JsonNode node) return null;
            // A table entry may be a plain type string or an object with "type" (and, for images,
            // "fmt").
            return node is JsonObject o ? (string?)o["type"] : (string?)node;
        }

        // Slot of a handle word in constant buffer 2: a texture, separate texture or image slot, -1 outside those ranges.
        private static int Slot(int handle, int cbufSlot, bool image)
        {
            // A non-negative cbufSlot must have 2 in its low 16 bits; a negative one is a constant
            // handle and passes.
            if (cbufSlot >= 0 && (cbufSlot & 0xFFFF) != 2) return -1;
            var (first, second, type) = TextureHandle.UnpackOffsets(handle);
            // Combined samplers and separate constant-sampler handles carry one word in constant
            // buffer 2; other handle types are tried by both of their words.
            int[] words = type is TextureHandleType.CombinedSampler or TextureHandleType.SeparateConstantSamplerHandle
                ? new[] { first }
                : new[] { first, second };
            foreach (int word in words)
            {
                int offset = word * 4;
                // Only 8-byte-aligned offsets name a slot, so odd words are skipped.
                if (offset % 8 != 0) continue;
                // For example, word 74 is offset 296, which gives image slot (296-288)/8 = 1.
                if (image && offset >= ImgBase && offset < ImgBase + ImgSlots * 8) return (offset - ImgBase) / 8;
                // The same offset 296 also falls in this range as texture slot (296-32)/8 = 33.
                // Which table wins depends on the image flag, and in QuerySamplerType the "tex"
                // table is checked first.
                if (!image && offset >= TexBase && offset < SepTexBase) return (offset - TexBase) / 8;
                // For example, word 92 is offset 368, which gives SepTexSlot0 + (368-360)/8 = 129.
                if (!image && offset >= SepTexBase && offset < SampBase) return SepTexSlot0 + (offset - SepTexBase) / 8;
            }
            return -1;
        }

        public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
        {
            // Both mappings are computed because a handle may lie in the image range and in the
            // texture range at the same time.
            int slot = Slot(handle, cbufSlot, false), img = Slot(handle, cbufSlot, true);
            string? name = (slot >= 0 ? Get("tex", slot) : null) ?? (img >= 0 ? Get("img", img) : null);
            // For constant handles in the image range with no table entry, the type comes from
            // ImageTypesOf hints of an earlier pass, keyed by handle.
            if (name == null && img >= 0 && cbufSlot < 0)
            {
                if (_imageTypes != null && _imageTypes.TryGetValue(handle, out SamplerType t0))
                {
                    Notes.Add($"texture handle {handle:X} is image slot {img}: type {t0} from the shader's image instructions");
                    return t0;
                }
                // Tells Main that a second pass with image hints is worth running.
                ImageQueryGuessed = true;
            }
            // Only handles outside the image range fall through to the per-slot texture hints.
            if (name == null && slot >= 0 && img < 0)
            {
                if (_textureTypes != null && _textureTypes.TryGetValue(slot, out SamplerType t1))
                {
                    Notes.Add($"texture handle {handle:X} is texture slot {slot}: type {t1} from the shader's other instructions");
                    return t1;
                }
                // Remembered as guessed so that TextureTypesOf will consider this slot.
                _guessedHandles.Add(handle);
            }
            if (name == null)
            {
                Notes.Add($"texture handle {handle:X} (constant buffer {cbufSlot}, slot {slot}) has no type in the answer table, using 2D");
                return SamplerType.Texture2D;
            }
            // An unknown type name also maps to 2D, but without a note.
            return name switch
            {
                "1d" => SamplerType.Texture1D,
                "1darray" => SamplerType.Texture1D | SamplerType.Array,
                "buffer" => SamplerType.TextureBuffer,
                "2d" => SamplerType.Texture2D,
                "2darray" => SamplerType.Texture2D | SamplerType.Array,
                "2dms" => SamplerType.Texture2D | SamplerType.Multisample,
                "2dmsarray" => SamplerType.Texture2D | SamplerType.Multisample | SamplerType.Array,
                "3d" => SamplerType.Texture3D,
                "cube" => SamplerType.TextureCube,
                "cubearray" => SamplerType.TextureCube | SamplerType.Array,
                _ => SamplerType.Texture2D,
            };
        }

        public void RecordTexelFetch1D(int handle)
        {
            // Fetches are recorded under texture slots of constant handles; handles outside those
            // ranges are ignored.
            int slot = Slot(handle, -1, false);
            if (slot >= 0) Fetch1D.Add(slot);
        }

        public TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1)
        {
            int slot = Slot(handle, cbufSlot, true);
            // A format is found only for an "img" entry written as an object with a "fmt" field; a
            // plain string entry gives the default.
            if (_job["img"] is not JsonObject imgs || slot < 0 || imgs[slot.ToString()] is not JsonObject o || o["fmt"] is not JsonNode fm)
            {
                Notes.Add($"image handle {handle:X} slot {slot} has no format in the answer table, using R8G8B8A8Unorm");
                return TextureFormat.R8G8B8A8Unorm;
            }
            // The format name is matched to TextureFormat without regard to case, and a name that
            // does not parse falls back to R8G8B8A8Unorm without a note.
            return Enum.TryParse<TextureFormat>((string)fm!, true, out var fmt) ? fmt : TextureFormat.R8G8B8A8Unorm;
        }

        /// <summary>
        /// Missing or short "local" arrays give size 1 for each missing dimension.
        /// </summary>
        private int Local(int i) => _job["local"] is JsonArray a && a.Count > i ? (int)a[i]! : 1;
        public int QueryComputeLocalSizeX() => Local(0);
        public int QueryComputeLocalSizeY() => Local(1);
        public int QueryComputeLocalSizeZ() => Local(2);
        public int QueryComputeSharedMemorySize() => _job["shared"] is JsonNode n ? (int)n! : 0;
        private static AttributeType Attr(string s) => s switch { "sint" => AttributeType.Sint, "uint" => AttributeType.Uint, _ => AttributeType.Float };

        /// <summary>
        /// Attribute types come from "attr" (key: location) and fragment output types from "fout"
        /// (key: target).
        /// </summary>
        public GpuGraphicsState QueryGraphicsState()
        {
            var attributeTypes = new Array32<AttributeType>();
            var fragmentOutputTypes = new Array8<AttributeType>();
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
                false,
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

        public bool QueryGeometryInputFixed() => _job["geometry_topology"] != null;
        public bool QueryHostSupportsGeometryShaderPassthrough()
            => _job["geometry_topology"] == null && (_job["gs_passthrough"] is not JsonNode n || (bool)n!);
        public int QueryHostComputeSharedMemoryMax() => _job["shared_max"] is JsonNode n ? (int)n! : 0;

        /// <summary>
        /// Each call overwrites the previous value, so Main sees only the last spill recorded.
        /// </summary>
        public void RecordSharedSpill(int sliceBytes, int workgroupBytes) => SharedSpill = (sliceBytes, workgroupBytes);
        public (int Bytes, int Workgroup)? SharedSpill;

        public int QueryHostSubgroupSize() => _job["subgroup_size"] is JsonNode n ? (int)n! : 32;
        public int QueryHostGatherBiasPrecision() => _job["gather_bias"] is JsonNode n ? (int)n! : 0;
        public bool QueryHasUnalignedStorageBuffer() => _job["ssbo_align"] != null;
        public bool QueryHasConstantBufferDrawParameters() => _job["ssbo_align"] != null;
        /// <summary>
        /// The presence of "ssbo_align" switches several answers together: host storage handles
        /// off, unaligned buffers and constant-buffer draw parameters on, and its value as the
        /// alignment, otherwise 16.
        /// </summary>
        public int QueryHostStorageBufferOffsetAlignment() => _job["ssbo_align"] is JsonNode n ? (int)n! : 16;

        public bool QueryHostSupportsTextureShadowLod() => true;
        public bool QueryHostSupportsDepthClipControl() => false;
        public bool QueryHostReducedPrecision() => _job["reduced"] is JsonNode n && (bool)n!;
        /// <summary>
        /// FP64 is supported unless "softfloat64" is true, which Main sets before the FP64 pass.
        /// </summary>
        public bool QueryHostSupportsShaderFloat64() => _job["softfloat64"] is not JsonNode n || !(bool)n!;
    }

    // Scans the SPIR-V for a 64-bit OpTypeFloat declaration.
    private static bool UsesFloat64(byte[] spirv)
    {
        // Skips the five-word SPIR-V header.
        int pos = 20;
        while (pos + 12 <= spirv.Length)
        {
            uint instruction = BitConverter.ToUInt32(spirv, pos);
            // The first word of an instruction packs the opcode in its low 16 bits and the word
            // count in its high 16. OpTypeFloat (22) with 3 words has its bit width in the third
            // word, at pos + 8.
            if ((instruction & 0xFFFF) == 22 && instruction >> 16 == 3 && BitConverter.ToUInt32(spirv, pos + 8) == 64)
            {
                return true;
            }
            // The word count is clamped to at least 1, so a zero count still moves the scan
            // forward.
            pos += Math.Max(1, (int)instruction >>> 16) * 4;
        }
        return false;
    }
}
