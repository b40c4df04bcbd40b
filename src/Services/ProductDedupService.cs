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

public partial class ProductDedupService
{
    public static List<Product> Filter(List<Product> existing, List<Product> incoming, out int skipped, string dedupeMode) => throw new NotImplementedException();
    public static List<Product> NormalizeAndDedupe(List<Product> products) => throw new NotImplementedException();
}
