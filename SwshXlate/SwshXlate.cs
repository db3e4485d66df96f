/*
 * Reads a JSON array of shader jobs, translates each job's code file to SPIR-V with the Ryujinx
 * shader translator, and writes a .spv file and a .res.json resource description per job into the
 * output directory. The nested Accessor answers each translator query from the job's tables
 * (sampler types, image formats, c1 data, compute sizes, host features) and collects notes along
 * the way. A job can be translated up to three times: a first pass records which types had to be
 * guessed, a second pass feeds back the types the first pass's descriptors show, and a third runs
 * when UsesFloat64 finds a 64-bit float. Failures are counted per job, and any failure makes the
 * exit code 1.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;
using Ryujinx.Graphics.Shader.Translation;

/// <summary>
/// Translates dumped shader programs to SPIR-V using the job's answer tables, and writes each
/// program's resource layout beside it.
/// </summary>
internal static class SwshXlate
{
    /// <summary>
    /// Answers translator queries for one translation pass. Main creates a fresh instance for every
    /// pass, so binding numbers, notes and guess records start over each time, and only the last
    /// instance's notes reach the output.
    /// </summary>
    private sealed class Accessor(
        byte[] code,
        JsonObject job,
        Dictionary<int, SamplerType> imageTypes = null,
        Dictionary<int, SamplerType> textureTypes = null
    ) : IGpuAccessor, ILogger
    {
        private readonly byte[] _code = code;
        private readonly JsonObject _job = job;
        /// <summary>
        /// The job's "c1" hex string decoded to bytes, or empty when the key is absent, in which
        /// case every ConstantBuffer1Read returns 0 and logs a note.
        /// </summary>
        private readonly byte[] _c1 = job["c1"] is { } x ? Convert.FromHexString((string)x) : [];
        private readonly Dictionary<int, SamplerType> _imageTypes = imageTypes;
        /// <summary>
        /// Set during translation when an image slot had no table entry and no type passed in; Main
        /// reads it after the pass to decide whether to collect image types.
        /// </summary>
        public bool ImageQueryGuessed;
        private readonly Dictionary<int, SamplerType> _textureTypes = textureTypes;
        public int MotionPreviousBanks;
        /// <summary>
        /// Next binding number handed out: 40 for jobs with a geometry_topology and 1 otherwise.
        /// Every Create*Binding call advances it, so bindings follow the order of the translator's
        /// calls; for example, from 1 a constant buffer gets 1, a texture array of 3 gets 2, and
        /// the next buffer gets 5.
        /// </summary>
        private int _binding = job["geometry_topology"] != null ? 5 * 8 : 1;
        public readonly List<string> Notes = [];
        /// <summary>
        /// Handles whose texture slot had no table entry, so QuerySamplerType fell back;
        /// TextureTypesOf uses these after the pass.
        /// </summary>
        private readonly HashSet<int> _guessedHandles = [];
        /// <summary>
        /// Sorted and unique, so the "fetch1d" output lists each texture slot once in ascending
        /// order.
        /// </summary>
        public readonly SortedSet<int> Fetch1D = [];
        public int MotionPreviousLocation = -1;

        /// <summary>
        /// Keyed by handle index, not by slot, which matches the image lookup in QuerySamplerType.
        /// Only constant buffer 2 or negative (no constant buffer) descriptors count, and only the
        /// type's base, array and multisample bits are kept.
        /// </summary>
        public static Dictionary<int, SamplerType> ImageTypesOf(ShaderProgram p)
        {
            Dictionary<int, SamplerType> r = [];
            foreach (TextureDescriptor d in p.Info.Images)
            {
                if (d.CbufSlot == 2 || d.CbufSlot < 0)
                    r[d.HandleIndex] = d.Type & (SamplerType.Mask | SamplerType.Array);
            }
            return r;
        }

        /// <summary>
        /// Must run after a translation pass, since it depends on _guessedHandles filled by
        /// QuerySamplerType. It keeps only guessed slots whose descriptors agree on a single type
        /// other than Texture2D; 2D descriptors of guessed handles are skipped because they are the
        /// fallback's own output. Example: a guessed handle mapping to slot 3, read once as
        /// Texture3D, yields {3: Texture3D}.
        /// </summary>
        public Dictionary<int, SamplerType> TextureTypesOf(ShaderProgram p)
        {
            // a slot read with more than one type is left out.
            Dictionary<int, SamplerType> explicitTypes = [];
            HashSet<int> mixed = [];
            foreach (TextureDescriptor d in p.Info.Textures)
            {
                if (d.ArrayLength != 1)
                    continue;
                // The array bit is kept so a 2D array read does not match a plain 2D read.
                SamplerType s = d.Type & (SamplerType.Mask | SamplerType.Array | SamplerType.Multisample);
                int slot = Slot(d.HandleIndex, d.CbufSlot, false);
                if (slot < 0 || (s == SamplerType.Texture2D && _guessedHandles.Contains(d.HandleIndex)))
                    continue;
                if (explicitTypes.TryGetValue(slot, out SamplerType seen) && seen != s)
                    mixed.Add(slot);
                else
                    explicitTypes[slot] = s;
            }
            // Guessed handles are mapped with a cbuf slot of -1, which Slot treats as passing its
            // constant buffer check.
            HashSet<int> guessed = [.. _guessedHandles.Select(h => Slot(h, -1, false))];
            return explicitTypes
                .Where(kv => !mixed.Contains(kv.Key) && guessed.Contains(kv.Key) && kv.Value != SamplerType.Texture2D)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public int QueryConstantBuffer1Size() => _c1.Length;
        public int[] QueryAmpereComputeC0Layout() =>
            (_job["nvn2_cs"] as JsonArray)?.Select(v => (int)v).ToArray();
        public int[] QueryAmpereStageMemory() =>
            (_job["stage_memory"] as JsonArray)?.Select(v => (int)v).ToArray();
        /// <summary>
        /// Reads a 32-bit word from c1 only when all four bytes lie inside it; any other offset
        /// returns 0 and records a note.
        /// </summary>
        public uint ConstantBuffer1Read(int offset)
        {
            if (offset >= 0 && offset + 4 <= _c1.Length)
                return BitConverter.ToUInt32(_c1, offset);
            Notes.Add($"c1 read out of bounds +{offset:X} (c1 length {_c1.Length})");
            return 0;
        }

        public void Log(string message) => Notes.Add($"translator: {message}");
        /// <summary>
        /// Constant and storage buffers each take one binding, while texture and image arrays
        /// reserve count consecutive bindings starting at the returned one.
        /// </summary>
        public SetBindingPair CreateConstantBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            int b = _binding; _binding += count; return new(0, b);
        }
        public SetBindingPair CreateStorageBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            int b = _binding; _binding += count; return new(0, b);
        }
        /// <summary>
        /// Returns the code from the address to the end as 64-bit words; MemoryMarshal.Cast drops
        /// trailing bytes that do not fill a whole word, and an address at or past the end gives an
        /// empty span.
        /// </summary>
        public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize) =>
            address < (ulong)_code.Length
                ? MemoryMarshal.Cast<byte, ulong>(((ReadOnlySpan<byte>)_code)[(int)address..])
                : [];

        public int QuerySamplerArrayLengthFromPool() => 4096;
        public int QueryTextureArrayLengthFromBuffer(int slot) =>
            slot is 2 or 0 ? 301 : 1 << 13;
        public int QueryTextureArrayLengthFromPool() => 1 << 20;

        /// <summary>
        /// A table entry may be a plain type string or an object whose "type" field holds it; a
        /// missing table or slot key gives null.
        /// </summary>
        private string Get(string table, int slot)
        {
            if (_job[table] is not JsonObject t || t[slot.ToString()] is not { } v)
                return null;
            return v is JsonObject o ? (string)o["type"] : (string)v;
        }

        private const int TexBase = 32, ImgBase = 288, ImgSlots = 8, SepTexBase = 360, SepTexSlot0 = 128,
            SampBase = 1384;

        private const int C2HandleWords = 301;

        /// <summary>
        /// Maps a packed handle to a table slot, or -1 when it falls in no range. A non-negative
        /// cbufSlot must have 2 in its low 16 bits. Combined and constant-sampler handles try only
        /// the pair offset; others try the pair and then the word. Each candidate times 4 must be
        /// 8-aligned. Example: a candidate of 74 gives 296, which is texture slot (296-32)/8 = 33
        /// and also image slot (296-288)/8 = 1, because the image range lies inside the texture
        /// range.
        /// </summary>
        private static int Slot(int handle, int cbufSlot, bool image)
        {
            if (cbufSlot >= 0 && (cbufSlot & 0xFFFF) != 2)
                return -1;
            (int pair, int word, TextureHandleType h) = TextureHandle.UnpackOffsets(handle);
            int[] candidates = h is TextureHandleType.CombinedSampler or TextureHandleType.SeparateConstantSamplerHandle
                ? [pair] : [pair, word];
            foreach (int c in candidates)
            {
            int o = c * 4;
            if (o % 8 != 0)
                continue;
            if (image && o >= ImgBase && o < 352)
                return (o - ImgBase) / 8;
            if (!image && o >= TexBase && o < SepTexBase)
                return (o - TexBase) / 8;
            // Offsets from 360 up to 1384 map to slots 128 to 255; for example 368 gives 128 + 1 =
            // 129.
            if (!image && o >= SepTexBase && o < SampBase)
                return SepTexSlot0 + (o - SepTexBase) / 8;
            }
            return -1;
        }

        public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
        {
            // Both mappings are computed because one handle can land in both ranges; the "tex"
            // table is consulted before "img".
            int tslot = Slot(handle, cbufSlot, false), islot = Slot(handle, cbufSlot, true);
            string type = (tslot >= 0 ? Get("tex", tslot) : null) ?? (islot >= 0 ? Get("img", islot) : null);
            // The image fallback only applies without a constant buffer slot; handles that also
            // have an image slot never reach the texture fallback below, since it requires islot <
            // 0.
            if (type == null && islot >= 0 && cbufSlot < 0)
            {
                // no entry for the image slot: use the type from the shader's own image instructions.
                if (_imageTypes != null && _imageTypes.TryGetValue(handle, out SamplerType imageType))
                {
                    Notes.Add($"texture handle {handle:X} is image slot {islot}: type {imageType} from the shader's image instructions");
                    return imageType;
                }
                ImageQueryGuessed = true;
            }
            if (type == null && tslot >= 0 && islot < 0)
            {
                // no entry for the texture slot: use the type from the shader's other instructions.
                if (_textureTypes != null && _textureTypes.TryGetValue(tslot, out SamplerType textureType))
                {
                    Notes.Add($"texture handle {handle:X} is texture slot {tslot}: type {textureType} from the shader's other instructions");
                    return textureType;
                }
                // Recording the raw handle lets TextureTypesOf map it back to its slot after the
                // pass.
                _guessedHandles.Add(handle);
            }
            if (type == null)
            {
                Notes.Add($"texture handle {handle:X} (constant buffer {cbufSlot}, slot {tslot}) has no type in the answer table, using 2D");
                return SamplerType.Texture2D;
            }
            // Unrecognised type strings also become Texture2D, but unlike a missing entry they add
            // no note.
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
        /// <summary>
        /// Handles outside every texture range are ignored, since Slot returns -1 for them.
        /// </summary>
        public void RecordTexelFetch1D(int handle)
        {
            int slot = Slot(handle, -1, false);
            if (slot >= 0)
                Fetch1D.Add(slot);
        }
        /// <summary>
        /// Looks only in the "img" table. A missing entry logs a note and uses R8G8B8A8Unorm; a
        /// "fmt" string that is not a TextureFormat name, matched case-insensitively, gives the
        /// same format silently.
        /// </summary>
        public TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1)
        {
            int slot = Slot(handle, cbufSlot, true);
            string fmt = _job["img"] is JsonObject t && slot >= 0 && t[slot.ToString()] is JsonObject e
                ? (string)e["fmt"] : null;
            if (fmt == null)
            {
                Notes.Add($"image handle {handle:X} slot {slot} has no format in the answer table, using R8G8B8A8Unorm");
                return TextureFormat.R8G8B8A8Unorm;
            }
            return Enum.TryParse(fmt, true, out TextureFormat f) ? f : TextureFormat.R8G8B8A8Unorm;
        }

        /// <summary>
        /// A missing "local" array, or one with fewer than i + 1 entries, gives a size of 1 on that
        /// axis.
        /// </summary>
        private int Local(int i) => _job["local"] is JsonArray a && a.Count > i ? (int)a[i] : 1;
        public int QueryComputeLocalSizeX() => Local(0);
        public int QueryComputeLocalSizeY() => Local(1);
        public int QueryComputeLocalSizeZ() => Local(2);
        public int QueryComputeSharedMemorySize() => (int?)_job["shared"] ?? 0;

        private static AttributeType Attr(string s) => s switch { "sint" => AttributeType.Sint, "uint" => AttributeType.Uint, _ => AttributeType.Float };
        public bool QueryGeometryInputFixed() => _job["geometry_topology"] != null;
        public bool QueryHostSupportsGeometryShaderPassthrough() => _job["geometry_topology"] == null;
        public bool QueryHostSupportsTextureShadowLod() => true;
        public bool QueryHostSupportsDepthClipControl() => false;
        public bool QueryHostReducedPrecision() => _job["reduced"] is { } r && (bool)r;
        /// <summary>
        /// Reports float64 support unless the job's "softfloat64" is true; Main sets that key to
        /// force the lowering pass.
        /// </summary>
        public bool QueryHostSupportsShaderFloat64() => _job["softfloat64"] is not { } f || !(bool)f;
        public bool QueryHasUnalignedStorageBuffer() => _job["sbuf_align"] != null;
        public int QueryHostStorageBufferOffsetAlignment() => (int?)_job["sbuf_align"] ?? 16;
        public bool QueryMotionPrevious() => _job["mvprev"] is { } p && (bool)p;
        /// <summary>
        /// Stores what the translator reports; without a call the location stays -1 and the banks
        /// stay 0, and both are written out whenever "mvprev" is true.
        /// </summary>
        public void ReportMotionPrevious(int location, int banks)
        {
            MotionPreviousLocation = location;
            MotionPreviousBanks = banks;
        }
    }

    // whether the shader declares a 64-bit float; computed per job in Main.
    private static bool UsesFloat64(byte[] spirv)
    {
        // Starts after the five-word SPIR-V header and walks instruction by instruction. The low
        // half of each word is the opcode and the high half the word count, so 22 with 3 words is
        // OpTypeFloat, and its third word is the width. The loop needs 12 bytes left to read that
        // width, and Math.Max keeps a zero word count from stalling it.
        for (int i = 20; i + 12 <= spirv.Length;)
        {
            uint w = BitConverter.ToUInt32(spirv, i);
            if ((w & 0xFFFF) == 22 && (w >> 16) == 3 && BitConverter.ToUInt32(spirv, i + 8) == 64)
                return true;
            i += Math.Max(1, (int)(w >> 16)) * 4;
        }
        return false;
    }

    private static int Main(string[] args)
    {
        // Prints the first 16 hex digits, in lower case, of the SHA-256 of resources "src0" and
        // "src1" concatenated in that order.
        if (args.Length == 1 && args[0] == "--source-sha")
        {
            Assembly a = typeof(SwshXlate).Assembly;
            using MemoryStream all = new();
            foreach (string r in new[] { "src0", "src1" })
                a.GetManifestResourceStream(r).CopyTo(all);
            Console.WriteLine(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(all.ToArray()))[..16].ToLowerInvariant());
            return 0;
        }
        JsonArray jobs = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
        string outDir = args[1];
        Directory.CreateDirectory(outDir);
        int ok = 0, failed = 0;
        foreach (JsonObject job in jobs)
        {
            string key = (string)job["key"];
            try
            {
                byte[] code = File.ReadAllBytes((string)job["code"]);
                Accessor acc = new(code, job);
                // DebugMode is on unless "debug" is explicitly false; Compute follows a "cs" stage
                // and OptEmu an "sm86" arch.
                TranslationFlags fl = TranslationFlags.ArchCompatMulOp
                                    | ((job["debug"] is { } db && !(bool)db) ? 0 : TranslationFlags.DebugMode)
                                    | ((string)job["stage"] == "cs" ? TranslationFlags.Compute : 0)
                                    | ((string)job["arch"] == "sm86" ? TranslationFlags.OptEmu : 0);
                TranslatorContext ctx = Translator.CreateContext(0, acc, new TranslationOptions(
                    TargetLanguage.Spirv, TargetApi.Vulkan, fl));
                bool geom = job["geometry_topology"] != null;
                ShaderProgram p = ctx.Translate(geom);
                Dictionary<int, SamplerType> imageTypes = null, textureTypes = null;
                // Image types are collected only when the first pass had to guess an image slot;
                // texture types are always collected, and empty maps become null so no
                // retranslation is triggered by them.
                if (acc.ImageQueryGuessed)
                {
                    imageTypes = Accessor.ImageTypesOf(p);
                    if (imageTypes.Count == 0)
                        imageTypes = null;
                }
                if ((textureTypes = acc.TextureTypesOf(p)).Count == 0)
                    textureTypes = null;
                // translate again with the types the first pass revealed.
                if (imageTypes != null || textureTypes != null)
                {
                    // A new accessor resets the binding counter, so the second pass numbers
                    // bindings from the start again.
                    acc = new Accessor(code, job, imageTypes, textureTypes);
                    ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, fl));
                    p = ctx.Translate(geom);
                }
                // a shader that declares 64-bit floats is translated again with them lowered to 32-bit.
                if (UsesFloat64(p.BinaryCode))
                {
                    // This changes the job object itself, so the new accessor, and the reader
                    // accessor below, report no float64 support.
                    job["softfloat64"] = true;
                    acc = new Accessor(code, job, imageTypes, textureTypes);
                    ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, fl));
                    p = ctx.Translate(geom);
                    acc.Notes.Add("FP64 lowered to FP32 (DoubleToFloat)");
                }
                if (geom)
                {
                    // A separate accessor keeps the reader's bindings independent and its notes
                    // out of the output.
                    TranslatorContext readerCtx = Translator.CreateContext(0,
                        new Accessor(code, job, imageTypes, textureTypes), new TranslationOptions(
                        TargetLanguage.Spirv, TargetApi.Vulkan, fl));
                    File.WriteAllBytes(Path.Combine(outDir, key + ".reader.spv"),
                        readerCtx.GenerateVertexPassthroughForCompute().BinaryCode);
                }
                // The stage and the accumulated notes go to VertexCounterLowering together with
                // the final pass's binary.
                File.WriteAllBytes(Path.Combine(outDir, key + ".spv"),
                    VertexCounterLowering.Apply(code, (string)job["stage"], p.BinaryCode, acc.Notes));
                JsonObject res = new()
                {
                    ["key"] = key,
                    ["stage"] = (string)job["stage"],
                    ["notes"] = new JsonArray([.. acc.Notes.ConvertAll<JsonNode>(n => n)]),
                    ["cbufs"] = new JsonArray(),
                    ["sbufs"] = new JsonArray(),
                    ["textures"] = new JsonArray(),
                    ["images"] = new JsonArray(),
                    ["geometry_stride"] = geom ? ctx.GetResourceReservations().OutputSizePerInvocation : 0,
                    ["uses_frag_coord"] = p.Info.UsesFragCoord,
                    ["frag_out_map"] = p.Info.FragmentOutputMap,
                };
                if (acc.QueryMotionPrevious())
                {
                    res["mvprev"] = acc.MotionPreviousLocation;
                    res["mvprev_banks"] = acc.MotionPreviousBanks;
                }
                foreach (BufferDescriptor b in p.Info.CBuffers)
                    res["cbufs"]!.AsArray().Add(new JsonObject { ["binding"] = b.Binding, ["slot"] = b.Slot });
                foreach (BufferDescriptor b in p.Info.SBuffers)
                    res["sbufs"]!.AsArray().Add(new JsonObject {
                        ["binding"] = b.Binding, ["slot"] = b.Slot, ["cb_slot"] = b.SbCbSlot,
                        ["cb_offset"] = b.SbCbOffset, ["flags"] = (int)b.Flags });
                // Textures and images are written in the same shape, with the type and flags as
                // integers.
                foreach ((var desc, string t) in new[] { (p.Info.Textures, "textures"), (p.Info.Images, "images") })
                    foreach (TextureDescriptor d in desc)
                        res[t]!.AsArray().Add(new JsonObject {
                            ["binding"] = d.Binding, ["type"] = (int)d.Type, ["format"] = d.Format.ToString(),
                            ["cbuf_slot"] = d.CbufSlot, ["handle"] = d.HandleIndex, ["array"] = d.ArrayLength,
                            ["separate"] = d.Separate, ["flags"] = (int)d.Flags });
                if (acc.Fetch1D.Count > 0)
                {
                    JsonArray f = [];
                    foreach (int s in acc.Fetch1D)
                        f.Add(s);
                    res["fetch1d"] = f;
                }
                File.WriteAllText(Path.Combine(outDir, key + ".res.json"),
                    res.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                ok++;
            }
            catch (Exception e)
            {
                failed++;
                // Only the first line of the exception message is printed, and the loop goes on
                // with the next job.
                Console.Error.WriteLine($"[RED] {key}: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
                // Any value of DMSH_STACK, even empty, turns on stack traces.
                if (Environment.GetEnvironmentVariable("DMSH_STACK") != null)
                    Console.Error.WriteLine(e.StackTrace);
            }
        }
        Console.WriteLine($"translated: {ok} ok, {failed} failed");
        // Exit code 1 signals that at least one job failed, even when others succeeded.
        return failed == 0 ? 0 : 1;
    }
}
