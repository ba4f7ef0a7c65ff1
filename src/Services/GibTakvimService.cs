using System.Net.Http;
using System.Text.Json;
using EdefterGoruntuleyici.Models;

namespace EdefterGoruntuleyici.Services;

/// <summary>
/// GİB vergi takviminden berat son günlerini çeker (ayarlardaki GibTakvimUrl): bir JSON dizisi,
/// her öğesi month, geciciVergi, gelirVergisi, deadline.
/// </summary>
public static class GibTakvimService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Takvim kayıtları, Kaynak "GİB takvimi" ile; başarısız istek ya da bozuk yanıt hata fırlatır.</summary>
    public static async Task<List<GibBeratKaydi>> FetchAsync()
    {
        using var response = await Http.GetAsync(AppSettings.Load().GibTakvimUrl);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        var list = await JsonSerializer.DeserializeAsync<List<GibBeratKaydi?>>(stream, DeadlineService.Json) ?? new();
        // Null array items are dropped; whatever source the response names, these came from GİB.
        var records = list.OfType<GibBeratKaydi>().ToList();
        foreach (var r in records) r.Kaynak = "GİB takvimi";
        return records;
    }
}
