// Stand-in for the translator library (see README.md): the fixed-size arrays its graphics state
// is built from.
using System.Runtime.CompilerServices;

namespace Ryujinx.Common.Memory;

[InlineArray(8)]
public struct Array8<T>
{
    private T _element;
}

[InlineArray(32)]
public struct Array32<T>
{
    private T _element;
}
