using Velopack;

namespace EdefterGoruntuleyici;

/// <summary>
/// Giriş noktası: Velopack kurulum/güncelleme kancaları WPF başlamadan önce
/// çalışmalıdır, bu yüzden Main elle yazılmıştır.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack may handle an install/update hook here and exit the process before any window
        // is made.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
