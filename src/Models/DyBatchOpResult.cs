/*
 * Collects the outcome of one batch action: IDs that succeeded go into a list, and failures go
 * into a map from product ID to reason. A flag records an early stop, and both counts are read
 * live from the two collections.
 */
using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>千川批量动作聚合结果（成功 ID 列表 + 按货品 ID 归因的失败原因）</summary>
public sealed class DyBatchOpResult
{
    public List<string> SuccessIds { get; } = new();
    /// <summary>
    /// Keyed by product ID, so each product holds at most one reason and FailCount counts distinct
    /// products.
    /// </summary>
    public Dictionary<string, string> Failures { get; } = new();
    /// <summary>遇到需二次验证等风控，已提前中断剩余批次</summary>
    public bool RiskBlocked { get; set; }
    public int SuccessCount => SuccessIds.Count;
    public int FailCount => Failures.Count;
    public string Message { get; set; } = "";
}
