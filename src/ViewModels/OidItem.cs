/*
 * One selectable OID in the list: a fixed name and OID, and an observable check state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SNMPQueryTool.Avalonia.ViewModels;

public partial class OidItem(string name, string oid, bool isChecked) : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked = isChecked;

    public string Name { get; } = name;

    public string Oid { get; } = oid;
}
