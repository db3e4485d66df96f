/*
 * Command-line harness that runs GPU shader binaries through the Ryujinx shader translator to
 * produce Vulkan SPIR-V. Main picks one of four modes from the arguments: a single file, a
 * tab-separated list of files, or one or many shaders cut out of blobs by explicit code and
 * constant offsets. Two IGpuAccessor implementations give the translator code words, binding
 * numbers and a fixed graphics state. The offset-based accessor also spaces bindings per stage and
 * reads constant buffer 1 from the blob. Offset-based output goes through FixClipCull and is
 * written with AtomicWrite, next to a JSON summary of bindings, while batch runs share the static
 * LogWriter and LogName to tag translator messages per entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Ryujinx.Common.Memory;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;
using Ryujinx.Graphics.Shader.Translation;

namespace ShaderHarness;

internal class Program
{
    /// <summary>
    /// Append-mode log opened by NvnBatch when SNAP_XLATE_LOG names a file; while it is null,
    /// NvnAccessor.Log drops messages. It is flushed at the end of a batch but not closed.
    /// </summary>
    private static StreamWriter LogWriter;
    private static string Quote(string s) { return "\"" + s + "\""; }

    /// <summary>
    /// Rewrites the translated SPIR-V so the array at member index 2 of the struct carrying the
    /// ClipDistance BuiltIn has length 7. It returns the input unchanged if any lookup below finds
    /// nothing.
    /// </summary>
    private static byte[] FixClipCull(byte[] spv, int clipWritten)
    {
        // Bit 7 of the mask stands for distance index 7, which an array of length 7 (indices 0 to
        // 6) cannot hold, so the module is left as translated.
        if ((clipWritten & 0x80) != 0)
        {
            Console.Error.WriteLine("warning: clip distance 7 written; leaving gl_PerVertex as translated");
            return spv;
        }
        // Reinterpret the bytes as 32-bit SPIR-V words: words 0 to 4 are the header, with word 3
        // the id bound, so each scan starts at word 5 and steps by the word count held in the high
        // half of each instruction's first word.
        var w = new uint[spv.Length / 4];
        Buffer.BlockCopy(spv, 0, w, 0, spv.Length);
        uint perVertexStruct = 0;
        for (int i = 5; i < w.Length;)
        {
            var op = w[i] & 0xFFFFu;
            var n = w[i] >> 16;
            // OpMemberDecorate (72) with decoration BuiltIn (11) and built-in ClipDistance (3)
            // marks the block struct, whose id is word 1; a later match replaces an earlier one.
            if (op == 72 && w[i + 3] == 11 && w[i + 4] == 3)
                perVertexStruct = w[i + 1];
            i += (int)n;
        }
        if (perVertexStruct == 0)
            return spv;
        uint clipArrayType = 0;
        for (int i = 5; i < w.Length;)
        {
            var op = w[i] & 0xFFFFu;
            var n = w[i] >> 16;
            // OpTypeStruct (30) for that struct: word 4 is the type of member 2, taken as the
            // clip-distance array.
            if (op == 30 && w[i + 1] == perVertexStruct)
                clipArrayType = w[i + 4];
            i += (int)n;
        }
        if (clipArrayType == 0)
            return spv;
        int clipArrayDef = -1;
        uint lengthId = 0;
        for (int i = 5; i < w.Length;)
        {
            var op = w[i] & 0xFFFFu;
            var n = w[i] >> 16;
            // OpTypeArray (28) defining that type: word 3 is the id of the constant that holds its
            // length.
            if (op == 28 && w[i + 1] == clipArrayType)
            {
                clipArrayDef = i;
                lengthId = w[i + 3];
            }
            i += (int)n;
        }
        if (clipArrayDef < 0)
            return spv;
        int insertAt = -1;
        uint lengthType = 0;
        for (int i = 5; i < w.Length;)
        {
            var op = w[i] & 0xFFFFu;
            var n = w[i] >> 16;
            // OpConstant (43) producing that length: keep its result type and the index just past
            // it, so the new constant sits after the old one and still comes before the array type
            // that will refer to it.
            if (op == 43 && w[i + 2] == lengthId)
            {
                insertAt = i + (int)n;
                lengthType = w[i + 1];
            }
            i += (int)n;
        }
        if (insertAt < 0)
            return spv;
        // Take a fresh id from the header bound and repoint only this array type at it; the old
        // constant stays, so any other type sharing it keeps its length. Example: bound 120 gives
        // new id 120 and bound 121.
        uint newId = w[3];
        w[3] = newId + 1;
        w[clipArrayDef + 3] = newId;
        var grown = new List<uint>(w.Length + 4);
        grown.AddRange(w.Take(insertAt));
        // New OpConstant with word count 4: opcode word, the old length constant's result type,
        // the new id, and the literal 7.
        grown.Add((4u << 16) | 43u);
        grown.Add(lengthType);
        grown.Add(newId);
        grown.Add(7);
        grown.AddRange(w.Skip(insertAt));
        var outWords = grown.ToArray();
        var outBytes = new byte[outWords.Length * 4];
        Buffer.BlockCopy(outWords, 0, outBytes, 0, outBytes.Length);
        return outBytes;
    }

    /// <summary>
    /// Arguments in order: blob path, SPIR-V output path, JSON output path, stage number, constant
    /// offset and code offset within the blob.
    /// </summary>
    private static int Nvn(string[] a)
    {
        return NvnTranslate(File.ReadAllBytes(a[0]), a[1], a[2],
            int.Parse(a[3]), int.Parse(a[4]), int.Parse(a[5]));
    }

    /// <summary>
    /// Translates manifest entries from index start (default 0) for count entries (default all);
    /// each line holds blob name, constant offset, code offset, constant buffer slot and log name,
    /// separated by tabs. Returns 1 if any entry failed.
    /// </summary>
    private static int NvnBatch(string[] a)
    {
        var manifest = File.ReadAllLines(a[0]);
        var blobDir = a[1];
        var outDir = a[2];
        var stage = a[3];
        var start = a.Length > 4 ? int.Parse(a[4]) : 0;
        var count = a.Length > 5 ? int.Parse(a[5]) : manifest.Length;
        Directory.CreateDirectory(outDir);
        // The start index goes into the failure file name, so runs over different slices of one
        // manifest into the same directory keep separate files.
        using var fail = new StreamWriter(Path.Combine(outDir, "failures" + start + ".tsv"));
        int ok = 0, bad = 0;
        var logPath = Environment.GetEnvironmentVariable("SNAP_XLATE_LOG");
        if (!string.IsNullOrEmpty(logPath))
            LogWriter = new StreamWriter(logPath, true);
        // The upper bound is clamped to the manifest length, so a count past the end just stops
        // early.
        for (int idx = start; idx < Math.Min(manifest.Length, start + count); idx++)
        {
            var line = manifest[idx];
            var f = line.Split('\t');
            // An entry whose blob or fields cannot be read gets a failure row with no hash.
            var h = "";
            try
            {
                var data = File.ReadAllBytes(Path.Combine(blobDir, f[0] + ".bin"));
                var constOff = int.Parse(f[1]);
                var codeOff = int.Parse(f[2]);
                var cbSlot = int.Parse(f[3]);
                // Set before translation so NvnAccessor.Log tags this entry's messages.
                LogName = f[4];
                // Output name is the SHA-256 of the blob bytes followed by stage|constOff|cbSlot,
                // so one blob with another stage, constant offset or slot gets its own files; the
                // code offset is not in the key, and equal keys overwrite the same files.
                var key = System.Text.Encoding.ASCII.GetBytes(stage + "|" + constOff + "|" + cbSlot);
                using var sha = System.Security.Cryptography.SHA256.Create();
                sha.TransformBlock(data, 0, data.Length, null, 0);
                sha.TransformFinalBlock(key, 0, key.Length);
                h = Convert.ToHexString(sha.Hash).ToLowerInvariant();
                // The stage is parsed inside the try, so a non-numeric stage fails each entry
                // instead of ending the run.
                NvnTranslate(data, Path.Combine(outDir, h + ".spv"), Path.Combine(outDir, h + ".json"),
                    int.Parse(stage), constOff, codeOff);
                ok++;
            }
            catch (Exception e)
            {
                bad++;
                // Row: blob name, hash, log name, then the exception type and message with
                // newlines flattened to spaces.
                fail.WriteLine(f[0] + "\t" + h + "\t" + f[4] + "\t" + e.GetType().Name + ": " + e.Message.Replace('\n', ' '));
            }
        }
        LogWriter?.Flush();
        Console.WriteLine("ok " + ok + " failed " + bad);
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Translates one slice to SPIR-V for Vulkan in debug mode, adding the compute flag when stage
    /// is 5, then writes the patched SPIR-V and a JSON record of the program info. Errors come out
    /// as exceptions; the return value is always 0.
    /// </summary>
    private static int NvnTranslate(byte[] data, string outSpv, string outJson,
        int stage, int constOff, int codeOff)
    {
        var flags = TranslationFlags.DebugMode;
        if (stage == 5)
            flags |= TranslationFlags.Compute;
        var acc = new NvnAccessor(data, stage, constOff, codeOff);
        var ctx = Translator.CreateContext(0, acc, new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
        var prog = ctx.Translate(false);
        AtomicWrite(outSpv, FixClipCull(prog.BinaryCode, prog.Info.ClipDistancesWritten));
        var j = new System.Text.StringBuilder();
        // The JSON is built by hand, with booleans written as 0 or 1 and enum values cast to
        // integers.
        j.Append("{\"stage\":"+stage+",\"usesInstanceId\":"+(prog.Info.UsesInstanceId?1:0)+",\"usesFragCoord\":"+(prog.Info.UsesFragCoord?1:0)+",\"clipDistances\":"+prog.Info.ClipDistancesWritten+",\"fragmentOutputMap\":"+prog.Info.FragmentOutputMap);
        j.Append(",\"cbuffers\":[");
        { bool f=true; foreach (var c in prog.Info.CBuffers) { j.Append((f?"":",")+"{\"slot\":"+c.Slot+",\"set\":"+c.Set+",\"binding\":"+c.Binding+"}"); f=false; } }
        j.Append("],\"sbuffers\":[");
        { bool f=true; foreach (var c in prog.Info.SBuffers) { j.Append((f?"":",")+"{\"slot\":"+c.Slot+",\"set\":"+c.Set+",\"binding\":"+c.Binding+",\"sbCbSlot\":"+c.SbCbSlot+",\"sbCbOffset\":"+c.SbCbOffset+",\"write\":"+(( c.Flags&BufferUsageFlags.Write)!=0?1:0)+"}"); f=false; } }
        j.Append("],\"textures\":[");
        { bool f=true; foreach (var c in prog.Info.Textures) { j.Append((f?"":",")+"{\"set\":"+c.Set+",\"binding\":"+c.Binding+",\"handleIndex\":"+c.HandleIndex+",\"cbufSlot\":"+c.CbufSlot+",\"type\":"+(int)c.Type+",\"array\":"+c.ArrayLength+",\"separate\":"+(c.Separate?1:0)+"}"); f=false; } }
        j.Append("],\"images\":[");
        { bool f=true; foreach (var c in prog.Info.Images) { j.Append((f?"":",")+"{\"set\":"+c.Set+",\"binding\":"+c.Binding+",\"handleIndex\":"+c.HandleIndex+",\"cbufSlot\":"+c.CbufSlot+",\"type\":"+(int)c.Type+",\"array\":"+c.ArrayLength+",\"flags\":"+(int)c.Flags+"}"); f=false; } }
        j.Append("]}");
        AtomicWrite(outJson, System.Text.Encoding.UTF8.GetBytes(j.ToString()));
        return 0;
    }

    // Never expose partial bytes at the final path.
    private static void AtomicWrite(string path, byte[] bytes)
    {
        // The temp name carries the process id so processes writing the same target do not share a
        // temp file; the move then replaces any existing file.
        var tmp = path + "." + Environment.ProcessId + ".wtmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Accessor over one blob slice: code starts at codeOff and runs up to constOff, constant
    /// buffer 1 data starts at constOff, and binding numbers are spaced by stage within each
    /// descriptor set.
    /// </summary>
    private class NvnAccessor : IGpuAccessor, ILogger
    {
        private readonly byte[] _data;
        private readonly int _stage;
        private readonly int _constOff;
        private readonly int _codeOff;
        /// <summary>
        /// Running counts of texture and image units handed out; each new accessor starts them at
        /// 0.
        /// </summary>
        private int _textures;
        private int _images;

        public NvnAccessor(byte[] data, int stage, int constOff, int codeOff)
        {
            _data = data;
            _stage = stage;
            _constOff = constOff;
            _codeOff = codeOff;
        }

        public uint ConstantBuffer1Read(int offset)
        {
            // Offsets are relative to constOff; a read reaching past either end of the blob
            // returns 0 instead of throwing.
            int pos = _constOff + offset;
            if (pos < 0 || pos + 4 > _data.Length)
                return 0;
            return BitConverter.ToUInt32(_data, pos);
        }

        public SetBindingPair CreateConstantBufferBinding(int index)
        {
            // Set 0, with 16 bindings per stage after binding 0. Example: stage 1, index 2 gives
            // binding 19.
            return new SetBindingPair(0, 1 + _stage * 16 + index);
        }

        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            // Images take consecutive units in set 3 inside a block of 8 per stage; a request
            // reserves all count units at once.
            int unit = _images;
            _images += count;
            return new SetBindingPair(3, _stage * 8 + unit);
        }

        public SetBindingPair CreateStorageBufferBinding(int index)
        {
            // Set 1, 16 bindings per stage. Example: stage 2, index 3 gives binding 35.
            return new SetBindingPair(1, _stage * 16 + index);
        }

        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            // Set 2, 32 bindings per stage. Example: in stage 1 a first request for 2 gets binding
            // 32 and the next starts at 34.
            int unit = _textures;
            _textures += count;
            return new SetBindingPair(2, _stage * 32 + unit);
        }

        public System.ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize)
        {
            var span = new System.ReadOnlySpan<byte>(_data);
            // The span runs from codeOff plus address to constOff rounded down to a multiple of 8,
            // whatever minimumSize asks for. Example: codeOff 0x30, constOff 0x1234 gives bytes
            // 0x30 up to 0x1230.
            int start = _codeOff + (int)address;
            int end = _constOff & ~7;
            return MemoryMarshal.Cast<byte, ulong>(span[start..end]);
        }

        public GpuGraphicsState QueryGraphicsState()
        {
            // Both accessors report this same fixed state for every shader, with default-filled
            // attribute and fragment output type arrays.
            var attributeTypes = new Array32<AttributeType>();
            var fragmentOutputTypes = new Array8<AttributeType>();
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

        /// <summary>
        /// Array lengths read from pools or buffers are fixed at 32.
        /// </summary>
        public int QuerySamplerArrayLengthFromPool() { return 32; }
        public int QueryTextureArrayLengthFromBuffer(int slot) { return 32; }
        public int QueryTextureArrayLengthFromPool() { return 32; }
        public bool QueryHostSupportsFragmentShaderInterlock() { return false; }

        public void Log(string message)
        {
            // Newlines are flattened so each message is one tab-separated line under the current
            // LogName; the lock keeps writes on the shared writer apart.
            if (LogWriter != null)
                lock (LogWriter) LogWriter.WriteLine(LogName + "\t" + message.Replace('\n', ' '));
        }
    }

    /// <summary>
    /// Name of the manifest entry being translated, written into log lines; empty outside NvnBatch.
    /// </summary>
    private static string LogName = "";

    /// <summary>
    /// Translates each listed file, where a tab-separated line gives a path and a stage tag (CS
    /// selects compute). Writes name.spv and a results.tsv row with size, resource counts and
    /// elapsed milliseconds, or FAIL with message and first stack frame. Always returns 0.
    /// </summary>
    private static int Batch(string list, string outDir)
    {
        Directory.CreateDirectory(outDir);
        using var log = new StreamWriter(Path.Combine(outDir, "results.tsv"));
        var lines = File.ReadAllLines(list);
        for (int i = 0; i < lines.Length; i++)
        {
            var f = lines[i].Split('\t');
            // Outputs are keyed by file name without extension, so inputs with the same name in
            // different folders write the same file.
            var name = Path.GetFileNameWithoutExtension(f[0]);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var flags = TranslationFlags.DebugMode;
                if (f[1] == "CS")
                    flags |= TranslationFlags.Compute;
                var data = File.ReadAllBytes(f[0]);
                var ctx = Translator.CreateContext(0, new GpuAccessor(data),
                    new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags));
                var prog = ctx.Translate(false);
                File.WriteAllBytes(Path.Combine(outDir, name + ".spv"), prog.BinaryCode);
                log.WriteLine(name + "\tok\t" + prog.BinaryCode.Length +
                    "\t" + prog.Info.CBuffers.Count + "\t" + prog.Info.Textures.Count +
                    "\t" + prog.Info.SBuffers.Count + "\t" + sw.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                var msg = e.GetType().Name + ": " + e.Message.Replace('\n', ' ');
                // Only the first stack trace line is kept, trimmed.
                var at = e.StackTrace == null ? "" : e.StackTrace.Split('\n')[0].Trim();
                log.WriteLine(name + "\tFAIL\t" + msg + " @ " + at);
            }
            // Flushing after each line keeps rows already written if a later entry ends the
            // process.
            log.Flush();
        }
        return 0;
    }

    /// <summary>
    /// Accessor for whole-file inputs: code starts at the given address in the file, and bindings
    /// carry no per-stage offset.
    /// </summary>
    private class GpuAccessor : IGpuAccessor, ILogger
    {
        private readonly byte[] _data;
        private int _textures;
        private int _images;

        public GpuAccessor(byte[] data) { _data = data; }

        public SetBindingPair CreateConstantBufferBinding(int index)
        {
            // Set 0, binding index + 1, matching NvnAccessor for stage 0.
            return new SetBindingPair(0, index + 1);
        }

        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            int unit = _images;
            _images += count;
            return new SetBindingPair(3, unit);
        }

        public SetBindingPair CreateStorageBufferBinding(int index)
        {
            return new SetBindingPair(1, index);
        }

        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            int unit = _textures;
            _textures += count;
            return new SetBindingPair(2, unit);
        }

        public System.ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize)
        {
            var span = new System.ReadOnlySpan<byte>(_data);
            // Code runs to the end of the file; trailing bytes short of a whole 64-bit word are
            // dropped by the cast.
            return MemoryMarshal.Cast<byte, ulong>(span[(int)address..]);
        }

        public GpuGraphicsState QueryGraphicsState()
        {
            var attributeTypes = new Array32<AttributeType>();
            var fragmentOutputTypes = new Array8<AttributeType>();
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

        public int QuerySamplerArrayLengthFromPool()
        {
            return 32;
        }

        public int QueryTextureArrayLengthFromBuffer(int slot)
        {
            return 32;
        }

        public int QueryTextureArrayLengthFromPool()
        {
            return 32;
        }
    }

    /// <summary>
    /// Chooses a mode from the first argument and the argument count; anything else is single-file
    /// mode: input, output, optional compute, optional info.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 7 && args[0] == "--nvn")
            return Nvn(args[1..]);
        if (args.Length >= 5 && args[0] == "--nvn-batch")
            return NvnBatch(args[1..]);
        if (args.Length == 3 && args[0] == "--batch")
            return Batch(args[1], args[2]);
        // Fewer than two arguments print usage and exit with code 2.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: in.bin out.spv [compute]");
            return 2;
        }
        var flags = TranslationFlags.DebugMode;
        // Info is only looked for in the fourth argument, so it needs some third argument before
        // it, compute or not.
        if (args.Length > 2 && args[2] == "compute")
            flags |= TranslationFlags.Compute;

        var data = File.ReadAllBytes(args[0]);
        var acc = new GpuAccessor(data);
        var options = new TranslationOptions(TargetLanguage.Spirv, TargetApi.Vulkan, flags);
        var ctx = Translator.CreateContext(0, acc, options);
        var prog = ctx.Translate(false);
        // When no binary is produced, the text code is written instead.
        if (prog.BinaryCode != null)
            File.WriteAllBytes(args[1], prog.BinaryCode);
        else
            File.WriteAllText(args[1], prog.Code);
        Console.WriteLine("ok stage=" + prog.Info.Stage + " cb=" + prog.Info.CBuffers.Count +
            " tex=" + prog.Info.Textures.Count + " ssbo=" + prog.Info.SBuffers.Count +
            " spv=" + (prog.BinaryCode != null ? prog.BinaryCode.Length : 0));
        if (args.Length > 3 && args[3] == "info")
        {
            foreach (var t in prog.Info.Textures)
                Console.WriteLine("  tex set=" + t.Set + " bind=" + t.Binding + " cbufSlot=" + t.CbufSlot +
                    " handleIdx=" + t.HandleIndex + " type=" + t.Type + " fmt=" + t.Format + " flags=" + t.Flags);
            foreach (var c in prog.Info.CBuffers)
                Console.WriteLine("  cbuf set=" + c.Set + " bind=" + c.Binding + " slot=" + c.Slot);
            foreach (var s in prog.Info.SBuffers)
                Console.WriteLine("  sbuf set=" + s.Set + " bind=" + s.Binding + " slot=" + s.Slot +
                    " sbCbSlot=" + s.SbCbSlot + " sbCbOff=" + s.SbCbOffset);
        }
        return 0;
    }
}
