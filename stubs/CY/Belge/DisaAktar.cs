// CY platformunun yerine geçen kısım (stand-in): dışa aktarım — PDF (PdfSharpCore) ve Excel (ClosedXML).
// WPF türü kullanılmaz.
using System.IO;
using ClosedXML.Excel;
using CY.Veri;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace CY.Belge;

public static class DisaAktar
{
    /// Belgeyi PDF olarak çıktı klasörüne yazar, yolunu bildirir ve döndürür.
    public static string Pdf(Uygulama app, BelgeYazici yazici, string ad)
    {
        string yol = DosyaYolu(app, ad, ".pdf");
        PdfCizici.Yaz(yazici, yol);
        app.Bildir("basari", "PDF kaydedildi: " + yol);
        return yol;
    }

    /// Satırları tek sayfalık .xlsx dosyasına yazar (başlık satırı + satırlar), yolunu bildirir ve döndürür.
    public static string Tablo(Uygulama app, string ad, string sayfaAdi, IEnumerable<string> basliklar,
        IEnumerable<IReadOnlyList<object>> satirlar)
    {
        string yol = DosyaYolu(app, ad, ".xlsx");
        using (var kitap = new XLWorkbook())
        {
            var sayfa = kitap.Worksheets.Add(SayfaAdi(sayfaAdi));
            int sutun = 1;
            foreach (var b in basliklar) { sayfa.Cell(1, sutun++).Value = b ?? string.Empty; }
            sayfa.Row(1).Style.Font.Bold = true;
            int satir = 2;
            foreach (var s in satirlar)
            {
                for (int i = 0; i < s.Count; i++) { sayfa.Cell(satir, i + 1).Value = HucreDegeri(s[i]); }
                satir++;
            }
            sayfa.SheetView.FreezeRows(1);
            sayfa.Columns(1, Math.Max(1, sutun - 1)).AdjustToContents(1, Math.Min(satir, 200), 8, 60);
            kitap.SaveAs(yol);
        }
        app.Bildir("basari", "Excel dosyası kaydedildi: " + yol);
        return yol;
    }

    static XLCellValue HucreDegeri(object o) => o switch
    {
        null => Blank.Value,
        string s => s,
        long l => l,
        int i => i,
        _ => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),
    };

    static string SayfaAdi(string ad)
    {
        var s = new string((ad ?? "Sayfa1").Select(c => "[]:*?/\\".Contains(c) ? '-' : c).ToArray()).Trim();
        if (s.Length == 0) s = "Sayfa1";
        return s.Length > 31 ? s[..31] : s;
    }

    internal static string DosyaYolu(Uygulama app, string ad, string uzanti)
    {
        string klasor = app.CiktiKlasoru;
        Directory.CreateDirectory(klasor);
        var gecersiz = Path.GetInvalidFileNameChars();
        var temiz = new string((ad ?? "belge").Select(c => gecersiz.Contains(c) || c == ' ' ? '-' : c).ToArray());
        return Path.Combine(klasor, temiz + uzanti);
    }
}

/// PdfSharpCore yazı tipi çözücüsü: Linux'ta sistemin DejaVu Sans'ı, Windows'ta Segoe UI / Arial.
sealed class YaziTipiCozucu : IFontResolver
{
    public const string Aile = "GK Sans";
    static readonly object Kilit = new();
    static bool kuruldu;

    public static void Kur()
    {
        lock (Kilit)
        {
            if (kuruldu) return;
            GlobalFontSettings.FontResolver = new YaziTipiCozucu();
            kuruldu = true;
        }
    }

    public string DefaultFontName => Aile;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new FontResolverInfo(isBold ? "GK-Kalin" : "GK-Duz");

    public byte[] GetFont(string faceName)
    {
        bool kalin = faceName == "GK-Kalin";
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var adaylar = new List<string>
        {
            kalin ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        };
        if (!string.IsNullOrEmpty(win))
        {
            adaylar.Add(Path.Combine(win, kalin ? "segoeuib.ttf" : "segoeui.ttf"));
            adaylar.Add(Path.Combine(win, kalin ? "arialbd.ttf" : "arial.ttf"));
        }
        foreach (var y in adaylar)
        {
            if (File.Exists(y)) return File.ReadAllBytes(y);
        }
        throw new Hata("PDF için yazı tipi bulunamadı (DejaVu Sans, Segoe UI ya da Arial): " + string.Join(", ", adaylar));
    }
}

/// BelgeYazici bloklarını A4 sayfalara çizer; sayfa taşınca yeni sayfa açar.
sealed class PdfCizici
{
    const double En = 595, Boy = 842, Kenar = 40, AltSinir = Boy - 48;
    static readonly XColor Gri = XColor.FromArgb(110, 110, 110);
    static readonly XColor Zemin = XColor.FromArgb(238, 238, 238);

    readonly PdfDocument doc = new();
    readonly Dictionary<(double, bool), XFont> yazilar = new();
    XGraphics g;
    double y;

    public static void Yaz(BelgeYazici b, string yol)
    {
        YaziTipiCozucu.Kur();
        var c = new PdfCizici();
        c.doc.Info.Title = BelgeBicim.Duz(b.Baslik ?? string.Empty);
        c.YeniSayfa();
        c.Ust(b);
        c.Blok(b, Kenar, En - 2 * Kenar, true, true);
        c.g.Dispose();
        c.Altlik(b);
        c.doc.Save(yol);
    }

    XFont Yazi(double boyut, bool kalin)
    {
        if (!yazilar.TryGetValue((boyut, kalin), out var f))
        {
            f = new XFont(YaziTipiCozucu.Aile, boyut, kalin ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            yazilar[(boyut, kalin)] = f;
        }
        return f;
    }

    void YeniSayfa()
    {
        g?.Dispose();
        var p = doc.AddPage();
        p.Size = PdfSharpCore.PageSize.A4;
        g = XGraphics.FromPdfPage(p);
        y = Kenar;
    }

    /// Akışta h yükseklik sığmazsa yeni sayfa.
    void Sigdir(double h, bool sayfala)
    {
        if (sayfala && y + h > AltSinir && y > Kenar + 1) YeniSayfa();
    }

    void Ust(BelgeYazici b)
    {
        double w = En - 2 * Kenar;
        if (!string.IsNullOrEmpty(b.Firma)) Metin(b.Firma, Kenar, w * 0.7, 11, true, true, XBrushes.Black, Hiza.Sol);
        else y += 14;
        if (b.Tarih is { } t)
        {
            g.DrawString(t.ToString("dd.MM.yyyy"), Yazi(9, false), XBrushes.Black,
                new XRect(Kenar, Kenar, w, 12), XStringFormats.TopRight);
        }
        y += 6;
        Metin(b.Baslik ?? string.Empty, Kenar, w, 15, true, true, XBrushes.Black, Hiza.Sol);
        if (!string.IsNullOrEmpty(b.AltBaslik)) Metin(b.AltBaslik, Kenar, w, 10, false, true, new XSolidBrush(Gri), Hiza.Sol);
        if (!string.IsNullOrEmpty(b.BelgeNo)) Metin("No: " + BelgeBicim.Kacis(b.BelgeNo), Kenar, w, 9, false, true, XBrushes.Black, Hiza.Sol);
        y += 4;
        g.DrawLine(new XPen(XColors.Black, 0.8), Kenar, y, En - Kenar, y);
        y += 10;
    }

    void Altlik(BelgeYazici b)
    {
        int n = doc.PageCount;
        string sol = BelgeBicim.Duz((b.Firma ?? string.Empty) + " · " + (b.Baslik ?? string.Empty)).Trim(' ', '·');
        for (int i = 0; i < n; i++)
        {
            using var sg = XGraphics.FromPdfPage(doc.Pages[i], XGraphicsPdfPageOptions.Append);
            var f = Yazi(7.5, false);
            var fir = new XSolidBrush(Gri);
            sg.DrawString(sol, f, fir, new XRect(Kenar, Boy - 32, En - 2 * Kenar, 10), XStringFormats.TopLeft);
            sg.DrawString("Sayfa " + (i + 1) + " / " + n, f, fir, new XRect(Kenar, Boy - 32, En - 2 * Kenar, 10), XStringFormats.TopRight);
        }
    }

    // ---- bloklar ----

    void Blok(BelgeYazici b, double x, double w, bool ciz, bool sayfala)
    {
        foreach (var o in b.Ogeler)
        {
            switch (o)
            {
                case KutuOgesi k: Kutu(k, x, w, ciz, sayfala); break;
                case IkiSutunOgesi s: IkiSutun(s, x, w, ciz, sayfala); break;
                case TanimOgesi t: Tanim(t, x, w, ciz, sayfala); break;
                case TabloOgesi t: Tablo(t, x, w, ciz, sayfala); break;
                case ToplamOgesi t: Toplam(t, x, w, ciz, sayfala); break;
                case ParagrafOgesi p:
                    foreach (var parca in p.Metin.Split('\n'))
                        Metin(parca, x, w, 9.5, false, ciz, XBrushes.Black, p.Hiza, sayfala);
                    y += 4;
                    break;
                case NotOgesi n:
                    y += 2;
                    foreach (var parca in n.Metin.Split('\n'))
                        Metin(parca, x, w, 8.5, false, ciz, new XSolidBrush(Gri), Hiza.Sol, sayfala);
                    y += 6;
                    break;
                case ImzaOgesi i: Imzalar(i, x, w, ciz, sayfala); break;
            }
        }
    }

    double Olc(BelgeYazici b, double w)
    {
        double y0 = y;
        Blok(b, 0, w, false, false);
        double h = y - y0;
        y = y0;
        return h;
    }

    void Kutu(KutuOgesi k, double x, double w, bool ciz, bool sayfala)
    {
        Sigdir(Math.Min(18 + Olc(k.Icerik, w - 12) + 6, 60), sayfala);
        var sayfa = g;
        double y0 = y;
        if (ciz)
        {
            g.DrawRectangle(new XSolidBrush(Zemin), x, y, w, 16);
            g.DrawString(BelgeBicim.Duz(k.Baslik ?? string.Empty), Yazi(9.5, true), XBrushes.Black,
                new XRect(x + 6, y + 2.5, w - 12, 12), XStringFormats.TopLeft);
        }
        y += 21;
        Blok(k.Icerik, x + 6, w - 12, ciz, sayfala);
        y += 2;
        if (ciz && ReferenceEquals(sayfa, g)) g.DrawRectangle(new XPen(XColors.Gray, 0.5), x, y0, w, y - y0);
        y += 8;
    }

    void IkiSutun(IkiSutunOgesi s, double x, double w, bool ciz, bool sayfala)
    {
        double ara = 10, yw = (w - ara) / 2;
        Sigdir(Math.Max(Olc(s.Sol, yw), Olc(s.Sag, yw)), sayfala);
        double y0 = y;
        Blok(s.Sol, x, yw, ciz, false);
        double ySol = y;
        y = y0;
        Blok(s.Sag, x + yw + ara, yw, ciz, false);
        y = Math.Max(ySol, y);
    }

    void Tanim(TanimOgesi t, double x, double w, bool ciz, bool sayfala)
    {
        double ew = Math.Min(150, w * 0.38);
        foreach (var (etiket, deger) in t.Satirlar)
        {
            var es = Sar(etiket, ew - 6, 8.5, false);
            var ds = Sar(deger, w - ew, 9.5, false);
            double h = Math.Max(es.Count * 8.5 * 1.3, ds.Count * 9.5 * 1.3) + 3;
            Sigdir(h, sayfala);
            if (ciz)
            {
                SatirlariCiz(es, x, y, ew - 6, 8.5, new XSolidBrush(Gri), Hiza.Sol);
                SatirlariCiz(ds, x + ew, y, w - ew, 9.5, XBrushes.Black, Hiza.Sol);
            }
            y += h;
        }
        y += 3;
    }

    void Tablo(TabloOgesi t, double x, double w, bool ciz, bool sayfala)
    {
        int n = t.Basliklar.Count;
        if (n == 0) return;
        double boyut = n > 6 ? 7.5 : 9, pay = 3;
        var tum = new List<IReadOnlyList<string>> { t.Basliklar };
        tum.AddRange(t.Satirlar);
        if (t.Toplam != null) tum.Add(t.Toplam);
        // Her sütunun en geniş kelimesi (en az) ve tek satırlık genişliği (doğal); artan yer doğal farka göre dağılır.
        var enAz = new double[n];
        var dogal = new double[n];
        for (int i = 0; i < n; i++)
        {
            foreach (var s in tum)
            {
                string h = i < s.Count ? s[i] ?? string.Empty : string.Empty;
                bool kalinSatir = ReferenceEquals(s, t.Basliklar);
                double gw = 0;
                foreach (var p in BelgeBicim.Coz(h))
                {
                    var f = Yazi(boyut, p.Kalin || kalinSatir);
                    gw += g.MeasureString(p.Metin, f).Width;
                    foreach (var kel in p.Metin.Split(' ', '\n'))
                        enAz[i] = Math.Max(enAz[i], g.MeasureString(kel, f).Width + 2 * pay + 1);
                }
                dogal[i] = Math.Max(dogal[i], gw + 2 * pay + 1);
                if (BelgeBicim.Duz(h).Length <= 16) enAz[i] = Math.Max(enAz[i], gw + 2 * pay + 1);   // kısa değer (tutar) bölünmez
            }
        }
        double[] gen;
        if (dogal.Sum() <= w) gen = dogal.Select(d => d * w / dogal.Sum()).ToArray();
        else if (enAz.Sum() >= w) gen = enAz.Select(d => d * w / enAz.Sum()).ToArray();
        else
        {
            double artan = w - enAz.Sum(), fark = dogal.Sum() - enAz.Sum();
            gen = Enumerable.Range(0, n).Select(i => enAz[i] + artan * (dogal[i] - enAz[i]) / fark).ToArray();
        }

        void SatirCiz(IReadOnlyList<string> s, bool baslik, bool toplam)
        {
            var hucreler = Enumerable.Range(0, n)
                .Select(i => Sar(i < s.Count ? s[i] : string.Empty, gen[i] - 2 * pay, boyut, baslik || toplam)).ToList();
            double h = hucreler.Max(c => c.Count) * boyut * 1.3 + 2 * pay;
            bool yeni = sayfala && y + h > AltSinir && y > Kenar + 1;
            if (yeni)
            {
                YeniSayfa();
                if (!baslik) SatirCiz(t.Basliklar, true, false);
            }
            if (ciz)
            {
                if (baslik) g.DrawRectangle(new XSolidBrush(Zemin), x, y, w, h);
                if (toplam) g.DrawLine(new XPen(XColors.Black, 0.6), x, y, x + w, y);
                double cx = x;
                for (int i = 0; i < n; i++)
                {
                    SatirlariCiz(hucreler[i], cx + pay, y + pay, gen[i] - 2 * pay, boyut, XBrushes.Black,
                        t.SagHizali.Contains(i) ? Hiza.Sag : Hiza.Sol);
                    cx += gen[i];
                }
                g.DrawLine(new XPen(XColors.LightGray, 0.4), x, y + h, x + w, y + h);
            }
            y += h;
        }

        Sigdir(40, sayfala);
        SatirCiz(t.Basliklar, true, false);
        foreach (var s in t.Satirlar) SatirCiz(s, false, false);
        if (t.Toplam != null) SatirCiz(t.Toplam, false, true);
        y += 6;
    }

    void Toplam(ToplamOgesi t, double x, double w, bool ciz, bool sayfala)
    {
        double dw = Math.Min(140, w * 0.4);
        foreach (var (etiket, deger) in t.Satirlar)
        {
            Sigdir(14, sayfala);
            if (ciz)
            {
                var es = Sar(etiket, w - dw - 10, 9.5, false);
                SatirlariCiz(es.Take(1).ToList(), x, y, w - dw - 10, 9.5, XBrushes.Black, Hiza.Sag);
                SatirlariCiz(Sar(deger, dw, 10, true).Take(1).ToList(), x + w - dw, y, dw, 10, XBrushes.Black, Hiza.Sag);
            }
            y += 14;
        }
        y += 4;
    }

    void Imzalar(ImzaOgesi i, double x, double w, bool ciz, bool sayfala)
    {
        int n = Math.Max(1, i.Imzalar.Count);
        Sigdir(80, sayfala);
        y += 12;
        double sw = w / n;
        if (ciz)
        {
            for (int k = 0; k < i.Imzalar.Count; k++)
            {
                double sx = x + k * sw + 15, gw = sw - 30;
                var im = i.Imzalar[k];
                g.DrawString(im.Baslik ?? string.Empty, Yazi(9.5, true), XBrushes.Black, new XRect(sx, y, gw, 12), XStringFormats.TopCenter);
                g.DrawLine(new XPen(XColors.Black, 0.6), sx, y + 52, sx + gw, y + 52);
                g.DrawString(im.Ad ?? string.Empty, Yazi(9, false), XBrushes.Black, new XRect(sx, y + 55, gw, 12), XStringFormats.TopCenter);
            }
        }
        y += 72;
    }

    // ---- metin ----

    sealed record Parca(string Metin, bool Kalin, double Gen, bool Bosluk);
    sealed record Satir(List<Parca> Parcalar, bool Son);

    void Metin(string metin, double x, double w, double boyut, bool kalin, bool ciz, XBrush fir, Hiza hiza, bool sayfala = true)
    {
        foreach (var s in Sar(metin, w, boyut, kalin))
        {
            Sigdir(boyut * 1.3, sayfala);
            if (ciz) SatirlariCiz(new List<Satir> { s }, x, y, w, boyut, fir, hiza);
            y += boyut * 1.3;
        }
    }

    /// Biçimli metni verilen genişlikte satırlara böler (kelime, sığmazsa harf düzeyinde).
    List<Satir> Sar(string metin, double w, double boyut, bool hepsiKalin)
    {
        var satirlar = new List<Satir>();
        var cari = new List<Parca>();
        double cariW = 0;
        bool bosluk = false;
        foreach (var (m, k) in BelgeBicim.Coz(metin ?? string.Empty))
        {
            var f = Yazi(boyut, k || hepsiKalin);
            double bw = g.MeasureString(" ", f).Width;
            var sb = new System.Text.StringBuilder();
            void Bitir()
            {
                if (sb.Length == 0) return;
                string kel = sb.ToString();
                sb.Clear();
                double kw = g.MeasureString(kel, f).Width;
                double ek = bosluk && cari.Count > 0 ? bw : 0;
                if (cari.Count > 0 && cariW + ek + kw > w)
                {
                    satirlar.Add(new Satir(cari, false));
                    cari = new List<Parca>();
                    cariW = 0;
                    ek = 0;
                }
                while (kw > w && kel.Length > 1)
                {
                    int n = kel.Length - 1;
                    while (n > 1 && g.MeasureString(kel[..n], f).Width > w) n--;
                    satirlar.Add(new Satir(new List<Parca> { new(kel[..n], k || hepsiKalin, g.MeasureString(kel[..n], f).Width, false) }, false));
                    kel = kel[n..];
                    kw = g.MeasureString(kel, f).Width;
                }
                cari.Add(new Parca(kel, k || hepsiKalin, kw, ek > 0));
                cariW += ek + kw;
                bosluk = false;
            }
            foreach (char c in m)
            {
                if (c == ' ' || c == '\t') { Bitir(); bosluk = true; }
                else if (c == '\n')
                {
                    Bitir();
                    satirlar.Add(new Satir(cari, true));
                    cari = new List<Parca>();
                    cariW = 0;
                    bosluk = false;
                }
                else sb.Append(c);
            }
            Bitir();
        }
        satirlar.Add(new Satir(cari, true));
        return satirlar;
    }

    void SatirlariCiz(List<Satir> satirlar, double x, double y0, double w, double boyut, XBrush fir, Hiza hiza)
    {
        double sy = y0;
        foreach (var s in satirlar)
        {
            double bw = g.MeasureString(" ", Yazi(boyut, false)).Width;
            double dolu = s.Parcalar.Sum(p => p.Gen + (p.Bosluk ? bw : 0));
            int araSay = s.Parcalar.Count(p => p.Bosluk);
            double ek = hiza == Hiza.Iki && !s.Son && araSay > 0 ? (w - dolu) / araSay : 0;
            double cx = hiza switch
            {
                Hiza.Sag => x + w - dolu,
                Hiza.Orta => x + (w - dolu) / 2,
                _ => x,
            };
            foreach (var p in s.Parcalar)
            {
                if (p.Bosluk) cx += bw + ek;
                g.DrawString(p.Metin, Yazi(boyut, p.Kalin), fir, cx, sy, XStringFormats.TopLeft);
                cx += p.Gen;
            }
            sy += boyut * 1.3;
        }
    }
}
