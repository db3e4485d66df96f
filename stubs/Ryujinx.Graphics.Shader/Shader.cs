// Stand-in for the translator library (see README.md): the accessor a program hands to the
// translator, and the types that describe a translated program. Only what the programs and the
// stand-in use is here.
using Ryujinx.Common.Memory;

namespace Ryujinx.Graphics.Shader;

public interface ILogger
{
    void Log(string message) { }
}

/// <summary>
/// What the translator asks of the program. The code and the four bindings have to be answered;
/// every other query has a default, so an accessor may leave it out.
/// </summary>
public interface IGpuAccessor : ILogger
{
    ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize);
    SetBindingPair CreateConstantBufferBinding(int index);
    SetBindingPair CreateStorageBufferBinding(int index);
    SetBindingPair CreateTextureBinding(int count, bool isBuffer);
    SetBindingPair CreateImageBinding(int count, bool isBuffer);

    uint ConstantBuffer1Read(int offset) => 0;
    GpuGraphicsState QueryGraphicsState() => default;
    SamplerType QuerySamplerType(int handle, int cbufSlot = -1) => SamplerType.Texture2D;
    TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1) => TextureFormat.R8G8B8A8Unorm;
    void RecordTexelFetch1D(int handle) { }
    bool QueryHostSupportsDepthClipControl() => true;
    bool QueryPreviousPosition() => false;
    void ReportPreviousPosition(int location, int banks) { }
    bool QueryHostSupportsShaderFloat64() => true;
    int QueryComputeLocalSizeX() => 1;
    int QueryComputeLocalSizeY() => 1;
    int QueryComputeLocalSizeZ() => 1;
    int QueryComputeSharedMemorySize() => 0;
    int QueryHostComputeSharedMemoryMax() => 0;
    void RecordSharedSpill(int sliceBytes, int workgroupBytes) { }
    bool QueryHostReducedPrecision() => false;
}

public readonly record struct SetBindingPair(int SetIndex, int Binding);

public enum AttributeType { Float, Sint, Uint }
public enum InputTopology { Triangles }
public enum TessPatchType { Triangles }
public enum TessSpacing { EqualSpacing }
public enum AlphaTestOp { Always }
public enum ShaderStage { Vertex, TessellationControl, TessellationEvaluation, Geometry, Fragment, Compute }
public enum TextureHandleType { CombinedSampler = 0, SeparateSamplerHandle, SeparateSamplerId, SeparateConstantSamplerHandle }
public enum TextureFormat { R8G8B8A8Unorm, R16G16B16A16Float, R32G32B32A32Float, R32Float, R32Uint, R32Sint }

[Flags]
public enum SamplerType
{
    None, Texture1D, TextureBuffer, Texture2D, Texture3D, TextureCube,
    Mask = 0xFF, Array = 0x100, Multisample = 0x200,
}

[Flags]
public enum BufferUsageFlags { None, Write = 1 }

[Flags]
public enum TextureUsageFlags { None, ImageStore = 1 }

/// <summary>
/// The fixed-function state a graphics program is translated for. Of its arguments only the depth
/// mode and the attribute and fragment output types are kept; the rest is accepted and unused.
/// </summary>
public readonly struct GpuGraphicsState
{
    public readonly bool DepthMode;
    public readonly Array32<AttributeType> AttributeTypes;
    public readonly Array8<AttributeType> FragmentOutputTypes;

    public GpuGraphicsState(bool earlyZForce, InputTopology topology, bool tessCw, TessPatchType tessPatchType,
        TessSpacing tessSpacing, bool alphaToCoverageEnable, bool alphaToCoverageDitherEnable,
        bool viewportTransformDisable, bool depthMode, bool programPointSizeEnable, float pointSize,
        AlphaTestOp alphaTestCompare, float alphaTestReference, ref Array32<AttributeType> attributeTypes,
        bool hasConstantBufferDrawParameters, ref Array8<AttributeType> fragmentOutputTypes,
        bool dualSourceBlendEnable, bool yNegateEnabled, bool originUpperLeft, bool halvePrimitiveId)
    {
        DepthMode = depthMode;
        AttributeTypes = attributeTypes;
        FragmentOutputTypes = fragmentOutputTypes;
    }
}

public static class TextureHandle
{
    /// <summary>Bits 0..13, bits 14..27 and bits 28..31 of a packed handle.</summary>
    public static (int, int, TextureHandleType) UnpackOffsets(int handle)
        => (handle & 0x3FFF, (handle >> 14) & 0x3FFF, (TextureHandleType)((uint)handle >> 28));
}

public readonly record struct BufferDescriptor(
    int Set, int Binding, int Slot, int SbCbSlot, int SbCbOffset, BufferUsageFlags Flags, bool FixedSize);

public readonly record struct TextureDescriptor(
    int Set, int Binding, SamplerType Type, TextureFormat Format, int CbufSlot, int HandleIndex,
    int ArrayLength, bool Separate, TextureUsageFlags Flags, int BufferBias);

public sealed record ShaderProgramInfo(
    ShaderStage Stage, List<BufferDescriptor> CBuffers, List<BufferDescriptor> SBuffers,
    List<TextureDescriptor> Textures, List<TextureDescriptor> Images, bool UsesInstanceId,
    bool UsesFragCoord, byte ClipDistancesWritten, int FragmentOutputMap);

/// <summary>A translated program: its SPIR-V, and the GLSL it was compiled from.</summary>
public sealed record ShaderProgram(ShaderProgramInfo Info, byte[] BinaryCode, string Code);
