/*
 * Helpers the test classes share. Tool finds the repository root and build configuration from the
 * test assembly's folder. It runs the built programs under dotnet and the SPIR-V command-line
 * tools as child processes, returning exit code, stdout and stderr. Guest assembles guest programs
 * byte by byte: a 0x50-byte header, then 64-bit instruction words with a scheduling word before
 * each group of three. Each word has fixed opcode bits in its top 16 bits and operands shifted
 * into their fields.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Runs the built programs and the SPIR-V tools as a user would, as processes.</summary>
internal static class Tool
{
    public static readonly string Root = FindRoot();

    // tests/bin/<configuration>/net10.0/: the programs are built beside it with the same configuration.
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// Walks up from the test binary folder until a folder holding ShaderTools.slnx is found. Every
    /// program path is built from that folder.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ShaderTools.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// folder is the project directory under Root and name is the assembly, giving
    /// Root/folder/bin/&lt;configuration&gt;/net10.0/name.dll.
    /// </summary>
    public static (int Code, string Out, string Err) Program(string folder, string name, string[] args,
        string? stdin = null, Dictionary<string, string>? env = null)
        => Run("dotnet", [Path.Combine(Root, folder, "bin", Configuration, "net10.0", name + ".dll"), .. args], stdin, env);

    public static (int Code, string Out, string Err) Run(string file, string[] args, string? stdin = null,
        Dictionary<string, string>? env = null)
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each argument unsplit, so paths and JSON containing spaces reach the
        // child intact.
        foreach (var a in args)
            start.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? [])
            start.Environment[k] = v;
        // Both output streams are read asynchronously before stdin is written. That way a child
        // that fills a pipe buffer cannot block while this process waits on it.
        using var p = Process.Start(start)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(stdin ?? "");
        // Closing stdin gives the child end of input, which lets the line-reading modes finish.
        // Without a stdin argument an empty input is sent.
        p.StandardInput.Close();
        p.WaitForExit();
        return (p.ExitCode, output.Result, err.Result);
    }

    /// <summary>
    /// Each call makes a new uniquely named folder under the system temp path, and nothing removes
    /// it.
    /// </summary>
    public static string TempDir()
        => Directory.CreateTempSubdirectory("shadertools").FullName;

    public static JsonObject Json(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    /// <summary>spirv-val accepts the module.</summary>
    public static bool Valid(string spv) => Run("spirv-val", [spv]).Code == 0;

    public static string Disassemble(string spv) => Run("spirv-dis", [spv]).Out;

    /// <summary>
    /// Argument buffers make spirv-cross place resources in spvDescriptorSet0, the name the MSL
    /// assertions look for.
    /// </summary>
    public static string Msl(string spv)
        => Run("spirv-cross", ["--msl", "--msl-version", "20300", "--msl-argument-buffers", spv]).Out;
}

/// <summary>Builds guest code: the 0x50-byte header and instruction words (encodings in ../shared/standin.md).</summary>
internal static class Guest
{
    /// <summary>
    /// Register number 255, written into unused register fields by the builders below.
    /// </summary>
    public const ulong RZ = 255;
    public const ulong Exit = 0xE300UL << 48 | 7 << 16;

    /// <summary>
    /// The header is twenty words, 80 = 0x50 bytes. The type goes into word 0 from bit 10,
    /// maxOutputVertices into word 4 and the fragment-output mask into word 18; every other word is
    /// zero.
    /// </summary>
    public static byte[] Header(int type, int maxOutputVertices = 0, uint fragmentOutputs = 0)
    {
        var w = new uint[20];
        w[0] = (uint)type << 10;
        w[4] = (uint)maxOutputVertices;
        w[18] = fragmentOutputs;
        return [.. w.SelectMany(BitConverter.GetBytes)];
    }

    /// <summary>The ops, with a scheduling word before every three of them.</summary>
    public static byte[] Code(params ulong[] ops)
    {
        // Op i is preceded by i / 3 + 1 scheduling words, so it lands at byte 8 × (i + i / 3 + 1).
        // For example the fourth op (i = 3) sits at 0x28, as the Disasm test shows.
        var words = new List<ulong>();
        for (int i = 0; i < ops.Length; i++)
        {
            if (i % 3 == 0)
                words.Add(0x001F8000FC0007E0);
            words.Add(ops[i]);
        }
        return [.. words.SelectMany(BitConverter.GetBytes)];
    }

    public static byte[] Program(int type, params ulong[] ops) => [.. Header(type), .. Code(ops)];

    /// <summary>
    /// Worked example: Ldc(2, 0x110, rd: 8) puts 0xEF90 at bit 48, 2 at bit 36, 0x110 at bit 20,
    /// 255 at bit 8 and 8 at bit 0, giving ef9000201100ff08.
    /// </summary>
    public static ulong Ldc(ulong bank, ulong offset, ulong ra = RZ, ulong rd = 1)
        => 0xEF90UL << 48 | bank << 36 | offset << 20 | ra << 8 | rd;
    public static ulong Ldg(ulong ra, ulong offset, ulong rd = 4) => 0xEED0UL << 48 | offset << 20 | ra << 8 | rd;
    public static ulong Stg(ulong ra, ulong offset) => 0xEED8UL << 48 | offset << 20 | ra << 8;
    public static ulong Tex(ulong handle, ulong dimension = 2) => 0xC038UL << 48 | handle << 36 | dimension << 28 | RZ << 8 | 2;
    public static ulong Texs(ulong handle) => 0xD800UL << 48 | handle << 36 | RZ << 8 | 2;
    public static ulong Suld(ulong handle, ulong dimension = 3) => 0xEB00UL << 48 | handle << 36 | dimension << 33 | RZ << 8 | 5;
    public static ulong Sust(ulong handle, ulong dimension = 3) => 0xEB20UL << 48 | handle << 36 | dimension << 33 | RZ << 8;
    /// <summary>
    /// The word count is stored minus one at bit 47, so Ast(0x70, 4) sets 3 &lt;&lt; 47.
    /// </summary>
    public static ulong Ald(ulong address, ulong words = 1) => 0xEFD8UL << 48 | (words - 1) << 47 | address << 20 | RZ << 8 | 3;
    public static ulong Ast(ulong address, ulong words = 1) => 0xEFF0UL << 48 | (words - 1) << 47 | address << 20 | RZ << 8;
    public static ulong Ipa(ulong address) => 0xE000UL << 48 | address << 30 | RZ << 8 | 3;
    /// <summary>
    /// The constant offset is stored as a word index. FaddC(3, 0x24) puts 9 at bit 20 and bank 3 at
    /// bit 34, giving 4c58000c0090ff06; an offset that is not a multiple of 4 loses its low bits.
    /// </summary>
    public static ulong FaddC(ulong bank, ulong offset) => 0x4C58UL << 48 | bank << 34 | offset / 4 << 20 | RZ << 8 | 6;
    public static ulong DaddC(ulong bank, ulong offset) => 0x4C70UL << 48 | bank << 34 | offset / 4 << 20 | RZ << 8 | 6;
}
