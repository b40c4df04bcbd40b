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

public partial class JstProductParser
{
    public static List<Product> LoadFromFiles(string[] files, IProgress<(int done, int total)>? progress) => throw new NotImplementedException();
    public static List<Product> LoadFromFolder(string folder, IProgress<(int done, int total)>? progress) => throw new NotImplementedException();
}
