namespace EdefterGoruntuleyici.Models;

/// <summary>Hesap arama kutusundaki bir hesap (ana veya alt).</summary>
public sealed class AccountItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Hesap planı ağacının düğümü; ana hesabın altında alt hesapları durur.</summary>
public sealed class AccountNode
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public List<AccountNode> Children { get; } = new();
}

/// <summary>Mizan satırı (aylık kırılımda Month dolu).</summary>
public sealed class MizanRow
{
    public string Month { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal DebitBalance { get; set; }
    public decimal CreditBalance { get; set; }
}

/// <summary>Bilanço / gelir tablosu satırı.</summary>
public sealed class ReportRow
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal? Amount { get; set; }
    public bool IsHeader { get; set; }
    public bool IsTotal { get; set; }
    public int Indent { get; set; }
}
