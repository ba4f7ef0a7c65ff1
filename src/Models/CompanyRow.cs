namespace EdefterGoruntuleyici.Models;

/// <summary>Company tablosunun satırı: mükellef kimliği ve hesap dönemi.</summary>
public sealed class CompanyRow
{
    public long Id { get; set; }
    public string Vkn { get; set; } = "";
    public string Title { get; set; } = "";
    public string Address { get; set; } = "";
    public string FiscalStart { get; set; } = "";
    public string FiscalEnd { get; set; } = "";
}

/// <summary>İçe aktarılmış bir yevmiye defteri parçası (LedgerFile satırı).</summary>
public sealed class LedgerFileRow
{
    public string FileName { get; set; } = "";
    public string Month { get; set; } = "";
    public string PartNo { get; set; } = "";
    public int EntryCount { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public string Hash { get; set; } = "";
    public string ImportedAt { get; set; } = "";
    public string Creator { get; set; } = "";
    public string SourceApplication { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
}

/// <summary>Defter özeti: sayılar, toplamlar, aralıklar ve dosya listesi.</summary>
public sealed class DefterOzeti
{
    public CompanyRow? Company { get; set; }
    public int EntryCount { get; set; }
    public int LineCount { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }

    /// <summary>Borç − alacak farkı; denk defterde sıfırdır.</summary>
    public decimal Balance => TotalDebit - TotalCredit;

    public string FirstEntryNo { get; set; } = "";
    public string LastEntryNo { get; set; } = "";
    public string FirstDate { get; set; } = "";
    public string LastDate { get; set; } = "";
    public List<LedgerFileRow> Files { get; set; } = new();
    public int FileCount { get; set; }
    public List<string> SoftwareList { get; set; } = new();
    public List<string> CreatorList { get; set; } = new();
}

/// <summary>Veritabanı listesindeki bir mükellef-yıl dosyası.</summary>
public sealed class FirmaDbInfo
{
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Vkn { get; set; } = "";
    public string Title { get; set; } = "";
    public string Year { get; set; } = "";
    public string LastImport { get; set; } = "";
    public long EntryCount { get; set; }
}
