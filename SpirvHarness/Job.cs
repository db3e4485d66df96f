/*
 * Holds the input of one translation job, namely its code and control paths, stage count and
 * optional reflection path, along with the mutable Result filled for it, whose stage and status
 * start as "?".
 */
using System.Text.Json;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.Translation;

namespace SpirvHarness;

internal sealed record Job(
    string Hash,
    string Group,
    string CodePath,
    string CtrlPath,
    int Stages,
    string GlslcPath = null); // reflection blob

internal sealed class Result
{
    public string Hash;
    public string Group;
    public string Stage = "?";
    public int Stages;
    public int SpvBytes;
    public double Ms;
    public string Status = "?";
    public string Error = "";
    public string ValError = "";
    public string Stack = "";
    public List<string> Messages = new();
    public string Resources = "";
    public string Queries = "";
    public string Reflection = "";
    public List<string> Unsupported = new();
}
