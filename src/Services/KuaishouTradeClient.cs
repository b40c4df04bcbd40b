using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Cart bookkeeping of the "动销" feature set, which is not provided: nothing is remembered.
/// </summary>
public static class KuaishouTradeClient
{
    public static IEnumerable<long> CollectCartItemIds(JToken? data) => Enumerable.Empty<long>();

    public static void RememberCartItem(long cartItemId, long itemId, long skuId, int quantity, string buyerScope)
    {
    }

    public static List<long> LoadRememberedCartItems(string buyerScope) => new();
}
