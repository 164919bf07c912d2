/*
 * Produces PDF documents and Excel exports from the demo company and reads them back to check
 * their content. Each test instance gets its own temporary output folder, set on the app in the
 * constructor and deleted with its contents in Dispose, so directory scans only see that test's
 * files. PDF text comes from pdftotext when it can be started; otherwise font ToUnicode maps and
 * hex text operators are parsed with PdfSharpCore. Workbook rows are read with ClosedXML, and the
 * tests also check that a failed document condition, an unknown partner or an empty selection
 * writes no file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace GaleriKar.Tests;

/// Belgeler (PDF) ve Excel dökümleri demo firmasından, kayıtlı BelgeYaz ve sayfa sınıfları üzerinden.
public class BelgeTestleri : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test builds its own demo app and output
    /// folder.
    /// </summary>
    readonly Uygulama app = Baslat.SinamaUygulamasi(new GaleriKarSektoru());

    public BelgeTestleri() => app.CiktiKlasoru = Directory.CreateTempSubdirectory("gk-belge-").FullName;

    /// <summary>
    /// The recursive delete removes the folder together with every document the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(app.CiktiKlasoru, true);

    /// PDF'in metni: pdftotext varsa onunla, yoksa PdfSharpCore ile (ToUnicode eşlemesi + içerik akışındaki Tj).
    static string PdfMetni(string yol)
    {
        // Checks the five-byte PDF header before any text extraction, so a non-PDF output fails
        // here rather than inside a parser.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(yol), 0, 5));
        string metin;
        try
        {
            // Runs pdftotext with UTF-8 output to standard output (the - target). If the program
            // cannot be started, Process.Start throws Win32Exception and the PdfSharpCore parser
            // is used instead.
            var p = Process.Start(new ProcessStartInfo("pdftotext", new[] { "-enc", "UTF-8", yol, "-" })
                { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
            // Reading the output to the end before WaitForExit keeps the child from blocking on a
            // full redirected pipe.
            metin = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        catch (Win32Exception)
        {
            metin = PdfSharpMetni(yol);
        }
        // Collapses each run of whitespace to one space for both extraction paths, so text split
        // across lines or cells can still be found with Contains.
        return Regex.Replace(metin, @"\s+", " ");
    }

    /// <summary>
    /// Builds a glyph-to-text table for each font on a page from its ToUnicode CMap, then walks the
    /// content streams. At each Tf operator it switches to that font's table, and it decodes Tj hex
    /// strings four hex digits (one two-byte code) at a time. Each shown string is followed by a
    /// space.
    /// </summary>
    static string PdfSharpMetni(string yol)
    {
        var sb = new StringBuilder();
        using var doc = PdfReader.Open(yol, PdfDocumentOpenMode.ReadOnly);
        foreach (var sayfa in doc.Pages)
        {
            var haritalar = new Dictionary<string, Dictionary<int, string>>();
            var fontlar = sayfa.Resources.Elements.GetDictionary("/Font");
            foreach (var ad in fontlar.Elements.Keys)
            {
                var h = haritalar[ad] = new Dictionary<int, string>();
                // The stream is read as Latin-1 so each byte maps to exactly one char and the hex
                // entries can be matched by regex.
                var cmap = Encoding.Latin1.GetString(fontlar.Elements.GetDictionary(ad)!.Elements.GetDictionary("/ToUnicode")!.Stream.UnfilteredValue);
                // Each entry <start> <end> <first> maps consecutive glyph codes to consecutive
                // code points. For example, <0003> <0005> <0041> gives 3→A, 4→B and 5→C. Only
                // entries made of three four-digit hex values are read.
                foreach (Match m in Regex.Matches(cmap, @"<(\w{4})>\s*<(\w{4})>\s*<(\w{4})>"))
                    for (int g = Convert.ToInt32(m.Groups[1].Value, 16), u = Convert.ToInt32(m.Groups[3].Value, 16);
                         g <= Convert.ToInt32(m.Groups[2].Value, 16); g++, u++)
                        h[g] = char.ConvertFromUtf32(u);
            }
            for (int i = 0; i < sayfa.Contents.Elements.Count; i++)
            {
                var icerik = Encoding.Latin1.GetString(sayfa.Contents.Elements.GetDictionary(i)!.Stream.UnfilteredValue);
                Dictionary<int, string> f = null;
                // Group 1 captures a font selection and group 2 the hex payload of a Tj. A Tf must
                // come before any Tj, because f stays null until a font is selected.
                foreach (Match m in Regex.Matches(icerik, @"(/\w+) [\d.]+ Tf|<(\w*)> ?Tj"))
                {
                    if (m.Groups[1].Success) { f = haritalar[m.Groups[1].Value]; continue; }
                    // The condition k + 4 <= length stops before a trailing group shorter than
                    // four digits, which is ignored.
                    for (int k = 0; k + 4 <= m.Groups[2].Value.Length; k += 4)
                        sb.Append(f![Convert.ToInt32(m.Groups[2].Value.Substring(k, 4), 16)]);
                    sb.Append(' ');
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the plate of the car a document record points to, via its arac_id; the ! assumes
    /// that car exists.
    /// </summary>
    string Plaka(Kayit k) => app.Bul("arac", k.Tam("arac_id"))!.Metin("plaka");

    [Fact]
    public void KayitliBelgeler_FirmaBasligiBaslikVePlakaylaPdfOlur()
    {
        // Takes a sale in the definitive status set, because the sales contract is only produced
        // when that condition holds.
        var satis = app.Listele("satis", new Kosul { ["durum"] = Gk.Kesin }).First();
        var belgeler = new (string Belge, Kayit Kayit)[]
        {
            ("satis-sozlesmesi", satis),
            ("teklif-foyu", app.Listele("teklif").First()),
            ("kapora-belgesi", app.Listele("kapora").First()),
        };
        foreach (var (belge, k) in belgeler)
        {
            // Each document must contain the car's plate, the company name setting and the
            // document title from the schema.
            string metin = PdfMetni(BelgeServisi.Belge(app, belge, k));
            Assert.Contains(Plaka(k), metin);
            Assert.Contains(app.Ayar("firma_adi")!, metin);
            Assert.Contains(app.Sema.Belgeler[belge].Baslik, metin);
        }
        // Türkçe harfler ve ₺ okunur; belge koşulu (kesin satış) tutmayan satış sözleşmesi üretilmez.
        Assert.Contains(Tr.ParaBicim(satis["satis_bedeli"], "₺"), PdfMetni(BelgeServisi.Belge(app, "satis-sozlesmesi", satis)));
        Assert.Throws<Hata>(() => BelgeServisi.Belge(app, "satis-sozlesmesi", new Kayit(satis) { ["durum"] = "taslak" }));
    }

    [Fact]
    public void OrtakDokumu_OrtaginAraclariylaPdfOlur_BilinmeyenOrtakDosyaYazmaz()
    {
        // Picks a partner that owns at least one share row, so the export lists at least one car.
        long ortak = app.Db.DegerTam("SELECT `ortak_id` FROM `arac_ortak` WHERE `ortak_id` IS NOT NULL LIMIT 1");
        OrtakHesaplasmaSayfasi.Dokum(app, ortak);
        // Assert.Single both finds the file by its name pattern and proves that exactly one export
        // was written.
        string yol = Assert.Single(Directory.GetFiles(app.CiktiKlasoru, "ortak-hesaplasma-*.pdf"));
        string metin = PdfMetni(yol);
        Assert.Contains(app.GorunumAdi("cari", ortak), metin);
        // The expected total is the sum of bakiye over all of this partner's share rows, formatted
        // the way the document shows it.
        decimal bakiye = app.Listele("arac_ortak", new Kosul { ["ortak_id"] = ortak }).Sum(o => o.Ondalik("bakiye"));
        Assert.Contains(Tr.ParaBicim(bakiye, "₺"), metin);

        // Deleting the first export lets the empty-folder check see only what the call for partner
        // -1 writes.
        File.Delete(yol);
        OrtakHesaplasmaSayfasi.Dokum(app, -1);
        Assert.Empty(Directory.GetFiles(app.CiktiKlasoru));
    }

    /// <summary>
    /// Returns each used row of the named sheet as strings, from column 1 to the sheet's last used
    /// column. Rows therefore have equal width, and empty cells come back as empty strings.
    /// </summary>
    static List<string[]> Xlsx(string yol, string sayfaAdi)
    {
        using var kitap = new XLWorkbook(yol);
        var s = kitap.Worksheet(sayfaAdi);
        return s.RowsUsed().Select(r => r.Cells(1, s.LastColumnUsed()!.ColumnNumber()).Select(c => c.GetString()).ToArray()).ToList();
    }

    [Fact]
    public void ExcelDokumleri_SatirlariTasir_BosSecimYalnizBildirir()
    {
        // Cars in a stock status. Those still in alim_asamasinda are expected to be left out of
        // the listing file.
        var araclar = app.Listele("arac", new Kosul { ["durum"] = Gk.Stokta });
        StokPanosuSayfasi.IlanListesi(app, araclar);
        var ilan = Xlsx(Assert.Single(Directory.GetFiles(app.CiktiKlasoru, "ilan-listesi-*.xlsx")), "İlan listesi");
        Assert.Equal(new[] { "Plaka", "Marka", "Model" }, ilan[0][..3]);
        var ilanli = araclar.Where(a => a.Metin("durum") != "alim_asamasinda").ToList();
        Assert.NotEmpty(ilanli);
        // Both sides are sorted, so only the set of plates is compared, not their order in the
        // file.
        Assert.Equal(ilanli.Select(a => a.Metin("plaka")).OrderBy(x => x), ilan.Skip(1).Select(r => r[0]).OrderBy(x => x));

        // The date range is wide enough to take in every definitive sale.
        SatisKontrolSayfasi.KdvDosyasi(app, "2000-01-01", "2999-12-31");
        var kdv = Xlsx(Assert.Single(Directory.GetFiles(app.CiktiKlasoru, "kdv-ozel-matrah-*.xlsx")), "KDV özel matrah");
        Assert.Equal("Satış no", kdv[0][0]);
        var satislar = app.Listele("satis", new Kosul { ["durum"] = Gk.Kesin });
        Assert.Equal(satislar.Select(s => s.Metin("satis_no")).OrderBy(x => x), kdv.Skip(1).Select(r => r[0]).OrderBy(x => x));
        // Column index 9 of the VAT file holds the plate, and some row must carry the first sale's
        // plate.
        Assert.Contains(kdv.Skip(1), r => r[9] == Plaka(satislar[0]));

        // Fatura taslağı kesilecek satışları taşır; entegratöre aktarılanlar listeden düşer.
        SatisKontrolSayfasi.FaturaDosyasi(app);
        // Subtracting one removes the header row from the count.
        int kesilecek = Xlsx(Assert.Single(Directory.GetFiles(app.CiktiKlasoru, "fatura-taslagi-*.xlsx")), "Fatura taslağı").Count - 1;
        Assert.True(kesilecek > 0);
        // Transferring all definitive sales must report exactly the rows in the draft, so only
        // sales still awaiting an invoice are counted.
        Assert.Equal(kesilecek, SatisKontrolSayfasi.Aktar(app, satislar.Select(s => s.Id)));

        // Records the file count before the empty calls; an unchanged count at the end proves
        // neither call wrote a file.
        int dosya = Directory.GetFiles(app.CiktiKlasoru).Length;
        StokPanosuSayfasi.IlanListesi(app, new List<Kayit>());
        Assert.Equal(("bilgi", "Listelenecek ilanlı araç yok."), app.Bildirimler[^1]);
        // After the transfer no sale remains to be invoiced, so this call only adds a notice.
        SatisKontrolSayfasi.FaturaDosyasi(app);
        Assert.Equal(("bilgi", "Dosyaya yazılacak satış yok."), app.Bildirimler[^1]);
        Assert.Equal(dosya, Directory.GetFiles(app.CiktiKlasoru).Length);
    }
}
