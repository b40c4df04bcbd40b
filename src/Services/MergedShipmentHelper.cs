using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

public static class MergedShipmentHelper
{
    /// <summary>The most orders the merchant site takes in one merged delivery.</summary>
    public const int MaxOrdersPerShipment = 10;

    /// <summary>
    /// The batches one submission may carry: orders of one merge group only (the site merges a
    /// delivery only for one receiver and address), at most MaxOrdersPerShipment each, in the
    /// order given.
    /// </summary>
    public static List<List<SellerOrderItem>> ChunkOrdersByGroupId(List<SellerOrderItem> orders) =>
        orders.GroupBy(o => o.MergeGroupId)
            .SelectMany(group => group.Chunk(MaxOrdersPerShipment))
            .Select(batch => batch.ToList())
            .ToList();
}
