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

public partial class DouyinLiveProductService
{
    public Task<HashSet<string>> GetLiveTitlesAsync(string cookiePath, bool forceRefresh) => throw new NotImplementedException();
    public static bool IsTitleLive(string title, HashSet<string> liveTitles) => throw new NotImplementedException();
}
