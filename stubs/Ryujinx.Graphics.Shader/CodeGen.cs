// Stand-in for the translator library (see README.md): asks the accessor about the resources a
// decoded program uses, writes GLSL for it, and has glslangValidator compile that to SPIR-V.
using Ryujinx.Graphics.Shader.Translation;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Ryujinx.Graphics.Shader.CodeGen;

/// <summary>
/// Writes one GLSL program for a decoded program. Every value the program reads is added into one
/// float, acc, which every store and output is given.
/// </summary>
internal sealed class GlslGenerator(TranslatorContext context, IGpuAccessor gpu, TranslationFlags flags, bool geometryAsCompute)
{
    private static readonly string[] Prefixes = ["vp", "tcp", "tep", "gp", "fp", "cp"];
    private static readonly string[] StageNames = ["vert", "tesc", "tese", "geom", "frag", "comp"];

    private readonly ShaderStage _stage = context.Stage;
    private readonly string _p = Prefixes[(int)context.Stage];
    private readonly StringBuilder _decl = new();
    private readonly StringBuilder _body = new();

    private bool Graphics => _stage != ShaderStage.Compute;
    private bool ArrayedInputs => !geometryAsCompute && _stage is ShaderStage.TessellationControl
        or ShaderStage.TessellationEvaluation or ShaderStage.Geometry;
    private bool WritesOutputs => _stage is not (ShaderStage.Fragment or ShaderStage.Compute);
    private string Position => geometryAsCompute ? "position"
        : _stage == ShaderStage.TessellationControl ? "gl_out[gl_InvocationID].gl_Position" : "gl_Position";
    private string Output(int n) => _stage == ShaderStage.TessellationControl ? $"out_attr{n}[gl_InvocationID]" : $"out_attr{n}";

    private void Decl(string line) => _decl.Append(line).Append('\n');
    private void Line(string line) => _body.Append("    ").Append(line).Append('\n');

    /// <summary>
    /// Unlike the library, which translates what each instruction computes and builds SPIR-V with
    /// its own generator, this stub writes GLSL in which every value read is only added into acc,
    /// so the result shows which resources are bound and used, not what the guest code computes.
    /// </summary>
    public ShaderProgram Generate()
    {
        var ops = context.Ops;
        var (bufferOf, buffers) = context.StorageBuffers();
        // Constant buffer banks, each true while every Ldc of it has a literal offset.
        var banks = new SortedDictionary<int, bool>();
        var decided = new Dictionary<int, SamplerType>();
        var asked = new OrderedDictionary<int, SamplerType>();
        var images = new OrderedDictionary<int, (SamplerType Type, bool Store)>();
        var inputs = new SortedSet<int>();
        var outputs = WritesOutputs ? context.OutputLocations() : [];
        bool position = false, instanceId = false, fragCoord = false;
        int clip = 0;
        foreach (var op in ops)
        {
            if ((op.Name == InstName.Ldc || op.IsCForm) && (op.CBank != 1 || op.HasRegisterOffset))
                banks[op.CBank] = banks.GetValueOrDefault(op.CBank, true) && !op.HasRegisterOffset;
            else if (op.Name == InstName.Tex)
            {
                asked.TryAdd(op.Handle, SamplerType.Texture2D);
                decided.TryAdd(op.Handle, TexType(op.TexDimension));
            }
            else if (op.Name == InstName.Texs)
                asked[op.Handle] = gpu.QuerySamplerType(op.Handle, -1);
            else if (op.Name is InstName.Suld or InstName.Sust)
            {
                var type = images.TryGetValue(op.Handle, out var seen) ? seen.Type : ImageType(op.ImageDimension);
                images[op.Handle] = (type, seen.Store || op.Name == InstName.Sust);
            }
            else if (op.Name is InstName.Ald or InstName.Ipa or InstName.Ast && Graphics)
                foreach (var (kind, index, _) in op.Attributes.Select(TranslatorContext.Attribute))
                {
                    if (op.Name != InstName.Ast && kind == AttributeKind.Generic && !geometryAsCompute)
                        inputs.Add(index);
                    instanceId |= op.Name == InstName.Ald && kind == AttributeKind.InstanceId;
                    fragCoord |= op.Name == InstName.Ipa && kind == AttributeKind.Position && _stage == ShaderStage.Fragment;
                    position |= op.Name == InstName.Ast && kind == AttributeKind.Position && WritesOutputs;
                    if (op.Name == InstName.Ast && kind == AttributeKind.ClipDistance && WritesOutputs)
                        clip |= 1 << index;
                }
        }

        var state = Graphics ? gpu.QueryGraphicsState() : default;
        if (gpu.QueryHostReducedPrecision())
            Decl("precision mediump float;");
        if (_stage == ShaderStage.Compute)
        {
            Decl($"layout(local_size_x = {gpu.QueryComputeLocalSizeX()}, local_size_y = {gpu.QueryComputeLocalSizeY()}, local_size_z = {gpu.QueryComputeLocalSizeZ()}) in;");
            int shared = gpu.QueryComputeSharedMemorySize(), max = gpu.QueryHostComputeSharedMemoryMax();
            if (max > 0 && max < shared)
            {
                gpu.RecordSharedSpill(shared - max, shared);
                shared = max;
            }
            if (shared > 0)
                Decl($"shared uint {_p}_shared[{(shared + 3) / 4}];");
        }
        else if (geometryAsCompute)
        {
            Decl("layout(local_size_x = 1, local_size_y = 1, local_size_z = 1) in;");
            OutputBuffer(gpu.CreateStorageBufferBinding(buffers.Count), false);
        }
        else if (_stage == ShaderStage.TessellationControl)
            Decl("layout(vertices = 1) out;");
        else if (_stage == ShaderStage.TessellationEvaluation)
            Decl("layout(triangles) in;");
        else if (_stage == ShaderStage.Geometry)
            Decl($"layout(triangles) in;\nlayout(points, max_vertices = {Math.Max(1, context.MaxOutputVertices)}) out;");

        var cbufs = new List<BufferDescriptor>();
        foreach (var (bank, fixedSize) in banks)
        {
            var b = gpu.CreateConstantBufferBinding(bank);
            cbufs.Add(new(b.SetIndex, b.Binding, bank, 0, 0, BufferUsageFlags.None, fixedSize));
            Decl($"layout(set = {b.SetIndex}, binding = {b.Binding}, std140) uniform {_p}_c{bank}_block {{ vec4 data[4096]; }} {_p}_c{bank};");
        }
        var sbufs = new List<BufferDescriptor>();
        for (int i = 0; i < buffers.Count; i++)
        {
            var b = gpu.CreateStorageBufferBinding(i);
            var (bank, offset, write) = buffers[i];
            sbufs.Add(new(b.SetIndex, b.Binding, i, bank, offset / 4, write ? BufferUsageFlags.Write : BufferUsageFlags.None, false));
            Decl($"layout(set = {b.SetIndex}, binding = {b.Binding}, std430) buffer {_p}_s{i}_block {{ uint data[]; }} {_p}_s{i};");
        }
        var textures = new List<TextureDescriptor>();
        var textureTypes = new Dictionary<int, SamplerType>();
        foreach (var handle in asked.Keys)
        {
            var type = textureTypes[handle] = decided.TryGetValue(handle, out var t) ? t : asked[handle];
            bool isBuffer = (type & SamplerType.Mask) == SamplerType.TextureBuffer;
            if ((type & SamplerType.Mask) == SamplerType.Texture1D)
                gpu.RecordTexelFetch1D(handle);
            var b = gpu.CreateTextureBinding(1, isBuffer);
            textures.Add(new(b.SetIndex, b.Binding, type, default, -1, handle, 1, false, TextureUsageFlags.None, isBuffer ? 0 : -1));
            Decl($"layout(set = {b.SetIndex}, binding = {b.Binding}) uniform sampler{Dimension(type, true)} {_p}_t_tcb_{handle:X};");
        }
        var imageDescriptors = new List<TextureDescriptor>();
        var imageFormats = new Dictionary<int, TextureFormat>();
        foreach (var (handle, (type, store)) in images)
        {
            var format = imageFormats[handle] = gpu.QueryTextureFormat(handle, -1);
            var b = gpu.CreateImageBinding(1, (type & SamplerType.Mask) == SamplerType.TextureBuffer);
            imageDescriptors.Add(new(b.SetIndex, b.Binding, type, format, -1, handle, 1, false,
                store ? TextureUsageFlags.ImageStore : TextureUsageFlags.None, -1));
            Decl($"layout(set = {b.SetIndex}, binding = {b.Binding}, {FormatName(format)}) uniform {FormatPrefix(format)}image{Dimension(type, false)} {_p}_i_tcb_{handle:X};");
        }
        foreach (int n in inputs)
            Decl($"layout(location = {n}) in {(_stage == ShaderStage.Vertex ? VectorOf(state.AttributeTypes[n]) : "vec4")} in_attr{n}{(ArrayedInputs ? "[]" : "")};");
        foreach (int n in outputs)
            if (geometryAsCompute)
                Line($"vec4 out_attr{n} = vec4(0.0);");
            else
                Decl($"layout(location = {n}) out vec4 out_attr{n}{(_stage == ShaderStage.TessellationControl ? "[]" : "")};");
        if (geometryAsCompute)
            Line("vec4 position = vec4(0.0);");
        else if (clip != 0)
            Decl(_stage == ShaderStage.TessellationControl
                ? "out gl_PerVertex { vec4 gl_Position; float gl_ClipDistance[8]; } gl_out[];"
                : "out float gl_ClipDistance[8];");

        foreach (var op in ops)
        {
            string? value = null;
            if (op.Name == InstName.Ldc || op.IsCForm)
                value = ConstantRead(op);
            else if (op.Name is InstName.Ldg or InstName.Stg && !bufferOf.ContainsKey(op))
                gpu.Log($"storage access at 0x{op.Address:x4} is not traced to a constant buffer address; left out");
            else if (op.Name == InstName.Ldg)
                value = $"uintBitsToFloat({_p}_s{bufferOf[op]}.data[{op.MemOffset / 4}])";
            else if (op.Name == InstName.Stg)
                Line($"{_p}_s{bufferOf[op]}.data[{op.MemOffset / 4}] = floatBitsToUint(acc);");
            else if (op.Name is InstName.Tex or InstName.Texs)
                value = Sample($"{_p}_t_tcb_{op.Handle:X}", textureTypes[op.Handle]);
            else if (op.Name is InstName.Suld or InstName.Sust)
            {
                var type = images[op.Handle].Type;
                string name = $"{_p}_i_tcb_{op.Handle:X}", coord = (type & SamplerType.Mask) == SamplerType.TextureBuffer
                    ? "int(acc)" : Vector("int", "ivec", Components(type));
                if (op.Name == InstName.Suld)
                    value = $"float(imageLoad({name}, {coord}).x)";
                else
                    Line($"imageStore({name}, {coord}, {FormatPrefix(imageFormats[op.Handle])}vec4(acc));");
            }
            else if (op.Name is InstName.Ald or InstName.Ipa or InstName.Ast && Graphics)
                foreach (var (kind, index, component) in op.Attributes.Select(TranslatorContext.Attribute))
                {
                    string line = op.Name == InstName.Ast ? OutputWrite(kind, index, component) : InputRead(op.Name, kind, index, component);
                    if (line.Length > 0)
                        Line(line);
                }

            if (op.IsDadd)
                Line(gpu.QueryHostSupportsShaderFloat64()
                    ? $"acc = float(double(acc) + double({value ?? "acc"}));"
                    : $"acc = acc + {value ?? "acc"};");
            else if (value != null)
                Line($"acc += {value};");
        }

        if (position && Graphics && state.DepthMode && !gpu.QueryHostSupportsDepthClipControl())
            Line($"{Position}.z = ({Position}.z + {Position}.w) / 2.0;");
        if (_stage == ShaderStage.Vertex && position && gpu.QueryPreviousPosition())
        {
            int location = outputs.Count > 0 ? outputs.Max + 1 : 0;
            Decl($"layout(location = {location}) out vec4 out_attr{location};");
            Line($"out_attr{location} = gl_Position;");
            gpu.ReportPreviousPosition(location, cbufs.Aggregate(0, (mask, c) => mask | 1 << c.Slot));
        }
        if (_stage == ShaderStage.Fragment)
            for (int target = 0; target < 8; target++)
                if ((context.FragmentOutputMap >> (4 * target) & 0xF) != 0)
                {
                    string type = VectorOf(state.FragmentOutputTypes[target]);
                    Decl($"layout(location = {target}) out {type} out_color{target};");
                    Line($"out_color{target} = {type}(acc);");
                }
        if (_stage == ShaderStage.Geometry && !geometryAsCompute)
            Line("EmitVertex();");
        if (geometryAsCompute)
        {
            int stride = 1 + outputs.Count;
            Line($"for (uint v = 0u; v < {context.MaxOutputVertices}u; v++)");
            Line("{");
            Line($"    uint at = (gl_GlobalInvocationID.x * {context.MaxOutputVertices}u + v) * {stride}u;");
            Line("    geometry_out.data[at] = position;");
            foreach (var (n, j) in outputs.Select((n, j) => (n, j)))
                Line($"    geometry_out.data[at + {j + 1}u] = out_attr{n};");
            Line("}");
        }

        var info = new ShaderProgramInfo(_stage, cbufs, sbufs, textures, imageDescriptors, instanceId, fragCoord,
            (byte)clip, _stage == ShaderStage.Fragment ? context.FragmentOutputMap : 0);
        return Compile(info, geometryAsCompute ? "comp" : StageNames[(int)_stage]);
    }

    /// <summary>
    /// A vertex program that reads back what the geometry program, translated as compute, stored:
    /// the position and each written output of vertex gl_VertexIndex.
    /// </summary>
    public ShaderProgram GeneratePassthrough()
    {
        var outputs = context.OutputLocations();
        OutputBuffer(gpu.CreateStorageBufferBinding(context.StorageBuffers().Buffers.Count), true);
        Line($"int at = gl_VertexIndex * {1 + outputs.Count};");
        Line("gl_Position = geometry_out.data[at];");
        foreach (var (n, j) in outputs.Select((n, j) => (n, j)))
        {
            Decl($"layout(location = {n}) out vec4 out_attr{n};");
            Line($"out_attr{n} = geometry_out.data[at + {j + 1}];");
        }
        return Compile(new ShaderProgramInfo(ShaderStage.Vertex, [], [], [], [], false, false, 0, 0), "vert");
    }

    private void OutputBuffer(SetBindingPair b, bool readOnly)
        => Decl($"layout(set = {b.SetIndex}, binding = {b.Binding}, std430) {(readOnly ? "readonly " : "")}buffer geometry_out_block {{ vec4 data[]; }} geometry_out;");

    private ShaderProgram Compile(ShaderProgramInfo info, string stage)
    {
        string glsl = $"#version 450\n{_decl}\nvoid main()\n{{\n    float acc = 0.0;\n{_body}}}\n";
        return new ShaderProgram(info, SpirvCompiler.Compile(glsl, stage, (flags & TranslationFlags.DebugMode) != 0), glsl);
    }

    /// <summary>c[bank][offset]: bank 1 at a literal offset is folded to the value the accessor reads.</summary>
    private string ConstantRead(InstOp op)
    {
        if (op.CBank == 1 && !op.HasRegisterOffset)
            return $"uintBitsToFloat(0x{gpu.ConstantBuffer1Read(op.COffset):X}u)";
        string block = $"{_p}_c{op.CBank}.data";
        return op.HasRegisterOffset
            ? $"{block}[(int(acc) + {op.COffset}) >> 4][((int(acc) + {op.COffset}) >> 2) & 3]"
            : $"{block}[{op.COffset >> 4}].{"xyzw"[(op.COffset >> 2) & 3]}";
    }

    private string InputRead(InstName name, AttributeKind kind, int index, int component) => kind switch
    {
        AttributeKind.Generic when !geometryAsCompute
            => $"acc += float(in_attr{index}{(ArrayedInputs ? "[0]" : "")}[{component}]);",
        AttributeKind.InstanceId when _stage == ShaderStage.Vertex && name == InstName.Ald => "acc += float(gl_InstanceIndex);",
        AttributeKind.Position when _stage == ShaderStage.Fragment && name == InstName.Ipa => $"acc += gl_FragCoord[{component}];",
        _ => "",
    };

    private string OutputWrite(AttributeKind kind, int index, int component) => kind switch
    {
        _ when !WritesOutputs => "",
        AttributeKind.Position => $"{Position}[{component}] = acc;",
        AttributeKind.Generic => $"{Output(index)}[{component}] = acc;",
        AttributeKind.ClipDistance when !geometryAsCompute => _stage == ShaderStage.TessellationControl
            ? $"gl_out[gl_InvocationID].gl_ClipDistance[{index}] = acc;" : $"gl_ClipDistance[{index}] = acc;",
        _ => "",
    };

    /// <summary>A texture read at level 0; buffer, 1D and multisample textures are fetched by texel.</summary>
    private static string Sample(string name, SamplerType type)
    {
        int n = Components(type);
        return (type & SamplerType.Mask) switch
        {
            SamplerType.TextureBuffer => $"texelFetch({name}, int(acc)).x",
            SamplerType.Texture1D => $"texelFetch({name}, {Vector("int", "ivec", n)}, 0).x",
            _ when Dimension(type, true).Contains("MS") => $"texelFetch({name}, {Vector("int", "ivec", n)}, 0).x",
            _ => $"textureLod({name}, {Vector("float", "vec", n)}, 0.0).x",
        };
    }

    private static string Vector(string scalar, string vector, int n) => n == 1 ? $"{scalar}(acc)" : $"{vector}{n}(acc)";

    private static int Components(SamplerType type)
        => ((type & SamplerType.Mask) switch { SamplerType.Texture1D or SamplerType.TextureBuffer => 1, SamplerType.Texture3D or SamplerType.TextureCube => 3, _ => 2 })
            + ((type & SamplerType.Array) != 0 && Dimension(type, true).EndsWith("Array") ? 1 : 0);

    /// <summary>The GLSL sampler or image suffix for a type: 1D, Buffer, 2D, 2DMS, 3D, Cube, with Array.</summary>
    private static string Dimension(SamplerType type, bool sampler)
    {
        string dim = (type & SamplerType.Mask) switch
        {
            SamplerType.Texture1D => "1D",
            SamplerType.TextureBuffer => "Buffer",
            SamplerType.Texture3D => "3D",
            SamplerType.TextureCube when sampler => "Cube",
            _ => (type & SamplerType.Multisample) != 0 && sampler ? "2DMS" : "2D",
        };
        return dim + ((type & SamplerType.Array) != 0 && dim is not ("Buffer" or "3D") ? "Array" : "");
    }

    private static SamplerType TexType(int dimension) => dimension switch
    {
        0 => SamplerType.Texture1D,
        1 => SamplerType.Texture1D | SamplerType.Array,
        3 => SamplerType.Texture2D | SamplerType.Array,
        4 => SamplerType.Texture3D,
        6 => SamplerType.TextureCube,
        7 => SamplerType.TextureCube | SamplerType.Array,
        _ => SamplerType.Texture2D,
    };

    private static SamplerType ImageType(int dimension) => dimension switch
    {
        0 => SamplerType.Texture1D,
        1 => SamplerType.TextureBuffer,
        2 => SamplerType.Texture1D | SamplerType.Array,
        4 => SamplerType.Texture2D | SamplerType.Array,
        5 => SamplerType.Texture3D,
        _ => SamplerType.Texture2D,
    };

    private static string VectorOf(AttributeType type)
        => type switch { AttributeType.Sint => "ivec4", AttributeType.Uint => "uvec4", _ => "vec4" };

    private static string FormatName(TextureFormat format) => format switch
    {
        TextureFormat.R16G16B16A16Float => "rgba16f",
        TextureFormat.R32G32B32A32Float => "rgba32f",
        TextureFormat.R32Float => "r32f",
        TextureFormat.R32Uint => "r32ui",
        TextureFormat.R32Sint => "r32i",
        _ => "rgba8",
    };

    private static string FormatPrefix(TextureFormat format)
        => format switch { TextureFormat.R32Uint => "u", TextureFormat.R32Sint => "i", _ => "" };
}

/// <summary>Compiles GLSL with glslangValidator and drops the member names from the SPIR-V.</summary>
internal static class SpirvCompiler
{
    /// <summary>
    /// The library emits SPIR-V itself, whereas this stub needs glslangValidator on the executable
    /// path. A failed compile throws InvalidOperationException carrying the tool's ERROR lines, or
    /// its trimmed standard error when there are none.
    /// </summary>
    public static byte[] Compile(string glsl, string stage, bool debug)
    {
        var dir = Directory.CreateTempSubdirectory("glsl");
        try
        {
            string source = Path.Combine(dir.FullName, "shader." + stage), spv = Path.Combine(dir.FullName, "shader.spv");
            File.WriteAllText(source, glsl);
            var start = new ProcessStartInfo("glslangValidator") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in (string[])["-V", "-S", stage, .. debug ? new[] { "-g" } : [], "-o", spv, source])
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd().Split('\n');
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("glslangValidator: " + string.Join(" ",
                    output.Where(l => l.StartsWith("ERROR")).DefaultIfEmpty(errors.Result.Trim())));
            return DropMemberNames(File.ReadAllBytes(spv));
        }
        finally
        {
            dir.Delete(true);
        }
    }

    /// <summary>Drops every OpMemberName (opcode 6), so that members are unnamed.</summary>
    private static byte[] DropMemberNames(byte[] spv)
    {
        var words = MemoryMarshal.Cast<byte, uint>(spv);
        var kept = new List<uint>(words[..5].ToArray());
        for (int i = 5; i < words.Length; i += (int)(words[i] >> 16))
            if ((words[i] & 0xFFFF) != 6)
                kept.AddRange(words.Slice(i, (int)(words[i] >> 16)).ToArray());
        return MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(kept)).ToArray();
    }
}
