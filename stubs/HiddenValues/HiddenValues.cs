// Stand-in of the hidden-value lookups of the obfuscated build (its runtime): StringResources, NumericConstants
// and EmbeddedData, with the members the built code calls. The real ones read strings and numbers that the build
// hid in embedded resources that are not in the tree. This stand-in holds no hidden data and decodes nothing:
// every lookup answers the empty value of its type ("" or 0). (ConstantPool and StreamDecoder are called only by
// copies left out of the build, so they have no stand-in.)
// Compiled into Zalbevan/Zalbevan.csproj; the call sites that depend on a hidden value are listed in the README.

using System;

public static class StringResources
{
    public static String GetString(Int32 index) => "";

    public static String Lookup(Int32 index) => "";
}

public static class NumericConstants
{
    public static Int32 azw(Int32 index) => 0;
}

public static class EmbeddedData
{
    public static Int32 GetIntValue(Int32 index) => 0;

    public static Int32 GetInt(Int32 index) => 0;
}
