using System.Collections.Generic;

namespace Flowcharts.Core.Services;

/// <summary>
/// 静态无状态 helper：判断一个 shape 是否属于「页面上的 foreign shape」，按以下三条规则：
///
///   1) 名字不能恰好等于 helper 形状名；
///   2) 名字不能以 PPT-FC 自己的任一 stamp 前缀开头——归为本 PPT-FC 域；
///   3) 名字不能以已知 sibling 产品 marker 前缀（如 <c>__scc__</c>）开头——归为他方域。
///
/// <para>各处收集 foreign shape 的调用方都委派本 helper，单一判定语义。</para>
/// </summary>
public static class ForeignShapeFilter
{
    /// <summary>
    /// 判断 <paramref name="name"/> 是否对应一个 foreign shape（true = 应纳入障碍物）。
    /// </summary>
    /// <param name="name">shape 名（可为 null / 空——一律判 false）</param>
    /// <param name="fcPrefixes">PPT-FC 自己的 stamp 前缀列表（顺序任意）</param>
    /// <param name="helperShapeName">helper 形状名（精确匹配判定）</param>
    /// <param name="otherProductPrefixes">已知 sibling 产品 marker 前缀 list（如 <c>["__scc__"]</c>）</param>
    public static bool IsForeign(
        string? name,
        IReadOnlyList<string> fcPrefixes,
        string helperShapeName,
        IReadOnlyList<string> otherProductPrefixes)
    {
        // Null or empty names are never foreign, so unnamed shapes are not treated as obstacles.
        if (string.IsNullOrEmpty(name)) return false;

        // (a) helper 自身精确匹配
        if (string.Equals(name, helperShapeName, System.StringComparison.Ordinal)) return false;

        // (b) 任一 FC 自己的 stamp 前缀
        foreach (var prefix in fcPrefixes)
        {
            // Ordinal and case-sensitive, so a prefix that differs only in case does not exclude
            // the shape.
            if (name.StartsWith(prefix, System.StringComparison.Ordinal))
                return false;
        }

        // (c) 任一他方域 sibling 前缀
        foreach (var prefix in otherProductPrefixes)
        {
            if (name.StartsWith(prefix, System.StringComparison.Ordinal))
                return false;
        }

        // A shape is foreign only when none of the three exclusions matched.
        return true;
    }
}
