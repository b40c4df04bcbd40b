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

public partial class AuthService
{
    public AuthSession? CurrentSession { get; set; }
    public AuthSession? LoadSession() => throw new NotImplementedException();
    public void Logout() => throw new NotImplementedException();
    public Task<AuthResult> LoginAsync(string username, string password) => throw new NotImplementedException();
    public Task<AuthResult> RegisterAsync(string username, string password, string activationCode, string email) => throw new NotImplementedException();
    public Task<AuthResult> ValidateCachedSessionAsync() => throw new NotImplementedException();
}
