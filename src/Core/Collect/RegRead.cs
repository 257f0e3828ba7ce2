using System;

namespace PCSolver.Core.Collect;

/// <summary>레지스트리 한 칸을 읽을 때 "없음"과 "못 읽음"을 가른다.</summary>
internal static class RegRead
{
    /// <summary>글로 담아 둔 값. 칸이 없으면 null, 숫자로 담겼는데 글로 묻는 것도 없음으로 친다.</summary>
    public static string? Text(ISystemOps ops, string hive, string key, string name)
    {
        var kind = ops.GetRegistryKind(hive, key, name, false);
        if (kind == RegKind.Missing) return null;
        // A value stored as a number counts as absent for a text read instead of throwing.
        if (kind == RegKind.Other && ops.GetRegistryDword(hive, key, name, false) != null) return null;
        var v = kind is RegKind.String or RegKind.ExpandString ? ops.GetRegistryString(hive, key, name, false) : null;
        // A string-kind value that still reads null, or any other unreadable kind, throws.
        return v ?? throw new InvalidOperationException("레지스트리 글 값을 읽지 못함");
    }

    /// <summary>숫자로 담아 둔 값. 없으면 null.</summary>
    public static int? Number(ISystemOps ops, string hive, string key, string name)
    {
        // Null here is ambiguous; the kind lookup below separates a missing value from one that
        // cannot be read.
        var v = ops.GetRegistryDword(hive, key, name, false);
        if (v != null) return v;
        if (ops.GetRegistryKind(hive, key, name, false) == RegKind.Missing) return null;
        throw new InvalidOperationException("레지스트리 숫자 값을 읽지 못함");
    }
}
