/*
 * Runs a line-oriented translation loop: `Run` parses the command-line options into static fields,
 * then `Handle`s each non-blank stdin line as a JSON request and answers it with one JSON line on
 * stdout. `Handle` passes a job to `SwshXlate.Translate` and runs spirv-cross on the resulting
 * `.spv`. If the MSL output uses float64, it repeats both steps with `softfloat64` set. It then
 * patches depth views and reflects bindings, driver-buffer reads and dependencies. Finally it
 * writes `<variant>_b.json` through a temporary file, using the `json.dumps`-style emitter at the
 * bottom of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Translation service.
///
/// Started with <c>--service</c>, this process reads one JSON request per line on stdin and writes
/// one JSON response per line on stdout. Each request is translated to SPIR-V by <c>SwshXlate</c>,
/// turned into MSL by spirv-cross, patched and reflected here, and described in
/// <c>&lt;variant&gt;_b.json</c>.
/// </summary>
internal static class ShaderService
{
    /// <summary>Arguments passed to spirv-cross for every translation.</summary>
    private static readonly string[] SpirvCrossArgs =
    [
        "--msl", "--msl-version", "20300", "--msl-argument-buffers",
        "--msl-texture-buffer-native", "--msl-pad-fragment-output"
    ];

    /// <summary>
    /// Every number is parsed and formatted with this culture, so handle slots and JSON text do not
    /// depend on the host locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These four fields are set only by `Run` before the request loop starts, and `Handle` and its
    /// helpers read them for every request.
    /// </summary>
    private static string? spirvCross;
    private static string? outDir;
    private static string? chain;
    private static int debugMode;

    // ---------------------------------------------------------------- driver memory model

    /// <summary>Byte ranges (exclusive end) of c0 that the driver fills, per stage.</summary>
    private static readonly Dictionary<string, (long, long)[]> DrvFillC0 = new()
    {
        ["vs"] = [(272, 528), (1552, 1568)],
        ["ps"] = [(1296, 1552)],
        ["cs"] = [(512, 1040)],
    };

    /// <summary>Byte ranges (exclusive end) of c2 that the driver fills.</summary>
    private static readonly (long, long)[] DrvFillC2 = [(32, 288), (360, 1384), (1384, 2408)];

    /// <summary>
    /// Prefix of MSL buffer names for each stage; `DrvReads` builds its search pattern from it, so
    /// it must cover every stage that `Handle` accepts.
    /// </summary>
    private static readonly Dictionary<string, string> StagePrefix =
        new() { ["vs"] = "vp", ["ps"] = "fp", ["cs"] = "cp" };

    /// <summary>
    /// Maps each colour texture view type to its depth counterpart; a depth slot declared with a
    /// type missing here makes `RewriteDepthTextures` throw.
    /// </summary>
    private static readonly Dictionary<string, string> DepthTypes = new()
    {
        ["texture2d"] = "depth2d", ["texture2d_array"] = "depth2d_array",
        ["texturecube"] = "depthcube", ["texturecube_array"] = "depthcube_array",
        ["texture2d_ms"] = "depth2d_ms", ["texture2d_ms_array"] = "depth2d_ms_array"
    };

    /// <summary>
    /// Matches either the `double` keyword or spirv-cross's markers for double pack/unpack it could
    /// not express; either one triggers the soft-float64 retranslation in `Handle`.
    /// </summary>
    private static readonly Regex Fp64 =
        new(@"\bdouble\b|unsupported_GLSLstd450(?:Pack|Unpack)Double2x32");

    // -------------------------------------------------------------- python-equivalence helpers

    private sealed class RuntimeError(string message) : Exception(message);

    /// <summary>
    /// `NumberStyles.None` accepts only plain decimal digits, with no sign and no whitespace, which
    /// is why `Run` trims the environment value first.
    /// </summary>
    private static long ParseInt(string s) => long.Parse(s, NumberStyles.None, Inv);

    /// <summary>
    /// Takes bare hex digits without a `0x` prefix, as they appear at the end of reflected names.
    /// </summary>
    private static long ParseHex(string s) => long.Parse(s, NumberStyles.AllowHexSpecifier, Inv);

    /// <summary>Python integer division (floor), used for slot math.</summary>
    private static long FloorDiv(long a, long b) => a / b - (a % b != 0 && (a < 0) != (b < 0) ? 1 : 0);

    /// <summary>
    /// Python string slicing: out-of-range bounds clamp instead of throwing, and an inverted
    /// (stop &lt; start) interval is empty rather than reversed.
    /// </summary>
    private static string Slice(string s, int start, int stop)
    {
        // Clamping both bounds to the length first lets callers pass any end index; for example,
        // `Slice("abc", 1, 10)` gives "bc".
        stop = Math.Min(stop, s.Length);
        start = Math.Min(start, s.Length);
        return stop > start ? s.Substring(start, stop - start) : "";
    }

    /// <summary>Python Truthiness of a nullable JSON node (null counts as falsey).</summary>
    private static bool Truthy(JsonNode? n) => n switch
    {
        null => false,
        JsonObject o => o.Count > 0,
        JsonArray a => a.Count > 0,
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            JsonValueKind.Number => v.TryGetValue<long>(out var l) ? l != 0 : v.GetValue<double>() != 0,
            _ => false,
        },
        _ => false,
    };

    // -------------------------------------------------------------- dict/json accessors

    private static JsonNode? Get(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out var v) ? v : null;

    /// <summary>
    /// A missing key, or one holding a non-object, yields a fresh empty object, so callers can
    /// enumerate or clone the result without null checks.
    /// </summary>
    private static JsonObject GetObj(JsonObject o, string key)
        => Get(o, key) as JsonObject ?? [];

    /// <summary>
    /// A key that is present with a JSON null yields null rather than the fallback; only an absent
    /// key gives the fallback.
    /// </summary>
    private static string? GetStr(JsonObject o, string key, string fallback)
        => o.TryGetPropertyValue(key, out var v) ? (string?)v : fallback;

    /// <summary>dict.get(key, fallback) returning a subtree (cloned, so JSON can be written back out).</summary>
    private static JsonNode? GetOr(JsonObject o, string key, JsonNode? fallback)
        => o.TryGetPropertyValue(key, out var v) ? v?.DeepClone() : fallback;

    /// <summary>
    /// Maps an absent slot to a JSON null, so reflection records keep the `reg` key even when
    /// decoding found no slot.
    /// </summary>
    private static JsonNode? Num(long? v) => v == null ? null : JsonValue.Create(v.Value);

    /// <summary>
    /// Whole numbers are returned exactly, and a non-integral number is truncated toward zero.
    /// </summary>
    private static long Long(JsonNode n) =>
        n.AsValue().TryGetValue<long>(out var l) ? l : (long)n.GetValue<double>();

    // -------------------------------------------------------------- handle/slot math

    private const int TexBase = 360;
    /// <summary>
    /// Byte offsets in control bank 2 where the combined, image, texture-view and sampler handle
    /// windows begin; they bound the same ranges as `DrvFillC2`.
    /// </summary>
    private const int SampBase = 1384;
    private const int ImgBase = 288;
    private const int CombinedBase = 32;
    private const int CombinedSlots = 32;

    /// <summary>The slot that 32-bit word <paramref name="word"/> addresses past <paramref name="base"/> in control bank 2, or null.</summary>
    private static long? Slot(long word, long @base, long cb) =>
        cb != 2 || word * 4 < @base || (word * 4 - @base) % 8 != 0 ? null : (word * 4 - @base) / 8;

    /// <summary>
    /// Decodes a reflection name back into its handles. Returns the attempted slot per view/sampler
    /// (null when the decoded word is outside that window), matching the Python decoder.
    /// </summary>
    private static (long? tex, long? samp, long bank)? DecodeTex(string name)
    {
        // Group 1 is the optional decimal bank selector (absent for the `tcb` form), and group 2
        // is the hex handle word.
        var m = Regex.Match(name, @"^[a-z]+_[ti]\w*?_(?:cb(\d+)|tcb)_([0-9A-F]+)");
        if (!m.Success) return null;
        // A missing selector becomes -1 and means bank 2 for both the texture and the sampler.
        long cb = m.Groups[1].Success ? ParseInt(m.Groups[1].Value) : -1;
        long word = ParseHex(m.Groups[2].Value);
        // The low 16 bits of the selector give the texture bank; a nonzero upper half minus one
        // gives the sampler bank, otherwise the sampler shares the texture bank.
        long tb = cb >= 0 ? cb & 0xffff : 2;
        long sb = cb >= 0 && (cb >> 16) != 0 ? (cb >> 16) - 1 : tb;
        // The word packs two 14-bit indices and a bank field in bits 28 and up; only when that
        // field is nonzero is the high index also tried as a candidate.
        long lo = word & 0x3fff, hi = (word >> 14) & 0x3fff, bank = word >> 28;
        long[] cands = bank != 0 ? [lo, hi] : [lo];
        // Image names take their slot from the image window alone and never report a sampler.
        if (Regex.IsMatch(name, @"^[a-z]+_i")) return (
            cands.Where(x => ImgBase <= x * 4 && x * 4 < TexBase && Slot(x, ImgBase, tb) != null)
                .Select(x => Slot(x, ImgBase, tb)).FirstOrDefault(), null, bank);
        // Traced for `fp_t_tcb_5A`: the word is 90 and the bank field 0, so the only candidate is
        // 90. Then 90*4 = 360 is the texture base, giving slot 0, and 360 is below `SampBase`, so
        // `tex` is 0. `FirstOrDefault` on `long?` gives null when no candidate fits.
        long? tex = cands.Where(x => Slot(x, TexBase, tb) != null && x * 4 < SampBase)
            .Select(x => Slot(x, TexBase, tb)).FirstOrDefault();
        // Only when no texture-window slot was found is the combined window (bytes 32 to 287)
        // tried.
        tex ??= cands.Where(x => CombinedBase <= x * 4 && x * 4 < ImgBase && Slot(x, CombinedBase, tb) != null)
            .Select(x => Slot(x, CombinedBase, tb)).FirstOrDefault();
        // The sampler comes from the first candidate at or above byte 1384, using the sampler bank
        // `sb`, which can differ from `tb`.
        long? samp = cands.Where(x => x * 4 >= SampBase && Slot(x, SampBase, sb) != null)
            .Select(x => Slot(x, SampBase, sb)).FirstOrDefault();
        return (tex, samp, bank);
    }

    /// <summary>Texture slot encoded in a <c>_t_tcb_</c> name, or -1.</summary>
    private static long TexSlotOfName(string name)
    {
        // Unlike `DecodeTex`, this accepts lowercase hex and needs the name to end right after the
        // digits. For example, 0x5A = 90 gives (90 - 8) / 2 = 41, and `FloorDiv` keeps words below
        // 8 rounding down as Python does.
        var m = Regex.Match(name, @"^\w+_t_tcb_([0-9A-Fa-f]+)$");
        return m.Success ? FloorDiv(ParseHex(m.Groups[1].Value) - 8, 2) : -1;
    }

    /// <summary>Index just past the ')' that closes a '(' opened before <paramref name="i"/>; negative means "never closed".</summary>
    private static int CloseParen(string src, int i)
    {
        // The caller is already inside one open '(', so counting starts at depth 1. For example,
        // `CloseParen("a(b)c", 2)` stops after the ')' at index 3 and returns 4.
        int depth = 1;
        while (i < src.Length && depth > 0)
        {
            depth += src[i] == '(' ? 1 : src[i] == ')' ? -1 : 0;
            i++;
        }
        // When the text ends first, the result is `-i - 1`, and a caller recovers the scan end
        // with `-close - 1`.
        return depth != 0 ? -i - 1 : i;
    }

    /// <summary>
    /// Depth views: the translator leaves them <c>texture2d&lt;float&gt;</c>. Their declarations are
    /// patched to the matching depth-* types, and reads go through a shim returning a float4.
    /// </summary>
    private static string RewriteDepthTextures(string src, HashSet<long> depthSlots)
    {
        // Views are collected in a first pass so that every depth slot is checked for a depth type
        // before the source is changed.
        var depthViews = new List<(string viewType, string name)>();
        foreach (Match m in Regex.Matches(src,
                     @"\b(texture\w+)<float>\s+(\w+)\s*\[\[id\((\d+)\)\]\]"))
        {
            string vtype = m.Groups[1].Value, name = m.Groups[2].Value;
            // Names that are not in the `_t_tcb_` form give -1 here, and -1 is never a depth slot
            // key from the request, so they are skipped.
            if (!depthSlots.Contains(TexSlotOfName(name))) continue;
            if (!DepthTypes.ContainsKey(vtype))
                throw new RuntimeError($"depth texture {name} declared as {vtype}: no depth equivalent");
            depthViews.Add((vtype, name));
        }
        foreach (var (vtype, name) in depthViews)
        {
            // Only the first declaration that matches is rewritten (count 1); uses elsewhere keep
            // their text and are handled by the loops below.
            string decl = DepthTypes[vtype] + "<float> " + name;
            src = new Regex(@"\b" + vtype + @"<float>\s+" + name + @"\b").Replace(src, _ => decl, 1);
            // Drop spvDepthCast around the view.
            src = Regex.Replace(src, @"spvDepthCast\(((?:\w+\.)*" + name + @")\)", m => m.Groups[1].Value);

            // 'x' is the only gatherable component of a depth texture and the default, so dropping it
            // is identity; any other component is an error.
            var gather = new Regex(@"((?:\w+\.)*" + name + @")\.gather\(");
            for (int at = 0; at <= src.Length;)
            {
                // Scanning restarts from `at` after each edit, because the string is rebuilt and
                // earlier match positions no longer hold.
                Match g = gather.Match(src, at);
                if (!g.Success) break;
                int argsStart = g.Index + g.Length;
                int close = CloseParen(src, argsStart);
                // For an unclosed call, `closeIdx` is one past the end of the source, so the
                // argument text runs to the end.
                int closeIdx = close >= 0 ? close : -close - 1;
                // `closeIdx - 1` is the closing ')', so `args` holds only the text between the
                // parentheses.
                string args = Slice(src, argsStart, closeIdx - 1);
                if (Regex.IsMatch(args, @"component::[yzw]"))
                    throw new RuntimeError($"gather of a non-x component on depth texture {name}");
                string argsOut = Regex.Replace(args, @",\s*component::x", "");
                src = src[..argsStart] + argsOut + src[(closeIdx - 1)..];
                // The scan resumes just past the rewritten closing parenthesis, so the same call
                // is not matched again.
                at = argsStart + argsOut.Length + 1;
            }

            // Every sample/read call is wrapped in the shim.
            var read = new Regex(@"((?:\w+\.)*" + name + @")\.(sample|read)\(");
            for (int at = 0; at <= src.Length;)
            {
                Match r = read.Match(src, at);
                if (!r.Success) break;
                // The wrap starts at the full member path (for example `spvDescriptorSet0.name`),
                // not at `.sample`, so the whole call expression goes into the shim.
                int rs = r.Groups[1].Index;
                int close = CloseParen(src, r.Index + r.Length);
                // A read whose parenthesis never closes is rejected here, whereas the gather loop
                // above tolerates it.
                if (close < 0) throw new RuntimeError($"unbalanced call on depth texture {name}");
                src = src[..rs] + "totk_depth_fetch(" + src[rs..close] + ")" + src[close..];
                // The inserted text is the 17 characters of `totk_depth_fetch(` plus one `)`, and
                // that is the length of `totk_depth_fetch()`. The old `close` plus 18 therefore
                // lands just after the wrapped call.
                at = close + "totk_depth_fetch()".Length;
            }
        }
        // The shim is added only once, after the namespace line, and only when at least one view
        // was rewritten. If that line is missing, no shim is inserted.
        if (depthViews.Count > 0)
        {
            int usingNs = src.IndexOf("using namespace metal;", StringComparison.Ordinal);
            if (usingNs >= 0)
                src = src[..usingNs] +
                      "using namespace metal;\nstatic inline float4 totk_depth_fetch(float d) "
                      + "{ return float4(d, 0.0, 0.0, 1.0); }" +
                      src[(usingNs + "using namespace metal;".Length)..];
        }
        return src;
    }

    // -------------------------------------------------------------- reflection

    /// <summary>True when Metal emits a write to the buffer bound at <paramref name="name"/>'s index slot.</summary>
    private static bool MslStoresThrough(string msl, string name)
    {
        // Taking the address of the buffer member counts as a possible write, because the pointer
        // can be stored through later.
        if (msl.Contains($"&(*spvDescriptorSet0.{name})", StringComparison.Ordinal))
            return true;
        // Matches an assignment to an element of `._m0[...]`, optionally followed by a swizzle.
        // The index may contain one level of nested brackets, and `(?!=)` excludes `==`
        // comparisons.
        return Regex.IsMatch(msl,
            @"\(\*spvDescriptorSet0\." + Regex.Escape(name) +
            @"\)\._m0\[(?:[^\[\]]|\[[^\[\]]*\])*\](?:\.[xyzw]+)?\s*=(?!=)");
    }

    /// <summary>Binding records for every member of the MSL argument buffer.</summary>
    private static JsonArray Reflect(string stage, string msl, JsonObject res)
    {
        // Only the members of descriptor set 0's argument buffer are reflected; with no such
        // struct, the list is empty.
        var m = Regex.Match(msl, @"struct spvDescriptorSetBuffer0\s*\{(.*?)\};", RegexOptions.Singleline);
        var raw = m.Success ? m.Groups[1].Value : "";
        var bindings = new List<JsonObject>();
        foreach (Match dm in Regex.Matches(raw, @"^\s*(.+?)\s+(\w+)\s*\[\[id\((\d+)\)\]\];", RegexOptions.Multiline))
        {
            string mt = dm.Groups[1].Value.Trim(), mn = dm.Groups[2].Value;
            // Every member gets its name, type and argument-buffer id, even when its kind ends up
            // as "?".
            var b = new JsonObject { ["msl_name"] = mn, ["msl_type"] = mt, ["arg_id"] = ParseInt(dm.Groups[3].Value) };
            bindings.Add(b);
            if (mn == "support_buffer") { b["kind"] = "support"; continue; }

            Match cb = Regex.Match(mn, @"^[a-z]+_c(\d+)\z");
            if (cb.Success)
            {
                // Banks 3 to 16 become constant buffers with register `bank - 3`, so c3 maps to
                // reg 0 and c16 to reg 13. Bank 1 is tagged `c1`, and any other bank is treated as
                // a driver bank.
                long bank = ParseInt(cb.Groups[1].Value);
                if (3 <= bank && bank <= 16) { b["kind"] = "cbuf"; b["reg"] = bank - 3; }
                else { b["kind"] = bank == 1 ? "c1" : "drvcb"; b["bank"] = bank; }
                continue;
            }
            Match ssbo = Regex.Match(mn, @"^[a-z]+_s(\d+)\z");
            if (ssbo.Success) { b["kind"] = "sbuf"; b["index"] = ParseInt(ssbo.Groups[1].Value); continue; }
            if (mn.EndsWith("Smplr", StringComparison.Ordinal))
            {
                // The sampler's handle is decoded from the texture part of its name; a sampler
                // without a decodable handle fails the whole request.
                var d = DecodeTex(mn[..^"Smplr".Length]) ?? throw new RuntimeError($"sampler {mn}: no texture handle in the name");
                // A nonzero bank field means separate sampler and view handles, so the sampler
                // slot is used; otherwise the sampler is combined with its texture and takes the
                // texture slot.
                if (d.bank != 0) { b["kind"] = "samp"; b["reg"] = Num(d.samp); }
                else { b["kind"] = "samp_tex"; b["reg"] = Num(d.tex); }
                continue;
            }
            var dec = DecodeTex(mn);
            if (dec is null) { b["kind"] = "?"; continue; }
            // Image names start with `<prefix>_i`, and texture views whose MSL type is a
            // `texture_buffer` are tagged `tbuf`.
            b["kind"] = Regex.IsMatch(mn, @"^[a-z]+_i") ? "img" : mt.Contains("texture_buffer") ? "tbuf" : "tex";
            b["reg"] = Num(dec.Value.tex);
        }

        // Byte offset in c0 where each stage's 256-byte window of storage-buffer address records
        // starts.
        long? cbBase = stage switch { "vs" => 272, "cs" => 784, "ps" => 1296, _ => null };
        // The translator's storage-buffer records are ordered by binding, so the Nth `_sN` member
        // pairs with the Nth record. Indices past the end get no record.
        var sbufInfos = res["sbufs"]!.AsArray().Select(b => b!.AsObject()).OrderBy(b => Long(b["binding"]!)).ToList();
        foreach (var b in bindings)
        {
            if ((string?)b["kind"] != "sbuf") continue;
            long idx = Long(b["index"]!);
            var sb = idx < sbufInfos.Count ? sbufInfos[(int)idx] : null;
            long cbSlot = sb != null ? Long(sb["cb_slot"]!) : 0;
            long cbOff = sb != null ? Long(sb["cb_offset"]!) : 0;
            // `cb_offset` counts 32-bit words, so it is scaled to bytes, and only when the address
            // lives in c0 (`cb_slot` 0).
            long? cbByte = sb != null && cbSlot == 0 ? cbOff * 4 : null;
            // Compute programs can address a uniform buffer through a c0 pointer in bytes 0x210 to
            // 0x30F, using 16 bytes per pointer. For example, `cb_offset` 0x88 gives 0x220 and reg
            // 1.
            if (stage == "cs" && cbByte is >= 0x210 and < 0x310 && (cbByte - 0x210) % 16 == 0)
            { b["kind"] = "ubo_ptr"; b["reg"] = (cbByte.Value - 0x210) / 16; }
            else if (sb != null && cbSlot != 0 && 3 <= cbSlot && cbSlot <= 16)
            { b["kind"] = "sbuf_ubo"; b["reg"] = cbSlot - 3; b["off"] = cbOff * 4; }
            else
                b["reg"] = cbByte != null && cbBase != null && cbByte - cbBase >= 0 && cbByte - cbBase < 256 && (cbByte - cbBase) % 16 == 0
                    ? Num((cbByte.Value - cbBase.Value) / 16) : null;
            // A binding is writable if the translator set bit 0 of its flags or the MSL contains a
            // store through it.
            b["rw"] = (sb != null && (Long(sb["flags"]!) & 1) != 0) || MslStoresThrough(msl, (string)b["msl_name"]!);
        }
        return new JsonArray([.. bindings.Select(x => (JsonNode?)x)]);
    }

    /// <summary>
    /// Which 16-byte c0/c2 records the program reads by literal index, and whether it also indexes
    /// them dynamically.
    /// </summary>
    private static JsonObject DrvReads(string src, string stage)
    {
        var result = new JsonObject();
        foreach (int bank in new[] { 0, 2 })
        {
            var vecs = new SortedSet<long>();
            bool dyn = false;
            // Matches literal or computed indices into `_m0` of the stage's c0 or c2 buffer.
            foreach (Match m in Regex.Matches(src, StagePrefix[stage] + "_c" + bank.ToString(Inv) + @"\)\._m0\[([^\]]+)\]"))
            {
                // A trailing `u` suffix is dropped so that `17u` counts as literal record 17, or
                // byte 272; any non-digit index marks the bank as dynamically indexed.
                string v = m.Groups[1].Value.TrimEnd('u');
                if (v.Length > 0 && v.All(c => '0' <= c && c <= '9')) vecs.Add(ParseInt(v) * 16);
                else dyn = true;
            }
            // Banks with neither literal nor dynamic reads are left out of the result entirely.
            if (vecs.Count > 0 | dyn)
                result[bank.ToString(Inv)] = new JsonObject
                {
                    ["vec4_offsets"] = new JsonArray([.. vecs.Select(o => (JsonNode?)o)]),
                    ["dynamic"] = dyn
                };
        }
        return result;
    }

    /// <summary>Everything that is read literally but that no known filler writes.</summary>
    private static JsonArray Unfillable(JsonObject dr, string stage)
    {
        var problems = new JsonArray();
        foreach (var (bankS, info) in dr)
        {
            var o = info!.AsObject();
            if ((bool)o["dynamic"]!) problems.Add($"c{bankS} dynamic index");
            long bank = ParseInt(bankS);
            // Each literal offset is checked against the byte ranges the driver fills for that
            // bank and stage. A vs c0 read at 272 passes, while a ps c0 read at 0 is reported as
            // `c0+0x0`.
            var fills = bank == 2 ? DrvFillC2 : bank == 0 ? DrvFillC0[stage] : [];
            foreach (var v in o["vec4_offsets"]!.AsArray())
            {
                long vo = Long(v!);
                if (!fills.Any(r => r.Item1 <= vo && vo < r.Item2))
                    problems.Add($"c{bankS}+0x{vo.ToString("x", Inv)}");
            }
        }
        return problems;
    }

    /// <summary>Runs spirv-cross to turn the SPIR-V at <paramref name="spv"/> into MSL at <paramref name="msl"/>.</summary>
    private static void SpirvCross(string spv, string msl, string what)
    {
        // `spirvCross` was checked for null in `Run` before any request is handled.
        var startInfo = new ProcessStartInfo(spirvCross!)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var x in SpirvCrossArgs) startInfo.ArgumentList.Add(x);
        startInfo.ArgumentList.Add(spv);
        startInfo.ArgumentList.Add("--output");
        startInfo.ArgumentList.Add(msl);
        using var p = Process.Start(startInfo) ?? throw new RuntimeError($"{what}could not start {spirvCross}");
        // Both pipes are drained asynchronously before `WaitForExit`, so a child writing a lot to
        // either stream cannot block on a full pipe.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.WaitForExit();
        // On failure, the error text is prefixed with `what` and cut to 300 characters to keep the
        // response line short.
        if (p.ExitCode != 0) throw new RuntimeError(what + Cut(err.Result.Trim(), 300));
        _ = output.Result;
    }

    /// <summary>Python's <c>text[:n]</c> (never throws on short strings).</summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s[..n];

    private static void Translate(JsonObject job)
    {
        // After a successful call, `Handle` expects `<key>.spv` and `<key>.res.json` in the output
        // directory; a non-null return is treated as a failure message.
        string? error = SwshXlate.Translate(job, outDir!);
        if (error != null)
            throw new RuntimeError(Cut(("fail " + (string?)job["key"] + " " + error).Trim(), 300));
    }

    /// <summary>
    /// The result record must hold `sbufs` and `notes`, and `Handle` reads `tex_queried` and
    /// `img_queried` from it when present.
    /// </summary>
    private static JsonObject ReadRes(string variant)
        => JsonNode.Parse(File.ReadAllText(Path.Combine(outDir!, variant + ".res.json")))!.AsObject();

    /// <summary>One request: translate + reflect, writing <c>&lt;variant&gt;_b.json</c>.</summary>
    private static void Handle(JsonObject rq)
    {
        string variant = (string)rq["variant"]!;
        string stage = (string)rq["stage"]!;
        // Stages other than vs, ps and cs are rejected before any translation starts.
        if (stage is not ("vs" or "ps" or "cs"))
            throw new RuntimeError($"stage {stage} not supported by the translation chain");
        // A compute request must carry a truthy `local` thread-group size; an empty array or 0 is
        // refused too.
        if (stage == "cs" && !Truthy(Get(rq, "local")))
            throw new RuntimeError("compute shader without thread group size");

        // The request's subtrees are cloned because a JSON node can have only one parent, and the
        // originals are read again below when the dependencies are built.
        var job = new JsonObject
        {
            ["key"] = variant, ["stage"] = stage, ["code"] = (string)rq["code"]!,
            ["c1"] = GetStr(rq, "c1", ""), ["debug"] = debugMode != 0, ["reduced"] = true,
            ["tex"] = GetObj(rq, "tex").DeepClone(), ["img"] = GetObj(rq, "img").DeepClone(),
            ["attr"] = GetObj(rq, "attr").DeepClone(), ["fout"] = GetObj(rq, "fout").DeepClone(),
        };
        if (Truthy(Get(rq, "local"))) job["local"] = rq["local"]!.DeepClone();
        job["depth_minus_w"] = Truthy(Get(rq, "depth_minus_w"));

        Translate(job);
        // `res` is re-read after each translation, because the soft-float run can produce a
        // different result record.
        var res = ReadRes(variant);

        string dest = Path.Combine(outDir!, variant + ".spv");
        string msl = Path.Combine(outDir!, variant + "_b.metal");
        // spirv-cross overwrites the same `_b.metal` file on both passes, so the reflection below
        // always sees the latest output.
        SpirvCross(dest, msl, "spirv-cross: ");
        var src = File.ReadAllText(msl);
        // Metal has no double: translate again with soft float64 when the output uses one.
        bool fp64 = Fp64.IsMatch(src);
        if (fp64)
        {
            // The second pass reuses the same job with only `softfloat64` added, and the flag is
            // also recorded in the description.
            job["softfloat64"] = true;
            Translate(job);
            res = ReadRes(variant);
            SpirvCross(dest, msl, "spirv-cross FP64 fallback: ");
            src = File.ReadAllText(msl);
            if (Fp64.IsMatch(src))
                throw new RuntimeError("Ryujinx FP64 fallback still emitted Metal-unsupported double");
        }

        var tex = GetObj(rq, "tex");
        var img = GetObj(rq, "img");
        var attr = GetObj(rq, "attr");
        var fout = GetObj(rq, "fout");
        // A texture slot counts as depth when its request value is a string ending in `_depth`;
        // numeric or object values are never depth.
        var depthSlots = new HashSet<long>(tex.Where(kv => kv.Value is JsonValue jv
            && jv.GetValueKind() == JsonValueKind.String
            && jv.GetValue<string>().EndsWith("_depth", StringComparison.Ordinal))
            .Select(kv => ParseInt(kv.Key)));
        if (depthSlots.Count > 0)
        {
            src = RewriteDepthTextures(src, depthSlots);
            // The patched source is written back, so the `.metal` file on disk matches what is
            // reflected.
            File.WriteAllText(msl, src);
        }

        // Takes the first function qualified `vertex`, `fragment` or `kernel` as the entry point;
        // without one, the description falls back to `main0` and a null kind.
        var ep = Regex.Match(src, @"(vertex|fragment|kernel)\s+\S+\s+(\w+)\s*\(");
        var drvReads = DrvReads(src, stage);
        var drvProblems = Unfillable(drvReads, stage);
        // Each stage-input member with an `[[attribute(n)]]` gives its location and MSL type; only
        // vertex programs use them as dependencies.
        var vertexInputs = new JsonArray([.. Regex.Matches(src,
            @"(\w+)\s+\w+\s*\[\[attribute\((\d+)\)\]\]").Select(m =>
            (JsonNode?)new JsonObject { ["location"] = ParseInt(m.Groups[2].Value), ["msl_type"] = m.Groups[1].Value })]);
        {
            var mainOut = Regex.Match(src, @"struct main0_out\s*\{(.*?)\};", RegexOptions.Singleline);
            // Fragment output locations are read from the `[[color(n)]]` members of `main0_out`,
            // sorted so the dependency keys come out in order.
            var colors = new SortedSet<long>(Regex.Matches(mainOut.Success ? mainOut.Groups[1].Value : "", @"\[\[color\((\d+)\)\]\]")
                .Select(x => ParseInt(x.Groups[1].Value)));

            // Every declared texture or depth view counts as queried, in addition to the slots the
            // translator reported.
            var queriedTex = new HashSet<long>(Regex.Matches(src,
                @"\b(texture\w+|depth\w+)<float>\s+(\w+)\s*\[\[id\(\d+\)\]\]")
                .Select(m => TexSlotOfName(m.Groups[2].Value)));
            IEnumerable<long> Ints(string key) =>
                res.TryGetPropertyValue(key, out var n) && n is JsonArray a ? a.Select(x => Long(x!)) : [];
            // -1 comes from declarations whose names are not in the `_t_tcb_` form and is not a
            // real slot.
            queriedTex.Remove(-1);

            var deps = new JsonObject { ["tex"] = new JsonObject(), ["img"] = new JsonObject(), ["attr"] = new JsonObject(), ["fout"] = new JsonObject() };
            // Each dependency takes the request's value for that slot, or a default when the
            // request had none: "2d" for textures, an empty object for images, and "float" for
            // attributes and outputs.
            foreach (long slot in new SortedSet<long>(Ints("tex_queried").Concat(queriedTex)))
                deps["tex"]![slot.ToString(Inv)] = GetOr(tex, slot.ToString(Inv), "2d");
            foreach (long slot in Ints("img_queried"))
                deps["img"]![slot.ToString(Inv)] = GetOr(img, slot.ToString(Inv), new JsonObject());
            if (stage == "vs")
                foreach (var inp in vertexInputs)
                {
                    string loc = (Long(inp!["location"]!)).ToString(Inv);
                    deps["attr"]![loc] = GetOr(attr, loc, "float");
                }
            if (stage == "ps")
                foreach (long o in colors)
                {
                    string os = o.ToString(Inv);
                    deps["fout"]![os] = GetOr(fout, os, "float");
                }

            var description = new JsonObject
            {
                ["key"] = variant + "_b", ["route"] = "B", ["chain"] = chain, ["stage"] = stage,
                ["entry"] = ep.Success ? ep.Groups[2].Value : "main0",
                ["msl_entry_kind"] = ep.Success ? ep.Groups[1].Value : null,
                ["threadgroup_size"] = GetOr(rq, "local", null),
                ["c1"] = GetStr(rq, "c1", ""), ["notes"] = res["notes"]!.DeepClone(),
                ["drv_reads"] = drvReads, ["drv_unfillable"] = drvProblems,
                ["bindings"] = Reflect(stage, src, res), ["vertex_inputs"] = vertexInputs,
                ["raster"] = new JsonObject(),
                ["deps"] = deps,
                ["softfloat64"] = fp64,
            };
            // The description is written to a temporary name and then moved over the final name,
            // so the final file only appears once its whole text is on disk.
            string jp = Path.Combine(outDir!, variant + "_b.json.tmp");
            File.WriteAllText(jp, PyJson(description, 1));
            File.Move(jp, Path.Combine(outDir!, variant + "_b.json"), true);
        }
    }

    // -------------------------------------------------------------- JSON emit (json.dumps parity)

    /// <summary>
    /// <c>json.dumps(v, indent=1)</c> for the types used (dict/list/str/int/bool/None). JsonNode's own
    /// serializer escapes non-ASCII and /, and its float formatting differs; long/int are exact.
    /// </summary>
    private static string PyJson(JsonNode? n, int indent, bool ascii = false)
    {
        // An indent of 1 puts each member on its own line, with one more space per nesting level;
        // a negative indent gives a single line with ", " between items.
        var sb = new StringBuilder();
        PyJson(sb, n, indent, ascii, 0);
        return sb.ToString();
    }

    private static void PyJson(StringBuilder sb, JsonNode? n, int indent, bool ascii, int level)
    {
        switch (n)
        {
            case null: sb.Append("null"); return;
            case JsonObject o:
                // Empty containers are written as `{}` or `[]` with no inner line breaks, as
                // Python does.
                if (o.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                int c = 0;
                foreach (var (k, v) in o)
                {
                    if (c++ > 0) sb.Append(indent < 0 ? ", " : ",");
                    if (indent >= 0) sb.Append('\n').Append(' ', indent * (level + 1));
                    PyStr(sb, k, ascii);
                    sb.Append(": ");
                    PyJson(sb, v, indent, ascii, level + 1);
                }
                if (indent >= 0) sb.Append('\n').Append(' ', indent * level);
                sb.Append('}');
                return;
            case JsonArray a:
                if (a.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(indent < 0 ? ", " : ",");
                    if (indent >= 0) sb.Append('\n').Append(' ', indent * (level + 1));
                    PyJson(sb, a[i], indent, ascii, level + 1);
                }
                if (indent >= 0) sb.Append('\n').Append(' ', indent * level);
                sb.Append(']');
                return;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: PyStr(sb, v.GetValue<string>(), ascii); break;
                    case JsonValueKind.True: sb.Append("true"); break;
                    case JsonValueKind.False: sb.Append("false"); break;
                    case JsonValueKind.Number:
                        // Integers print exactly, in invariant form; other numbers fall back to
                        // the node's own JSON text.
                        if (v.TryGetValue<int>(out var i)) sb.Append(i.ToString(Inv));
                        else if (v.TryGetValue<long>(out var l)) sb.Append(l.ToString(Inv));
                        else if (v.TryGetValue<ulong>(out var ul)) sb.Append(ul.ToString(Inv));
                        else sb.Append(v.ToJsonString());
                        break;
                    default: sb.Append("null"); break;
                }
                return;
        }
    }

    /// <summary><c>json.dumps</c> string escaping, ASCII-only when <paramref name="ascii"/> is set.</summary>
    private static void PyStr(StringBuilder sb, string s, bool ascii)
    {
        sb.Append('"');
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < 0x20 || (ascii && ch > 0x7e)) sb.Append("\\u").Append(((int)ch).ToString("x4", Inv));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    // -------------------------------------------------------------- entry point

    public static int Run(string[] args)
    {
        string? env = Environment.GetEnvironmentVariable("TOTK_SHADER_DEBUGMODE");
        // With no environment value, debug mode defaults to 1; `--debug-mode` below overrides
        // both.
        debugMode = string.IsNullOrEmpty(env) ? 1 : (int)ParseInt(env.Trim());

        // Parsing starts at index 1, skipping the first argument; each option consumes the value
        // after it.
        for (int i = 1; i < args.Length; i++)
        {
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--spirv-cross": spirvCross = next; i++; break;
                case "--out": outDir = next; i++; break;
                case "--chain": chain = next; i++; break;
                case "--debug-mode": debugMode = (int)ParseInt(next!); i++; break;
                default: Console.Error.WriteLine("totk_xlate --service: unknown argument " + args[i]); return 2;
            }
        }
        // All three of spirv-cross, the output directory and the chain name are required; a
        // missing one prints usage and exits with 2.
        if (spirvCross is null || outDir is null || chain is null)
        {
            Console.Error.WriteLine("usage: totk_xlate --service --spirv-cross <path> --out <dir> --chain <name> [--debug-mode 0|1]");
            return 2;
        }
        Directory.CreateDirectory(outDir);

        var stdout = Console.Out;
        for (string? line; (line = Console.In.ReadLine()) != null;)
        {
            // Blank lines get no response at all, so a client must not count them as requests.
            if (line.Trim().Length == 0) continue;
            string response;
            try
            {
                Handle(JsonNode.Parse(line)!.AsObject());
                // Success is a fixed one-line text; everything else about the result is in the
                // written files.
                response = "{\"ok\": true}";
            }
            catch (Exception ex)
            {
                // RuntimeError is reported as such; anything else with its type name.
                string m = ex is RuntimeError ? "RuntimeError" : ex.GetType().Name;
                // The error response is single-line (indent -1) and ASCII-escaped, with its
                // message cut to 500 characters, so it always fits the one-line protocol.
                response = PyJson(new JsonObject { ["ok"] = false, ["error"] = Cut(m + ": " + ex.Message, 500) }, -1, true);
            }
            stdout.Write(response + "\n");
            // Flushing after each response lets a client that waits for one line per request
            // proceed at once.
            stdout.Flush();
        }
        return 0;
    }
}
