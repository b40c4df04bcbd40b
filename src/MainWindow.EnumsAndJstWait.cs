using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.Views;

// Explicitly use WPF types where there are conflicts
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ListView = System.Windows.Controls.ListView;
using DataGrid = System.Windows.Controls.DataGrid;
using Panel = System.Windows.Controls.Panel;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    private enum ImportTarget
    {
        Cancel,
        Append,
        NewList
    }

    private enum PaymentWindowOutcome
    {
        Succeeded,
        LinkFailed,
        Closed,
        Cancelled,
        OrderClosed
    }

    /// <summary>
    /// Polls at most 20 times, 3 seconds apart (about a minute plus refresh time), and returns the
    /// refreshed deleted count once it reaches plannedTotal, that is once nothing remains. If it
    /// never does, one more refresh after the loop gives the result.
    /// </summary>
    private async Task<int> WaitForJstCleanupUntilZeroAsync(JstAccount account, int plannedTotal, string stage, int lastDeleted)
    {
        for (int i = 0; i < 20; i++)
        {
            // Checking before the delay stops the loop without waiting out another 3 seconds. With
            // no token source, nothing here can cancel the wait.
            _jstCleanupCts?.Token.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(3), _jstCleanupCts?.Token ?? CancellationToken.None);

            // The refresh returns the deleted count (plannedTotal minus what remains), not the remainder.
            var deleted = await RefreshQuotaProgressAsync(account, plannedTotal, stage);
            if (deleted >= plannedTotal)
                return deleted;
        }

        // Reached only when all 20 polls still left something to delete.
        return await RefreshQuotaProgressAsync(account, plannedTotal, stage);
    }
}
