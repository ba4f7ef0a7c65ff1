using System.Xml.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace EdefterGoruntuleyici.ViewModels;

/// <summary>XML görüntüleyici: seçilen dosyayı girintili metin olarak gösterir.</summary>
public partial class XmlGoruntuleViewModel : ObservableObject
{
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _content = "";

    [RelayCommand]
    private void OpenFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "XML dosyası seçin",
            Filter = "XML dosyaları (*.xml)|*.xml|Tüm dosyalar (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        FilePath = dlg.FileName;
        try
        {
            Content = XDocument.Load(dlg.FileName).ToString();
        }
        catch (Exception ex)
        {
            // A file that is not XML (or cannot be read) shows the reader's message instead.
            Content = ex.Message;
        }
    }
}
