/*
 * Backs the main window. The MVVM toolkit generators turn the observable fields into bound
 * properties and the private methods into commands. RunQuery builds an SnmpClient from the current
 * settings and runs each checked OidItem through it in list order. It appends every row to
 * Results, while Status reports progress or failure. Cancel reaches the running query only through
 * the shared _cancellation source. The other commands edit the OID list and its check boxes, or
 * copy, export and clear the accumulated text.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SNMPQueryTool.Avalonia.Services;

namespace SNMPQueryTool.Avalonia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Replaced at the start of each query; Cancel signals whichever source was created last.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    [ObservableProperty] private string _target = "";
    [ObservableProperty] private string _community = "public";
    [ObservableProperty] private int _port = 161;
    [ObservableProperty] private int _timeoutMs = 3000;
    [ObservableProperty] private string _snmpVersion = "V2c";
    [ObservableProperty] private bool _walkTables;
    [ObservableProperty] private OidItem? _selectedOidItem;
    [ObservableProperty] private string _customOid = "";
    [ObservableProperty] private string _status = "Ready";
    [ObservableProperty] private string _results = "";
    [ObservableProperty] private bool _canCancel;

    public string[] SnmpVersions { get; } = ["V1", "V2c"];

    /// <summary>
    /// The first six system scalars start checked; ifNumber and ifTable start unchecked.
    /// </summary>
    public ObservableCollection<OidItem> OidItems { get; } =
    [
        new("sysDescr", "1.3.6.1.2.1.1.1.0", true),
        new("sysObjectID", "1.3.6.1.2.1.1.2.0", true),
        new("sysUpTime", "1.3.6.1.2.1.1.3.0", true),
        new("sysContact", "1.3.6.1.2.1.1.4.0", true),
        new("sysName", "1.3.6.1.2.1.1.5.0", true),
        new("sysLocation", "1.3.6.1.2.1.1.6.0", true),
        new("ifNumber", "1.3.6.1.2.1.2.1.0", false),
        new("ifTable", "1.3.6.1.2.1.2.2", false)
    ];

    /// <summary>
    /// Null outside a classic desktop lifetime.
    /// </summary>
    private static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    [RelayCommand]
    private async Task RunQuery()
    {
        var checkedItems = OidItems.Where(item => item.IsChecked).ToList();
        if (string.IsNullOrWhiteSpace(Target) || checkedItems.Count == 0)
        {
            Status = string.IsNullOrWhiteSpace(Target) ? "Enter a target host" : "Check at least one OID";
            return;
        }
        // "V1" maps to wire version 0, and any other choice maps to 1.
        var client = new SnmpClient(Target, Port, Community, SnmpVersion == "V1" ? 0 : 1, TimeoutMs);
        _cancellation = new CancellationTokenSource();
        CanCancel = true;
        Status = $"Querying {Target}...";
        // Results accumulate across runs, and each run adds a header line before its rows.
        Results += $"{Target}:{Port} {SnmpVersion} at {DateTime.Now}\n";
        var count = 0;
        try
        {
            foreach (var item in checkedItems)
            {
                // OIDs are queried one after another, and each row is shown as soon as it arrives.
                await foreach (var row in client.QueryAsync(item.Oid, WalkTables, _cancellation.Token))
                {
                    Results += $"{row.Oid} = {row.Value}\n";
                    count++;
                }
            }
            Status = $"{count} values received from {Target}";
        }
        catch (Exception ex)
        {
            // The first failure stops the remaining OIDs; rows already appended stay in Results.
            Status = ex is OperationCanceledException ? "Query cancelled" : $"Query failed: {ex.Message}";
        }
        finally
        {
            CanCancel = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _cancellation?.Cancel();

    [RelayCommand]
    private void AddCustomOid()
    {
        var oid = CustomOid.Trim();
        // The OID needs at least two numeric arcs: "1.3" passes, while "1" and "sysName" do not.
        if (!Regex.IsMatch(oid, @"^[0-9]+(\.[0-9]+)+$"))
        {
            Status = "Enter a numeric OID";
            return;
        }
        // The OID doubles as its display name and starts checked.
        OidItems.Add(new(oid, oid, true));
        CustomOid = "";
        Status = $"Added {oid}";
    }

    [RelayCommand]
    private void RemoveCustomOid()
    {
        if (SelectedOidItem is null)
        {
            Status = "Select an OID to remove";
            return;
        }
        // Any item can be removed, the built-in defaults included; the name is read before the
        // item leaves the list.
        Status = $"Removed {SelectedOidItem.Name}";
        OidItems.Remove(SelectedOidItem);
    }

    [RelayCommand]
    private void SelectAll() => SetAllChecked(true);

    [RelayCommand]
    private void SelectNone() => SetAllChecked(false);

    private void SetAllChecked(bool isChecked)
    {
        foreach (var item in OidItems)
        {
            item.IsChecked = isChecked;
        }
        Status = isChecked ? "All OIDs checked" : "All OIDs unchecked";
    }

    [RelayCommand]
    private async Task CopyResults()
    {
        if (Results.Length == 0)
        {
            Status = "Nothing to copy";
            return;
        }
        // Requires a desktop main window with a clipboard.
        await MainWindow!.Clipboard!.SetTextAsync(Results);
        Status = "Results copied to clipboard";
    }

    [RelayCommand]
    private async Task ExportResults()
    {
        if (Results.Length == 0)
        {
            Status = "Nothing to export";
            return;
        }
        var file = await MainWindow!.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions { SuggestedFileName = "snmp-results.txt" });
        // A cancelled picker returns null and leaves Status unchanged.
        if (file is null)
        {
            return;
        }
        // The writer owns the opened stream and closes it when the method ends.
        await using var writer = new StreamWriter(await file.OpenWriteAsync());
        await writer.WriteAsync(Results);
        Status = $"Results exported to {file.Path.LocalPath}";
    }

    [RelayCommand]
    private void ClearResults()
    {
        Results = "";
        Status = "Results cleared";
    }
}
