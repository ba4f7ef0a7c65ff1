/*
 * Shows the account tree from _main.Query, reloading whenever the closing toggle changes or
 * Refresh is called, and opens the selected node's subsidiary ledger through _main.ShowMuavin.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Hesap planı ağacı: ana hesaplar ve altlarındaki alt hesaplar.</summary>
public partial class HesapPlaniViewModel : ObservableObject, IRefreshable
{
    private readonly MainViewModel _main;

    [ObservableProperty] private bool _includeClosing;
    [ObservableProperty] private AccountNode? _selectedNode;

    public ObservableCollection<AccountNode> Nodes { get; } = new();

    public HesapPlaniViewModel(MainViewModel main) => _main = main;

    partial void OnIncludeClosingChanged(bool value) => Load();

    public void Refresh() => Load();

    private void Load()
    {
        if (!_main.Db.IsOpen) return;
        // With a closed database the previous tree stays in place, because the clear only happens
        // after the check.
        Nodes.Clear();
        foreach (var n in _main.Query.GetAccountTree(IncludeClosing)) Nodes.Add(n);
    }

    [RelayCommand]
    private void OpenMuavin()
    {
        if (SelectedNode != null && !string.IsNullOrWhiteSpace(SelectedNode.Code))
            _main.ShowMuavin(SelectedNode.Code);
    }
}
