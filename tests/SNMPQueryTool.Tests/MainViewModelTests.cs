/*
 * Drives MainViewModel commands against a real snmpd on loopback port 1161. SnmpdFixture starts it
 * once for the class, reading snmpd.conf from the test output directory. xUnit builds a fresh view
 * model per test, so each test starts from the default OID list. Other tests check input rules,
 * the timeout and cancel paths, and list editing without using the network.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SNMPQueryTool.Avalonia.ViewModels;
using Xunit;

namespace SNMPQueryTool.Tests;

public class MainViewModelTests : IClassFixture<SnmpdFixture>
{
    private readonly MainViewModel _viewModel = new() { Target = "127.0.0.1", Port = 1161 };

    [Fact]
    public async Task RunQueryGetsCheckedOids()
    {
        await _viewModel.RunQueryCommand.ExecuteAsync(null);
        Assert.Contains("1.3.6.1.2.1.1.5.0 = STRING: agent-one", _viewModel.Results);
        // The six default system OIDs are checked, giving six values.
        Assert.Equal("6 values received from 127.0.0.1", _viewModel.Status);
    }

    [Theory]
    [InlineData("V1")]
    [InlineData("V2c")]
    public async Task WalkTablesListsTheRowsOfTheTableOnly(string version)
    {
        _viewModel.SnmpVersion = version;
        _viewModel.WalkTables = true;
        _viewModel.SelectNoneCommand.Execute(null);
        // Index 7 is ifTable, whose GET reply is Missing, so the walk runs.
        _viewModel.OidItems[7].IsChecked = true;
        await _viewModel.RunQueryCommand.ExecuteAsync(null);
        // The first line is the run header, so it is skipped.
        var lines = _viewModel.Results.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1..];
        Assert.Contains("1.3.6.1.2.1.2.2.1.2.1 = STRING: lo", lines);
        Assert.All(lines, line => Assert.StartsWith("1.3.6.1.2.1.2.2.1.", line));
    }

    [Fact]
    public async Task RunQueryWithoutTargetSendsNothing()
    {
        _viewModel.Target = "";
        await _viewModel.RunQueryCommand.ExecuteAsync(null);
        Assert.Equal(("Enter a target host", ""), (_viewModel.Status, _viewModel.Results));
    }

    [Fact]
    public async Task SilentAgentTimesOutAndCancelStopsAtOnce()
    {
        // A bound socket on a free port that never answers.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _viewModel.Port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        _viewModel.TimeoutMs = 300;
        await _viewModel.RunQueryCommand.ExecuteAsync(null);
        // 300 ms passes with no reply, so the TimeoutException from RequestAsync reaches Status.
        Assert.StartsWith("Query failed: No reply", _viewModel.Status);

        _viewModel.TimeoutMs = 30000;
        // Not awaited: RunQuery runs synchronously up to its first pending await, so _cancellation
        // exists by the time Cancel runs.
        var query = _viewModel.RunQueryCommand.ExecuteAsync(null);
        _viewModel.CancelCommand.Execute(null);
        await query;
        Assert.Equal(("Query cancelled", false), (_viewModel.Status, _viewModel.CanCancel));
    }

    [Fact]
    public void AddAppendsCheckedNumericOidOnly()
    {
        _viewModel.CustomOid = " 1.3.6.1.2.1.1.7.0 ";
        _viewModel.AddCustomOidCommand.Execute(null);
        _viewModel.CustomOid = "sysName";
        _viewModel.AddCustomOidCommand.Execute(null);
        // The trimmed OID is accepted and sysName is rejected, so there are nine items, with the
        // new one at index 8.
        var added = _viewModel.OidItems[8];
        Assert.Equal(("1.3.6.1.2.1.1.7.0", true, 9), (added.Oid, added.IsChecked, _viewModel.OidItems.Count));
    }

    [Fact]
    public void RemoveTakesTheSelectedOid()
    {
        _viewModel.SelectedOidItem = _viewModel.OidItems[0];
        _viewModel.RemoveCustomOidCommand.Execute(null);
        // Removing index 0 shifts sysObjectID to the front.
        Assert.Equal("sysObjectID", _viewModel.OidItems[0].Name);
    }

    [Fact]
    public void SelectAllAndSelectNoneSetEveryCheckBox()
    {
        _viewModel.SelectAllCommand.Execute(null);
        Assert.All(_viewModel.OidItems, item => Assert.True(item.IsChecked));
        _viewModel.SelectNoneCommand.Execute(null);
        Assert.All(_viewModel.OidItems, item => Assert.False(item.IsChecked));
    }

    [Fact]
    public void ClearEmptiesResults()
    {
        _viewModel.Results = "1.3.6.1.2.1.1.5.0 = STRING: agent-one";
        _viewModel.ClearResultsCommand.Execute(null);
        Assert.Equal("", _viewModel.Results);
    }
}

public sealed class SnmpdFixture : IDisposable
{
    private readonly Process _snmpd = Process.Start("snmpd",
        $"-f -C -c {AppContext.BaseDirectory}snmpd.conf -Lf /dev/null udp:127.0.0.1:1161");

    /// <summary>
    /// Polls active UDP listeners for port 1161 for up to 10 seconds; the result is not checked.
    /// </summary>
    public SnmpdFixture() => SpinWait.SpinUntil(() =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(endPoint => endPoint.Port == 1161), 10000);

    /// <summary>
    /// Stops the snmpd process started for the fixture.
    /// </summary>
    public void Dispose() => _snmpd.Kill();
}
