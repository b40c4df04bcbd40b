using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// The "88" tracking-number service of the "动销" feature set is not provided: no number is ever
/// acquired and no request is sent. The seller types the tracking number instead.
/// </summary>
public class DanHaoService
{
    public DanHaoService(object? options)
    {
    }

    public Task<DanHaoResult> AcquireNumberAsync(SellerShippingGroup group, CancellationToken ct, Action<string>? log) =>
        Task.FromResult(new DanHaoResult { Message = "该功能未提供" });
}
