namespace EdefterGoruntuleyici.Models;

/// <summary>Muavin (hesap ekstresi) satırı, yürüyen TL ve döviz bakiyesiyle.</summary>
public sealed class MuavinRow
{
    public long EntryId { get; set; }
    public string Date { get; set; } = "";
    public string EntryNumber { get; set; } = "";
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string Comment { get; set; } = "";
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public decimal Balance { get; set; }
    public decimal? OriginalAmount { get; set; }
    public string OriginalCurrency { get; set; } = "";
    public string ExchangeRate { get; set; } = "";
    public decimal? BalanceDoviz { get; set; }
}

/// <summary>Yevmiye fişinin başlığı.</summary>
public sealed class FisHeaderRow
{
    public long Id { get; set; }
    public string EntryNumber { get; set; } = "";
    public string EntryDate { get; set; } = "";
    public string Comment { get; set; } = "";
    public string EnteredBy { get; set; } = "";
    public int LineCount { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public bool IsClosing { get; set; }
}

/// <summary>Yevmiye fişinin bir satırı.</summary>
public sealed class FisLineRow
{
    public int LineNumber { get; set; }
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Comment { get; set; } = "";
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public string DocumentType { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string DocumentDate { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public decimal? OriginalAmount { get; set; }
    public string OriginalCurrency { get; set; } = "";
    public string ExchangeRate { get; set; } = "";
}

/// <summary>Karşıt inceleme satırı: bir hesabın hareket gördüğü fiş ve belge.</summary>
public sealed class KarsitIncelemeRow
{
    public long EntryId { get; set; }
    public string YevmiyeNo { get; set; } = "";
    public string YevmiyeTarihi { get; set; } = "";
    public string BelgeTuru { get; set; } = "";
    public string BelgeNo { get; set; } = "";
    public string BelgeTarihi { get; set; } = "";
    public string Aciklama { get; set; } = "";
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
}

/// <summary>Denetim bulgusu; hesap bulgularında EntryId boştur.</summary>
public sealed class AuditFinding
{
    public string Check { get; set; } = "";
    public string Severity { get; set; } = "";
    public long? EntryId { get; set; }
    public string EntryNumber { get; set; } = "";
    public string Date { get; set; } = "";
    public string Description { get; set; } = "";
}
