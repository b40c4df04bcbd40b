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

public partial class Alibaba1688AddressClient
{
    public Task<AddressResult> EnsureDefaultAddressAsync(Receiver receiver) => throw new NotImplementedException();

    public partial class Receiver
    {
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Ext { get; set; } = "";
        public string Province { get; set; } = "";
        public string City { get; set; } = "";
        public string District { get; set; } = "";
        public string Detail { get; set; } = "";
    }
}
