using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Services;

public partial class KuaishouTradeClient
{
    public static IEnumerable<long> CollectCartItemIds(JToken? data) => throw new NotImplementedException();
    public static void RememberCartItem(long cartItemId, long itemId, long skuId, int quantity, string buyerScope) => throw new NotImplementedException();
    public static List<long> LoadRememberedCartItems(string buyerScope) => throw new NotImplementedException();
}
