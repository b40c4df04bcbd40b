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

public partial class SourceLibraryService
{
    public static string FileOf(SourcePlatform platform, string id) => throw new NotImplementedException();
    public static string ActiveId(SourcePlatform platform) => throw new NotImplementedException();
    public static List<SourceListInfo> GetLists(SourcePlatform platform) => throw new NotImplementedException();
    public static SourceListInfo GetActive(SourcePlatform platform) => throw new NotImplementedException();
    public static void SetActive(SourcePlatform platform, string id) => throw new NotImplementedException();
    public static void UpdateCount(SourcePlatform platform, string id, int count) => throw new NotImplementedException();
    public static string SuggestName(SourcePlatform platform, string? hint) => throw new NotImplementedException();
    public static SourceListInfo Create(SourcePlatform platform, string name) => throw new NotImplementedException();
    public static bool Rename(SourcePlatform platform, string id, string name) => throw new NotImplementedException();
    public static bool Delete(SourcePlatform platform, string id) => throw new NotImplementedException();
}
