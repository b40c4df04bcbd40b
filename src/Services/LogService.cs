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

public partial class LogService
{
    public static LogService Instance { get; set; }
    public ObservableCollection<LogEntry> Logs { get; set; } = new();
    public event Action<LogEntry>? LogAdded;
    public void Info(string message) => throw new NotImplementedException();
    public void Success(string message) => throw new NotImplementedException();
    public void Warning(string message) => throw new NotImplementedException();
    public void Error(string message) => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
    public string GetLogDir() => throw new NotImplementedException();
    public void Log(string message) => throw new NotImplementedException();
    public string BuildText(IEnumerable<LogEntry>? entries, bool errorsOnly) => throw new NotImplementedException();
}
