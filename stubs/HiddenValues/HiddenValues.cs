// Stand-in of the hidden-value lookups of the obfuscated build (its runtime): StringResources, NumericConstants,
// ConstantPool, EmbeddedData and StreamDecoder. The real ones read strings and numbers that the build hid in
// embedded resources that are not in the tree. This stand-in holds no hidden data and decodes nothing: every
// lookup answers the empty value of its type ("" or 0), and StreamDecoder hands back what it is given, undecoded.
// Compiled into Zalbevan/Zalbevan.csproj; the call sites that depend on a hidden value are listed in the README.

using System;
using System.IO;

public static class StringResources
{
    public static String GetString(Int32 index) => "";

    public static String GetString2(Int32 index) => "";

    public static String Lookup(Int32 index) => "";
}

public static class NumericConstants
{
    public static Int32 azw(Int32 index) => 0;

    public static Double azz(Int32 index) => 0;

    public static Int32 GetValue(Int32 index) => 0;
}

public static class ConstantPool
{
    public static Int32 GetInt(Int32 index) => 0;
}

public static class EmbeddedData
{
    public static Int32 GetIntValue(Int32 index) => 0;

    public static Int32 GetInt(Int32 index) => 0;
}

public static class StreamDecoder
{
    /// <summary>Decodes nothing: the stream comes back as it is.</summary>
    public static Stream Decode(Stream stream) => stream;
}
