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

public partial class AlibabaLoginState
{
    public static AlibabaLoginInfo Read() => throw new NotImplementedException();
    public static bool IsAuthed(List<(string, string)> pairs) => throw new NotImplementedException();
    public static void Save(List<CookieSnap> snaps) => throw new NotImplementedException();
    public static string? LoginNameOf(List<(string, string)> pairs) => throw new NotImplementedException();

    public record CookieSnap(string Name, string Value, string Domain, string Path, DateTime Expires, bool IsHttpOnly, bool IsSecure)
    {
    }
}
