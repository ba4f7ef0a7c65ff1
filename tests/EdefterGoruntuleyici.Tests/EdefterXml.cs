/*
 * Builds e-defter XML fixtures for the tests. The records describe journal entries and their
 * lines, and EdefterXml writes them as one part file whose name and header carry the fixed VKN,
 * the month, the part number and the kind. Optional elements are left out when their fields are
 * empty. Tests call NewFolder for an empty folder, write one or more parts into it, and then
 * import that folder.
 */
using System.Globalization;
using System.Xml.Linq;

namespace EdefterGoruntuleyici.Tests;

/// <summary>A journal line: main and sub account, amount in TL, side, and the optional document and currency fields.</summary>
internal sealed record Line(string Main, string MainName, string Sub, string SubName, decimal Amount, bool Debit,
    string Doc = "", string DocType = "", string DocDate = "", string Comment = "",
    decimal? OrigAmount = null, string Currency = "", string Rate = "", string PostingDate = "");

/// <summary>A journal entry (yevmiye maddesi) with its lines.</summary>
internal sealed record Entry(string Number, string Date, string Comment, params Line[] Lines);

/// <summary>Writes e-defter files in the GİB form (XBRL GL namespaces and prefixes) for the tests.</summary>
internal static class EdefterXml
{
    /// <summary>
    /// These namespaces are bound to the edefter, xbrli, gl-cor, gl-bus and gl-muc prefixes by the
    /// xmlns attributes on the root, so the saved file uses those prefixes instead of generated
    /// ones.
    /// </summary>
    private static readonly XNamespace Edefter = "http://www.edefter.gov.tr", Xbrli = "http://www.xbrl.org/2003/instance",
        Cor = "http://www.xbrl.org/int/gl/cor/2006-10-25", Bus = "http://www.xbrl.org/int/gl/bus/2006-10-25",
        Muc = "http://www.xbrl.org/int/gl/muc/2006-10-25";

    /// <summary>
    /// Every written part names this taxpayer; the import tests expect the database path to be
    /// built from it and the fiscal year, so all parts of one year share a database.
    /// </summary>
    public const string Vkn = "1234567890";

    /// <summary>A fresh empty folder under the tests' home.</summary>
    public static string NewFolder()
    {
        // Each call makes a new GUID-named folder, so parts from other tests or earlier runs are
        // never imported together.
        var dir = Path.Combine(TestEnvironment.Home, "in", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes VKN-YYYYMM-Y-NNNNNN.xml (or -K- with kind "K") into the folder and returns its path.</summary>
    public static string WriteJournal(string folder, string month, int part, params Entry[] entries)
        => WritePart(folder, month, part, "Y", entries);

    /// <summary>
    /// Example: folder, "202401", 1, "Y" writes 1234567890-202401-Y-000001.xml with uniqueID
    /// Y202401000001 and entriesType journal. Any kind other than "Y" is written as a ledger, and
    /// the part number is padded to six digits.
    /// </summary>
    public static string WritePart(string folder, string month, int part, string kind, params Entry[] entries)
    {
        // month must be in yyyyMM form: the first four characters give the year, and the rest give
        // the month used for the period start and end. A month shorter than four characters
        // throws.
        var year = month[..4];
        var path = Path.Combine(folder, $"{Vkn}-{month}-{kind}-{part:000000}.xml");
        // LINQ to XML ignores null content, so the conditional nulls below drop the sub-account,
        // document and currency elements when their fields are empty or null. The period always
        // ends on day 28, lines are numbered from 1 within each entry, a line's posting date falls
        // back to the entry date, and amounts use the invariant culture, so 3250.5 is written with
        // a dot.
        var doc = new XDocument(new XElement(Edefter + "defter",
            new XAttribute(XNamespace.Xmlns + "edefter", Edefter), new XAttribute(XNamespace.Xmlns + "xbrli", Xbrli),
            new XAttribute(XNamespace.Xmlns + "gl-cor", Cor), new XAttribute(XNamespace.Xmlns + "gl-bus", Bus),
            new XAttribute(XNamespace.Xmlns + "gl-muc", Muc),
            new XElement(Xbrli + "xbrl", new XElement(Cor + "accountingEntries",
                new XElement(Cor + "documentInfo",
                    new XElement(Cor + "entriesType", kind == "Y" ? "journal" : "ledger"),
                    new XElement(Cor + "uniqueID", $"{kind}{month}{part:000000}"),
                    new XElement(Bus + "creator", "Örnek Muhasebe"),
                    new XElement(Cor + "periodCoveredStart", $"{year}-{month[4..]}-01"),
                    new XElement(Cor + "periodCoveredEnd", $"{year}-{month[4..]}-28"),
                    new XElement(Bus + "sourceApplication", "Test Defter 1.0")),
                new XElement(Cor + "entityInformation",
                    new XElement(Bus + "organizationIdentifiers",
                        new XElement(Bus + "organizationIdentifier", Vkn),
                        new XElement(Bus + "organizationDescription", "Örnek Ticaret A.Ş.")),
                    new XElement(Bus + "organizationAddress",
                        new XElement(Bus + "organizationAddressStreet", "Atatürk Cad. No 1"),
                        new XElement(Bus + "organizationAddressCity", "Ankara")),
                    new XElement(Bus + "fiscalYearStart", $"{year}-01-01"),
                    new XElement(Bus + "fiscalYearEnd", $"{year}-12-31")),
                entries.Select(e => new XElement(Cor + "entryHeader",
                    new XElement(Cor + "enteredBy", "Muhasebeci"),
                    new XElement(Cor + "enteredDate", e.Date),
                    new XElement(Cor + "entryNumberCounter", e.Number),
                    new XElement(Cor + "entryComment", e.Comment),
                    e.Lines.Select((l, i) => new XElement(Cor + "entryDetail",
                        new XElement(Cor + "lineNumberCounter", i + 1),
                        new XElement(Cor + "account",
                            new XElement(Cor + "accountMainID", l.Main),
                            new XElement(Cor + "accountMainDescription", l.MainName),
                            l.Sub == "" ? null : new XElement(Cor + "accountSub",
                                new XElement(Cor + "accountSubDescription", l.SubName),
                                new XElement(Cor + "accountSubID", l.Sub))),
                        new XElement(Cor + "amount", l.Amount.ToString(CultureInfo.InvariantCulture)),
                        new XElement(Cor + "debitCreditCode", l.Debit ? "D" : "C"),
                        new XElement(Cor + "postingDate", l.PostingDate == "" ? e.Date : l.PostingDate),
                        l.Doc == "" ? null : new XElement(Cor + "documentType", l.DocType),
                        l.Doc == "" ? null : new XElement(Cor + "documentNumber", l.Doc),
                        l.Doc == "" ? null : new XElement(Cor + "documentDate", l.DocDate),
                        new XElement(Cor + "detailComment", l.Comment),
                        l.OrigAmount is null ? null : new XElement(Muc + "amountOriginalAmount", l.OrigAmount.Value.ToString(CultureInfo.InvariantCulture)),
                        l.OrigAmount is null ? null : new XElement(Muc + "amountOriginalCurrency", l.Currency),
                        l.OrigAmount is null ? null : new XElement(Muc + "amountOriginalExchangeRate", l.Rate)))))))));
        doc.Save(path);
        return path;
    }

    /// <summary>Two-line entry: debit one account, credit the other.</summary>
    public static Entry Simple(string number, string date, string comment, string debit, string credit, decimal amount) =>
        new(number, date, comment,
            new Line(debit[..3], "Hesap " + debit[..3], debit.Length > 3 ? debit : "", debit.Length > 3 ? "Alt " + debit : "", amount, true),
            new Line(credit[..3], "Hesap " + credit[..3], credit.Length > 3 ? credit : "", credit.Length > 3 ? "Alt " + credit : "", amount, false));
}
