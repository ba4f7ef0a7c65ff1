using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace EdefterGoruntuleyici.Views;

/// <summary>
/// PDF önizleme penceresi: hemen açılır, belge arka planda geçici bir dosyaya
/// üretilir ve hazır olunca WebView2 içinde gösterilir; Kaydet ile kopyalanır.
/// </summary>
public sealed partial class PdfPreviewWindow : Window
{
    private readonly string _suggestedName;
    private string? _pdfPath;
    private bool _closed;

    public PdfPreviewWindow(string title, string suggestedName)
    {
        InitializeComponent();
        Title = "PDF Önizleme — " + title;
        _suggestedName = suggestedName;
        // The browser profile goes to the temp folder instead of beside the executable, which may
        // not be writable and is replaced on update.
        Web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Path.GetTempPath(), "EdefterGoruntuleyici", "webview2")
        };
    }

    /// <summary>Belgeyi arka planda üretir; bitince gösterir, hata olursa iletisini yazar.</summary>
    public async void BeginGenerate(Func<IDocument> build)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "EdefterGoruntuleyici", "pdf-preview");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{Guid.NewGuid():N}.pdf");
            // Both the document build (which may read lazy rows) and the rendering run off the UI
            // thread.
            await Task.Run(() => build().GeneratePdf(path));
            // The window may have been closed while the PDF was being made; its file is then
            // removed at once.
            if (_closed) { File.Delete(path); return; }
            _pdfPath = path;
            // Saving works as soon as the file exists, even if the viewer below fails.
            SaveButton.IsEnabled = true;
            await Web.EnsureCoreWebView2Async();
            if (_closed) return;
            Web.Source = new Uri(path);
            StatusText.Text = "PDF hazır.";
        }
        catch (Exception ex)
        {
            if (!_closed) StatusText.Text = "PDF oluşturulamadı: " + ex.Message;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_pdfPath is null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF Belgesi (*.pdf)|*.pdf",
            FileName = _suggestedName
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.Copy(_pdfPath, dlg.FileName, overwrite: true);
            StatusText.Text = "Kaydedildi: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show("PDF kaydedilemedi: " + ex.Message, "PDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // The viewer holds the file open, so it is disposed before the temp file is removed; a
        // file that is still locked is left for the system's temp cleanup.
        Web.Dispose();
        try { if (_pdfPath != null) File.Delete(_pdfPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        base.OnClosed(e);
    }
}
