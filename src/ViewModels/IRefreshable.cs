namespace EdefterGoruntuleyici.ViewModels;

/// <summary>Kendi içeriğini yeniden yükleyebilir bir sekme sözleşmesi.</summary>
public interface IRefreshable
{
    /// <summary>İçeriği yeniden yükler.</summary>
    void Refresh();
}
