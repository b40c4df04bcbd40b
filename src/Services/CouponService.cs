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

public partial class CouponService
{
    public Task<CouponCreateResult> CreateCouponAsync(Shop shop, CouponCreateOptions options) => throw new NotImplementedException();
    public Task<CouponCreateResult> EndCouponAsync(Shop shop, string couponId) => throw new NotImplementedException();
    public Task<(List<CouponItem> coupons, int total, string message)> QueryCouponsAsync(Shop shop, string keyword, int pageSize, int page, bool activeOnly) => throw new NotImplementedException();
}
