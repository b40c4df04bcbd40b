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

public partial class MergedShipmentHelper
{
    public static List<List<SellerOrderItem>> ChunkOrdersByGroupId(List<SellerOrderItem> orders) => throw new NotImplementedException();
}
