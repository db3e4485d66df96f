/*
 * Parses two binary side files and checks one against translator output. CudaKernel reads a
 * control blob made of a 17-word header, a table of indirect-call targets and trailing bank-4
 * bytes. Nvn2Reflection reads the first usable record of a reflection blob into uniform blocks and
 * opaque uniforms, each with one binding per stage. From these bindings it derives texture handle
 * words, formats a summary, and compares them with a ShaderProgramInfo's constant buffers and
 * textures. Stage index 5 is handled apart in both the handle mapping and the check.
 */
using Ryujinx.Graphics.Shader;

namespace SpirvHarness;

/// CUDA control blob: header words, an indirect-call target table, then the
/// bank-4 bytes.
internal sealed class CudaKernel
{
    public const uint Magic = 0x4144_5543u;

    public int Sm;
    public int TextSize;
    public int ParamOffset;
    public int ParamSize;
    public int Shared;
    public int[] MaxThreads = new int[3];
    public int[] ReqNtid = new int[3];
    public int Registers;
    public int FrameSize;
    public readonly Dictionary<int, int[]> IndirectTargets = new();
    public byte[] Bank4 = [];

    /// <summary>
    /// Read does no checks of its own, so it expects a blob that passes this test; 68 bytes is
    /// exactly the 17 header words.
    /// </summary>
    public static bool Is(byte[] ctrl) => ctrl is { Length: >= 68 } && BitConverter.ToUInt32(ctrl, 0) == Magic;

    public static CudaKernel Read(byte[] d)
    {
        // W(r) reads the r-th 32-bit word, so W(2) comes from bytes 8 to 11.
        int W(int r) => BitConverter.ToInt32(d, 4 * r);
        var k = new CudaKernel
        {
            Sm = W(2),
            TextSize = W(3),
            ParamOffset = W(4),
            ParamSize = W(5),
            Shared = W(6),
            MaxThreads = [W(7), W(8), W(9)],
            ReqNtid = [W(10), W(11), W(12)],
            Registers = W(13),
            FrameSize = W(14),
        };
        var bank4Size = W(15);
        var nEntries = W(16);
        // Table entries start right after the 17 header words (17 × 4 = 68).
        var off = 68;
        for (var i = 0; i < nEntries; i++)
        {
            var func = BitConverter.ToInt32(d, off);
            var n = BitConverter.ToInt32(d, off + 4);
            var targets = new int[n];
            for (var t = 0; t < n; t++)
            {
                targets[t] = BitConverter.ToInt32(d, off + 8 + 4 * t);
            }

            k.IndirectTargets[func] = targets;
            // Each entry is a function word, a count word, then n target words, so n = 3 moves on
            // by 8 + 12 = 20 bytes.
            off += 8 + 4 * n;
        }

        // Remainder is raw bank-4 bytes.
        k.Bank4 = d.AsSpan(off, Math.Min(bank4Size, d.Length - off)).ToArray();
        return k;
    }

    /// <summary>
    /// Uses ReqNtid when its X is positive, otherwise MaxThreads, otherwise (128,1,1). A zero Y or
    /// Z becomes 1, so ReqNtid (64,0,0) gives (64,1,1).
    /// </summary>
    public (int X, int Y, int Z) LocalSize => ReqNtid[0] > 0
        ? (ReqNtid[0], Math.Max(1, ReqNtid[1]), Math.Max(1, ReqNtid[2]))
        : MaxThreads[0] > 0
            ? (MaxThreads[0], Math.Max(1, MaxThreads[1]), Math.Max(1, MaxThreads[2]))
            : (128, 1, 1);
}

/// <summary>
/// Reads the glslc reflection blob and cross-checks the shader's resource
/// usage against the uniform block and opaque uniform bindings it declares.
/// </summary>
internal sealed class Nvn2Reflection
{
    public readonly List<Block> Blocks = new();
    public readonly List<Uniform> Opaque = new();

    /// <summary>
    /// Returns null if the blob is shorter than 168 bytes or has a different magic. It walks count
    /// records of 152 bytes and parses only the first one whose kind word is 3 and whose body lies
    /// inside the file. It returns null when no record qualifies.
    /// </summary>
    public static Nvn2Reflection Read(string glslcPath)
    {
        var d = File.ReadAllBytes(glslcPath);
        if (d.Length < 168 || BitConverter.ToUInt32(d, 0) != 0x1986_6891u)
        {
            return null;
        }

        int I(int o) => BitConverter.ToInt32(d, o);
        int count = I(100);
        for (var i = 0; i < count; i++)
        {
            // Record i starts at 168 + 152·i, so i = 2 starts at 472.
            int q = 168 + 152 * i;
            if (q + 152 > d.Length)
            {
                break;
            }

            int size = I(q), off = I(q + 4);
            if (I(q + 8) != 3 || off + size > d.Length)
            {
                continue;
            }

            var r = new Nvn2Reflection();
            // Name strings sit in a pool, and both the pool offset and the table pointers are
            // relative to the record body at off.
            int pool = off + I(q + 4 * 26);
            int nBlocks = I(q + 4 * 11), blockPtr = off + I(q + 4 * 10);
            for (var b = 0; b < nBlocks; b++)
            {
                int e = blockPtr + b * 108;
                int Ib(int k) => I(e + 4 * k);
                // The stored name length is one byte longer than the text taken, and a length of 1
                // or less gives an empty name.
                string name = Ib(2) > 1 ? System.Text.Encoding.ASCII.GetString(d, pool + Ib(1), Ib(2) - 1) : "";
                r.Blocks.Add(new Block(name, Ib(11), Ib(13), Enumerable.Range(0, 6).Select(s => Ib(14 + s)).ToArray()));
            }

            int nU = I(q + 4 * 13), uPtr = off + I(q + 4 * 14);
            for (var u = 0; u < nU; u++)
            {
                int e = uPtr + u * 164;
                int Iu(int k) => I(e + 4 * k);
                // Only uniforms whose block index is -1 are kept, which means uniforms outside any
                // block.
                if (Iu(11) != -1)
                {
                    continue;
                }

                string name = Iu(1) > 1 ? System.Text.Encoding.ASCII.GetString(d, pool + Iu(0), Iu(1) - 1) : "";
                r.Opaque.Add(new Uniform(name, Iu(10), Iu(11), Iu(12), Iu(17), Enumerable.Range(0, 6).Select(s => Iu(18 + s)).ToArray()));
            }

            return r;
        }

        return null;
    }

    private static readonly Dictionary<int, string> TypeNames = new()
    {
        [0x43] = "2D",
        [0x44] = "3D",
        [0x45] = "Cube",
        [0x47] = "2DShadow",
        [0x49] = "2DArray",
        [0x4B] = "2DArrayShadow",
        [0x4F] = "Buffer",
        [0x64] = "UBuffer",
        [0x87] = "CubeArray",
        [0x8A] = "CubeArrayShadow",
    };

    /// <summary>
    /// 0x5A has no entry in TypeNames, so Describe prints it as hex.
    /// </summary>
    private static readonly HashSet<int> BufferSamplerTypes = [0x4F, 0x5A, 0x64];

    public IEnumerable<(int Stage, int Handle)> BufferTextureHandles(int stage, byte[] ctrl)
    {
        foreach (Uniform u in Opaque)
        {
            int b = u.Bindings[stage];
            if (b < 0 || !BufferSamplerTypes.Contains(u.Type))
            {
                continue;
            }

            if (stage == 5)
            {
                if (ctrl is { Length: >= 184 })
                {
                    // For example, bytes 177 and 178 of 1 and 2 give (16 + 48) / 4 = 16, so
                    // binding 3 maps to word 22 of slot 0. A control blob shorter than 184 bytes
                    // yields nothing.
                    int sampledBase = (16 + 16 * (ctrl[177] + ctrl[178])) / 4;
                    yield return (0, sampledBase + 2 * b);
                }
            }
            else
            {
                // Other stages use two words per binding after eight, so binding 1 gives word 10,
                // reported for both slot -1 and slot 2.
                yield return (-1, 8 + 2 * b);
                yield return (2, 8 + 2 * b);
            }
        }
    }

    public string Describe(int stage)
    {
        var parts = new List<string>();
        foreach (Block b in Blocks.Where(b => b.Bindings[stage] >= 0))
        {
            // Block binding b maps to constant buffer c[3 + b].
            parts.Add($"ub:{b.Name}=c{3 + b.Bindings[stage]}");
        }

        foreach (Uniform u in Opaque.Where(u => u.Bindings[stage] >= 0))
        {
            parts.Add($"opaque:{u.Name}=b{u.Bindings[stage]}({(TypeNames.TryGetValue(u.Type, out string n) ? n : $"0x{u.Type:x}")})");
        }

        return string.Join(' ', parts);
    }

    public IEnumerable<string> Check(int stage, ShaderProgramInfo info)
    {
        // Only slots from 3 upward are checked, since lower slots are never matched against
        // blocks.
        var blockSlots = Blocks.Where(b => b.Bindings[stage] >= 0).Select(b => 3 + b.Bindings[stage]).ToHashSet();
        foreach (BufferDescriptor b in info.CBuffers)
        {
            if (b.Slot >= 3 && !blockSlots.Contains(b.Slot))
            {
                yield return $"reflection: c[{b.Slot}] used, no uniform block bound there";
            }
        }

        if (stage == 5)
        {
            yield break;
        }

        var samplers = Opaque.Where(u => u.Bindings[stage] >= 0).Select(u => u.Bindings[stage]).ToHashSet();
        foreach (TextureDescriptor td in info.Textures)
        {
            // Only handles read from slot -1 or slot 2 are compared against sampler bindings.
            if (td.CbufSlot != -1 && td.CbufSlot != 2)
            {
                continue;
            }

            // Two handle words per sampler binding, after the first eight words.
            int n = (td.HandleIndex - 8) / 2;
            // For example, word 12 gives n = 2 and passes if binding 2 exists. Odd words, or words
            // below 8, are always reported.
            if (td.HandleIndex < 8 || (td.HandleIndex & 1) != 0 || !samplers.Contains(n))
            {
                yield return $"reflection: texture handle word {td.HandleIndex} of c[2] matches no sampler binding";
            }
        }
    }

    /// <summary>
    /// Bindings holds six entries indexed by stage, and a negative value means the item is unbound
    /// in that stage.
    /// </summary>
    public sealed record Block(string Name, int Size, int StageMask, int[] Bindings);

    public sealed record Uniform(string Name, int Type, int BlockIndex, int Offset, int StageMask, int[] Bindings);
}
