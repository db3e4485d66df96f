// Stand-in for the translator library (see README.md): decodes a handful of guest instruction
// encodings into a program and collects the resources it uses. The GLSL is written in CodeGen.
using Ryujinx.Graphics.Shader.CodeGen;
using System.Runtime.InteropServices;

namespace Ryujinx.Graphics.Shader.Translation;

/// <summary>
/// Only SPIR-V for Vulkan is offered here; the library also targets GLSL and OpenGL.
/// </summary>
public enum TargetLanguage { Spirv }
public enum TargetApi { Vulkan }

[Flags]
public enum TranslationFlags
{
    None = 0,
    DebugMode = 1 << 0,
    Compute = 1 << 1,
    TaskStage = 1 << 2,
    MeshStage = 1 << 3,
    AmpereShaderIndexing = 1 << 4,
    AmpereStorageBufferPass32 = 1 << 5,
    AmpereTexturePatching = 1 << 6,
}

public readonly record struct TranslationOptions(TargetLanguage TargetLanguage, TargetApi TargetApi, TranslationFlags Flags);

public sealed record ResourceReservations(int OutputSizePerInvocation);

public static class Translator
{
    public static TranslatorContext CreateContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options)
        => new(address, gpuAccessor, options);
}

/// <summary>
/// Only these instructions have names here, and any other encoding decodes as Invalid; the library
/// names the whole instruction set.
/// </summary>
public enum InstName
{
    Invalid, Exit, Nop, Ldc, Ldg, Stg, Ald, Ast, Ipa, Tex, Texs, Suld, Sust,
    FaddR, FaddC, FaddI, MovR, MovC, MovI, DaddR, DaddC, DaddI,
}

public sealed class InstOp
{
    public const int RZ = 255;

    public ulong Address;
    public ulong RawOpCode;
    public InstName Name;

    internal int Field(int low, int bits) => (int)((RawOpCode >> low) & ((1UL << bits) - 1));
    internal int Rd => Field(0, 8);
    internal int Ra => Field(8, 8);
    internal bool IsCForm => Name is InstName.FaddC or InstName.MovC or InstName.DaddC;
    internal bool HasRegisterOffset => Name == InstName.Ldc && Ra != RZ;
    internal bool IsDadd => Name is InstName.DaddR or InstName.DaddC or InstName.DaddI;
    internal int CBank => Name == InstName.Ldc ? Field(36, 5) : Field(34, 5);
    internal int COffset => Name == InstName.Ldc ? Field(20, 16) : Field(20, 14) * 4;
    internal int MemOffset => Field(20, 24);
    internal int Handle => Field(36, 13);
    internal int TexDimension => Field(28, 3);
    internal int ImageDimension => Field(33, 3);

    /// <summary>The attribute byte addresses that an Ald, Ast or Ipa touches, one per word.</summary>
    internal IEnumerable<int> Attributes => Name == InstName.Ipa
        ? [Field(30, 10)]
        : Enumerable.Range(0, Field(47, 2) + 1).Select(w => Field(20, 10) + 4 * w);

    internal bool WritesRd => Rd != RZ && Name is not (InstName.Exit or InstName.Nop or InstName.Stg
        or InstName.Ast or InstName.Sust or InstName.Invalid);

    internal static InstName NameOf(ulong raw)
    {
        int h = (int)(raw >> 48);
        if ((h & 0xFFF0) == 0xE300) return InstName.Exit;
        if ((h & 0xFFC0) == 0xE000) return InstName.Ipa;
        if ((h & 0xFC38) == 0xC038) return InstName.Tex;
        if ((h & 0xFE00) == 0xD800) return InstName.Texs;
        InstName? name = (h & 0xFFF8) switch
        {
            0xEF90 => InstName.Ldc, 0xEED0 => InstName.Ldg, 0xEED8 => InstName.Stg,
            0xEFD8 => InstName.Ald, 0xEFF0 => InstName.Ast, 0xEB00 => InstName.Suld,
            0xEB20 => InstName.Sust, 0x50B0 => InstName.Nop,
            0x5C58 => InstName.FaddR, 0x4C58 => InstName.FaddC, 0x5C98 => InstName.MovR,
            0x4C98 => InstName.MovC, 0x5C70 => InstName.DaddR, 0x4C70 => InstName.DaddC,
            _ => null,
        };
        return name ?? (h & 0xFEF8) switch
        {
            0x3858 => InstName.FaddI, 0x3898 => InstName.MovI, 0x3870 => InstName.DaddI,
            _ => InstName.Invalid,
        };
    }
}

public sealed class Block
{
    public List<InstOp> OpCodes { get; } = [];
}

public sealed class DecodedFunction
{
    public Block[] Blocks { get; init; } = [];
}

/// <summary>Where an attribute byte address points.</summary>
internal enum AttributeKind { None, Position, Generic, ClipDistance, InstanceId }

/// <summary>
/// A decoded program. Decoding asks only for the code (and logs invalid instructions); every query
/// about resources is asked afresh by each Translate.
/// </summary>
public sealed class TranslatorContext
{
    private readonly IGpuAccessor _gpuAccessor;
    private readonly TranslationOptions _options;
    private readonly DecodedFunction[] _program;

    internal ShaderStage Stage { get; }
    internal int MaxOutputVertices { get; }
    internal int FragmentOutputMap { get; }
    internal List<InstOp> Ops => _program[0].Blocks[0].OpCodes;

    internal TranslatorContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options)
    {
        _gpuAccessor = gpuAccessor;
        _options = options;
        ReadOnlySpan<ulong> code;
        if ((options.Flags & (TranslationFlags.Compute | TranslationFlags.TaskStage | TranslationFlags.MeshStage)) != 0)
        {
            Stage = ShaderStage.Compute;
            code = gpuAccessor.GetCode(address, 8);
        }
        else
        {
            code = gpuAccessor.GetCode(address, 0x50);
            if (code.Length < 10)
                throw new InvalidOperationException("the code is shorter than the 0x50-byte shader header");
            var header = MemoryMarshal.Cast<ulong, uint>(code[..10]);
            uint type = (header[0] >> 10) & 0xF;
            Stage = type is >= 1 and <= 5
                ? (ShaderStage)(type - 1)
                : throw new InvalidOperationException($"unknown shader type {type} in the shader header");
            MaxOutputVertices = (int)(header[4] & 0xFFF);
            FragmentOutputMap = (int)header[18];
            code = code[10..];
        }
        // Every instruction goes into this one block, up to the first Exit whose field at bit 16
        // is 7 or to the end of the code, and branches are not followed. The library's decoder
        // splits the code into blocks and functions by its control flow.
        var block = new Block();
        // Every fourth word, starting with the first, holds scheduling control and is skipped.
        for (int i = 0; i < code.Length; i++)
        {
            if (i % 4 == 0)
                continue;
            var op = new InstOp { Address = (ulong)i * 8, RawOpCode = code[i], Name = InstOp.NameOf(code[i]) };
            if (op.Name == InstName.Invalid)
                gpuAccessor.Log($"invalid instruction at 0x{op.Address:x4}: {op.RawOpCode:x16}");
            block.OpCodes.Add(op);
            if (op.Name == InstName.Exit && op.Field(16, 4) == 7)
                break;
        }
        _program = [new DecodedFunction { Blocks = [block] }];
    }

    public ShaderProgram Translate(bool asCompute = false)
        => new GlslGenerator(this, _gpuAccessor, _options.Flags, asCompute && Stage == ShaderStage.Geometry).Generate();

    public ShaderProgram GenerateVertexPassthroughForCompute()
        => new GlslGenerator(this, _gpuAccessor, _options.Flags, false).GeneratePassthrough();

    public ResourceReservations GetResourceReservations()
        => new(16 * (1 + OutputLocations().Count) * MaxOutputVertices);

    internal static (AttributeKind Kind, int Index, int Component) Attribute(int address) => address switch
    {
        >= 0x70 and < 0x80 => (AttributeKind.Position, 0, (address - 0x70) / 4),
        >= 0x80 and < 0x280 => (AttributeKind.Generic, (address - 0x80) / 16, address % 16 / 4),
        >= 0x2C0 and < 0x2E0 => (AttributeKind.ClipDistance, (address - 0x2C0) / 4, 0),
        0x2F8 => (AttributeKind.InstanceId, 0, 0),
        _ => (AttributeKind.None, 0, 0),
    };

    /// <summary>The generic output locations that Ast writes.</summary>
    internal SortedSet<int> OutputLocations()
        => [.. Ops.Where(op => op.Name == InstName.Ast).SelectMany(op => op.Attributes).Select(Attribute)
            .Where(a => a.Kind == AttributeKind.Generic).Select(a => a.Index)];

    /// <summary>
    /// The storage buffer of each Ldg and Stg: the last op before it that wrote its address register
    /// must be a literal-offset Ldc, whose bank and offset name the buffer. Buffers are listed in
    /// order of first use; an access that can't be traced is left out of the map.
    /// </summary>
    internal (Dictionary<InstOp, int> BufferOf, List<(int Bank, int Offset, bool Write)> Buffers) StorageBuffers()
    {
        var writer = new InstOp?[256];
        var bufferOf = new Dictionary<InstOp, int>();
        var buffers = new List<(int Bank, int Offset, bool Write)>();
        foreach (var op in Ops)
        {
            if (op.Name is InstName.Ldg or InstName.Stg && op.Ra != InstOp.RZ
                && writer[op.Ra] is { Name: InstName.Ldc, Ra: InstOp.RZ } ldc)
            {
                int index = buffers.FindIndex(b => b.Bank == ldc.CBank && b.Offset == ldc.COffset);
                if (index < 0)
                {
                    index = buffers.Count;
                    buffers.Add((ldc.CBank, ldc.COffset, false));
                }
                if (op.Name == InstName.Stg)
                    buffers[index] = buffers[index] with { Write = true };
                bufferOf[op] = index;
            }
            if (op.WritesRd)
                writer[op.Rd] = op;
        }
        return (bufferOf, buffers);
    }
}
