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

public partial class UserDataService
{
    public static UserDataContext Current { get; set; }
    public static void Configure(AuthSession? session) => throw new NotImplementedException();
    public static void ClearCurrent() => throw new NotImplementedException();
    public static void ResetProfileStorage(string webViewDataDir) => throw new NotImplementedException();
}
