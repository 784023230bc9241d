using System;
using System.Collections.Generic;

namespace Flowcharts.Core.Services;

/// <summary>
/// 图标选中集合的清洗：把带图标前缀的 member name（如 <c>__fci__id001|text</c>）拦截下来，
/// 反向识别 parent id 集合并从选中集合中剔除这些图标 member，避免它们被当成普通 shape 同步。
/// <para>
/// 静态无状态 helper，通过 <see cref="Compute"/> 返回值对象把「滤出哪些 raw name」「parent id 是哪几个」
/// 「是否处于图标子集编辑模式」一次性打包，调用方据此决定要不要重写选中缓存。
/// </para>
/// </summary>
public static class IconSelectionSanitizer
{
    /// <summary>
    /// 把原始选中 name 集合拆成「真实 shape 集」+「parent id 反推集」。
    /// </summary>
    /// <param name="rawSelectedNames">原始 member name 集合（允许 <c>null</c>）。</param>
    /// <param name="iconPrefix">图标 member name 前缀（约定前缀符 <c>__fci__</c>）。</param>
    /// <returns>清洗决策。空 / null 输入或不含图标前缀时返回 <c>IconSanitizeDecision.None</c>。</returns>
    public static IconSanitizeDecision Compute(IReadOnlyList<string>? rawSelectedNames, string iconPrefix)
    {
        // Empty input or an empty prefix cannot mark icon members, so nothing is filtered.
        if (rawSelectedNames == null || rawSelectedNames.Count == 0 || string.IsNullOrEmpty(iconPrefix))
            return IconSanitizeDecision.None;

        List<string>? realNames = null;
        List<string>? parentIds = null;
        var isSubsetMode = false;

        foreach (var name in rawSelectedNames)
        {
            if (string.IsNullOrEmpty(name))
                continue;

            if (name.StartsWith(iconPrefix, StringComparison.Ordinal))
            {
                // One icon member is enough to enter subset mode, even if its parent id cannot be
                // parsed.
                isSubsetMode = true;
                var parentId = ParseParentId(name, iconPrefix);
                if (parentId.Length > 0)
                {
                    parentIds ??= new List<string>();
                    // Parent ids are deduplicated and keep the order in which they were first
                    // seen.
                    if (!parentIds.Contains(parentId)) parentIds.Add(parentId);
                }
                continue;
            }

            realNames ??= new List<string>();
            // Real names keep their original order; duplicates are not removed.
            realNames.Add(name);
        }

        // Without icon members the caller keeps its selection untouched.
        if (!isSubsetMode)
            return IconSanitizeDecision.None;

        // When only icons were selected, the filtered list is empty, not null.
        IReadOnlyList<string> filtered = realNames ?? (IReadOnlyList<string>)Array.Empty<string>();
        IReadOnlyList<string> parentIdsOut = parentIds ?? (IReadOnlyList<string>)Array.Empty<string>();
        return new IconSanitizeDecision(true, filtered, parentIdsOut);
    }

    /// <summary>
    /// 从单条 member name 反推 parent id。约定格式：<c>{iconPrefix}{parentId}|{...}</c>，故首段 <c>|</c> 之前即 parentId。
    /// 不满足格式（无 <c>|</c>、parentId 为空）时返回 <see cref="string.Empty"/>。
    /// </summary>
    private static string ParseParentId(string iconName, string iconPrefix)
    {
        var body = iconName[iconPrefix.Length..];
        var sepIdx = body.IndexOf('|');
        // A missing '|' or one right after the prefix means no parent id, e.g. "__fci__|x" yields
        // empty.
        if (sepIdx <= 0) return string.Empty;
        return body[..sepIdx];
    }
}
