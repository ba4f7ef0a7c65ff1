/*
 * Checks the berat side of the program: deadline rules and extensions, the saved calendar merged
 * from GİB records, each month's deadline status, fetching the calendar over HTTP, and verifying
 * the signature of an imported berat. Several tests share state kept outside the test: the
 * calendar file, the saved extensions and the app settings. So MergeGib, SaveUzatmalar and
 * SetTakvimUrl calls here change what later Load, Hesapla and FetchAsync calls read.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EdefterGoruntuleyici.Models;
using EdefterGoruntuleyici.Services;

namespace EdefterGoruntuleyici.Tests;

public class BeratTests
{
    /// <summary>
    /// Fixture name, copied from the Data folder of the test output; its 202401 and -YB- parts are
    /// what the Berat row is later matched on, month 202401 and type Y.
    /// </summary>
    private const string BeratName = "GIB-1234567890-202401-YB-000001.xml";

    private static DateTime D(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The source defaults to the value FetchAsync stamps on every record, so records built without
    /// a source look like fetched ones.
    /// </summary>
    private static GibBeratKaydi Kayit(string month, bool gecici, bool gelir, string deadline, string kaynak = "GİB takvimi") =>
        new() { Month = month, GeciciVergi = gecici, GelirVergisi = gelir, Deadline = deadline, Kaynak = kaynak };

    /// <summary>
    /// Each row gives a month, preference and taxpayer class with the date the rule must give. A
    /// monthly 202401 with the last argument true is due 2024-04-30, a monthly 202411 with false is
    /// due 2025-02-28, and the year-end 202412 under the other preference is due 2025-04-30.
    /// </summary>
    [Theory]
    [InlineData("202401", BeratTercihi.Aylik, true, "2024-04-30")]
    [InlineData("202411", BeratTercihi.Aylik, false, "2025-02-28")]
    [InlineData("202402", BeratTercihi.GeciciVergi, true, "2024-05-17")]
    [InlineData("202409", BeratTercihi.GeciciVergi, false, "2024-11-17")]
    [InlineData("202412", BeratTercihi.GeciciVergi, true, "2025-04-30")]
    [InlineData("202410", BeratTercihi.GeciciVergi, false, "2025-03-31")]
    public void BaseDeadline_FollowsVuk509(string month, BeratTercihi tercih, bool kurumlar, string expected) =>
        Assert.Equal(D(expected), DeadlineService.GetBaseDeadline(month, tercih, kurumlar));

    [Fact]
    public void Extensions_MoveOnlyTheirDateAndPeriods()
    {
        // Two extensions share the 2024-05-17 date but name different periods, written in mixed
        // forms with or without a dash and separated by comma, semicolon or space; the third, from
        // 2024-04-30, has no period list.
        var uzatmalar = new List<UzatmaKaydi>
        {
            new() { AsilTarih = "2024-05-17", UzatilanTarih = "2024-05-31", Donemler = "2024-01, 202402;2024-03" },
            new() { AsilTarih = "2024-05-17", UzatilanTarih = "2024-06-14", Donemler = "2023-01 2023-02" },
            new() { AsilTarih = "2024-04-30", UzatilanTarih = "2024-05-06" },
        };
        // Named periods: the later extension is for other periods and is skipped.
        Assert.Equal(D("2024-05-31"), DeadlineService.ApplyExtensions(D("2024-05-17"), uzatmalar, "202402"));
        // A blank period list applies to every month whose deadline is its date.
        Assert.Equal(D("2024-05-06"), DeadlineService.ApplyExtensions(D("2024-04-30"), uzatmalar, "202401"));
        // No extension for the date, or none naming the month.
        Assert.Equal(D("2024-08-17"), DeadlineService.ApplyExtensions(D("2024-08-17"), uzatmalar, "202405"));
        // 202404 has the 2024-05-17 deadline, but neither extension from that date lists it, so
        // the date stays.
        Assert.Equal(D("2024-05-17"), DeadlineService.ApplyExtensions(D("2024-05-17"), uzatmalar, "202404"));
    }

    [Fact]
    public void Takvim_MergesGibRecordsAndLoadsWithExtensions()
    {
        // Removes the saved calendar so that Load starts from nothing and the first assert can
        // expect an empty list.
        File.Delete(BeratTakvimi.FilePath);
        Assert.Empty(BeratTakvimi.Load([]));

        var current = BeratTakvimi.MergeGib([],
            [Kayit("202401", true, false, "2024-05-17", "Elle"), Kayit("202402", true, false, "2024-05-17", "Elle")]);
        // The fetched 202401 record without income tax replaces the hand-made one, the hand-made
        // 202402 stays, and the 202401 record with income tax is new, which gives three.
        var merged = BeratTakvimi.MergeGib(current,
            [Kayit("202401", true, false, "2024-05-20"), Kayit("202401", true, true, "2024-05-17")]);
        Assert.Equal(3, merged.Count);

        // Load reads the merged calendar back and applies the extensions it is given; this one
        // moves 2024-05-17 to 2024-05-27 only for period 2024-02, written with a dash although the
        // month is stored as 202402.
        DeadlineService.SaveUzatmalar([new() { AsilTarih = "2024-05-17", UzatilanTarih = "2024-05-27", Donemler = "2024-02" }]);
        var loaded = BeratTakvimi.Load(DeadlineService.LoadUzatmalar())
            .ToDictionary(r => (r.Month, r.GelirVergisi), r => (r.Deadline, r.Kaynak));
        Assert.Equal(("2024-05-20", "GİB takvimi"), loaded[("202401", false)]);   // replaced
        Assert.Equal(("2024-05-27", "Elle"), loaded[("202402", false)]);          // kept, extended
        Assert.Equal(("2024-05-17", "GİB takvimi"), loaded[("202401", true)]);    // added; not a named period
    }

    [Fact]
    public void BeratDurum_AgreesWithTheCalendarElseTheRule()
    {
        // The returned list is dropped, because Hesapla below relies on the calendar this call
        // stores; it starts from an empty current list, so records from other tests do not carry
        // over.
        BeratTakvimi.MergeGib([],
        [
            Kayit("202401", true, false, "2024-05-20"),
            Kayit("202401", true, false, "2024-05-22", "Elle"),   // latest of a month wins
            Kayit("202401", false, false, "2024-05-02"),          // other preference
            Kayit("202401", true, true, "2024-05-21"),            // other taxpayer class
            Kayit("202402", true, false, "bozuk"),                // unparseable: the rule applies
        ]);
        // A blank period list, so the extension applies to any month whose deadline is 2024-05-17.
        List<UzatmaKaydi> uzatmalar = [new() { AsilTarih = "2024-05-17", UzatilanTarih = "2024-05-24" }];

        // The duplicate 202401 collapses and the dashed 2024-04 is expected to be left out,
        // leaving three keys. For 202402 the unreadable deadline, and for 202403 the missing
        // record, fall back to the rule's 2024-05-17, which the extension moves to 2024-05-24.
        var durum = BeratDurumService.Hesapla(["202401", "202401", "202402", "202403", "2024-04"], true, true, uzatmalar);

        Assert.Equal(new[] { "202401", "202402", "202403" }, durum.Keys.Order());
        Assert.Equal(D("2024-05-22"), durum["202401"].Effective);
        Assert.Equal(D("2024-05-24"), durum["202402"].Effective);
        Assert.Equal(D("2024-05-24"), durum["202403"].Effective);
        // Signed at 23:59 on the 22nd is still on time; signed on the 26th against a deadline of
        // the 24th is two days late; an empty signing time reads as missing.
        Assert.Equal(("Zamanında", "ok"), BeratDurumService.Degerlendir("2024-05-22T23:59:00+03:00", durum["202401"].Effective));
        Assert.Equal(("GEÇ (2 gün)", "late"), BeratDurumService.Degerlendir("2024-05-26T08:00:00+03:00", durum["202402"].Effective));
        Assert.Equal("missing", BeratDurumService.Degerlendir("", durum["202403"].Effective).Kind);
    }

    [Fact]
    public async Task GibTakvim_FetchesFromTheUrlAndThrowsOnAFailedRequest()
    {
        // Binding to port 0 gets a free loopback port, and disposing the probe releases it so that
        // HttpListener can take the same port.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            // Exactly two requests are served, one per FetchAsync call below, and the awaited
            // server task at the end finishes only after both.
            for (var i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                // Any other path gets a 404, which the second fetch is expected to turn into an
                // HttpRequestException.
                if (ctx.Request.Url!.AbsolutePath == "/takvim.json")
                {
                    var body = Encoding.UTF8.GetBytes("""
                        [{ "month": "202501", "geciciVergi": true, "gelirVergisi": false, "deadline": "2025-05-19" },
                         { "month": "202502", "geciciVergi": false, "gelirVergisi": true, "deadline": "2025-05-31", "kaynak": "x" }]
                        """);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body);
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });

        // FetchAsync takes the URL from the saved settings, so it is changed through a save
        // instead of being passed in.
        SetTakvimUrl($"http://127.0.0.1:{port}/takvim.json");
        var list = await GibTakvimService.FetchAsync();
        Assert.Equal(2, list.Count);
        Assert.Equal(("202501", true, false, "2025-05-19"), (list[0].Month, list[0].GeciciVergi, list[0].GelirVergisi, list[0].Deadline));
        Assert.Equal(("202502", false, true, "2025-05-31"), (list[1].Month, list[1].GeciciVergi, list[1].GelirVergisi, list[1].Deadline));
        // The second record's own "kaynak" value of "x" is expected to be replaced as well.
        Assert.All(list, r => Assert.Equal("GİB takvimi", r.Kaynak));

        SetTakvimUrl($"http://127.0.0.1:{port}/yok.json");
        await Assert.ThrowsAsync<HttpRequestException>(GibTakvimService.FetchAsync);
        await server;
    }

    private static void SetTakvimUrl(string url)
    {
        var settings = AppSettings.Load();
        settings.GibTakvimUrl = url;
        settings.Save();
    }

    [Fact]
    public void Imza_ImportedBeratVerifiesAndATamperedCopyFails()
    {
        // As the Berat Kontrol page runs it: import, verify the file, store the result by file name.
        // The berat names no taxpayer, so it adds no Company row to the 1234567890-2024 database the
        // import tests also fill.
        var folder = Path.Combine(TestEnvironment.Home, "berat-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, BeratName);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", BeratName), path);
        // The folder holds only the fixture, and DbPaths[0] is the database the import wrote the
        // berat row into.
        var result = new ImportService().ImportPath(folder, new Progress<string>());
        var db = new Database();
        db.Open(result.DbPaths[0]);
        var q = new QueryService(db);

        var ok = XadesVerificationService.VerifyFile(path);
        Assert.True(ok.Ok, ok.Detail);
        Assert.Contains("zincir OK", ok.Detail);   // built up to the embedded test root
        // The result is stored by file name; the altered copies below share that name, so each
        // later update overwrites this same row.
        q.UpdateBeratSignature(BeratName, ok);
        var b = Assert.Single(q.GetBerats(), x => x.Month == "202401" && x.Type == "Y");
        Assert.Equal(1, b.SignatureOk);
        Assert.Equal("GİB Test Mali Mühür", b.SignerSubject);
        Assert.Equal("6f3b2c1e-9a47-4d2b-8c55-1e0f7a9b3d21", b.Uuid);
        Assert.Equal("2024-02-14T10:15:30+03:00", b.GibSigningTime);

        // One byte of the signed content changed, in a copy of the same name elsewhere.
        var tampered = Path.Combine(folder, "degisik", BeratName);
        Directory.CreateDirectory(Path.GetDirectoryName(tampered)!);
        var bytes = File.ReadAllBytes(path);
        // Changes the 'j' right after the first ">journal<" to 'J': one byte inside the signed
        // content, with the XML still well-formed. This needs the fixture to contain that text.
        bytes[bytes.AsSpan().IndexOf(">journal<"u8) + 1] = (byte)'J';
        File.WriteAllBytes(tampered, bytes);
        var bad = XadesVerificationService.VerifyFile(tampered);
        Assert.False(bad.Ok);
        q.UpdateBeratSignature(BeratName, bad);
        b = Assert.Single(q.GetBerats(), x => x.Month == "202401" && x.Type == "Y");
        Assert.Equal(0, b.SignatureOk);
        Assert.Contains("imza bütünlüğü geçersiz", b.SignatureDetail);

        // The signed properties twice under one Id, both inside the signature so the document's
        // own digest still holds: the reference is ambiguous and the file does not verify.
        const string endTag = "</xades:SignedProperties>";
        var text = File.ReadAllText(path);
        var start = text.IndexOf("<xades:SignedProperties", StringComparison.Ordinal);
        // end points just past the closing tag of the first SignedProperties, so inserting the
        // copied slice there puts the duplicate directly after the original, still inside the
        // signature.
        var end = text.IndexOf(endTag, start, StringComparison.Ordinal) + endTag.Length;
        var twice = Path.Combine(folder, "yinelenen", BeratName);
        Directory.CreateDirectory(Path.GetDirectoryName(twice)!);
        File.WriteAllText(twice, text.Insert(end, text[start..end]));
        var ambiguous = XadesVerificationService.VerifyFile(twice);
        Assert.False(ambiguous.Ok);
        Assert.Contains("imza bütünlüğü geçersiz", ambiguous.Detail);
    }
}
