/*
 * Builds the gallery's read-only report pages: profit and loss per sale, stock ageing, the VAT
 * special-base listing and overdue note and cheque receivables. Each page reads its period from
 * the page parameters through Donem, queries records with app.Listele, sums figures in one pass
 * and returns a vertical stack of summary cards and tables. DonemFormu writes the chosen dates
 * back into the same parameters and asks the page to refresh, so the next render reads them again
 * through Donem. Money is shown through P, and dates and counts use the invariant culture.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace GaleriKar;

// ── Raporlar ─────────────────────────────────────────────────
// Hepsi okuma: işleyen sayfa bir rapor, liste ya da döküm çıkarır.

public static class GkRaporlar
{
    /// <summary>
    /// Invariant culture keeps the "yyyy-MM-dd" date strings and the count texts the same whatever
    /// the machine's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ── Ortak parçalar ──

    /// <summary>Raporun dönem parametresi (?bas/?bit), boşsa yıl başı–bugün.
    /// Ters verilirse yer değiştirir: sessiz boş sonuçtan iyi.</summary>
    public static (string Bas, string Bit) Donem(SayfaBaglami b)
    {
        // With no start date given, the period starts on January 1st of today's year; the format
        // pins month and day and keeps only the current year.
        string bas = Alan.TarihCoz(Gk.Metin(b.Al("bas", null))) ?? Saat.Bugun.ToString("yyyy-01-01", Inv);
        string bit = Alan.TarihCoz(Gk.Metin(b.Al("bit", null))) ?? Gk.Bugun();
        // Ordinal comparison is enough because yyyy-MM-dd strings sort in calendar order. For
        // example, bas 2024-06-01 and bit 2024-03-01 come back as (2024-03-01, 2024-06-01).
        return string.CompareOrdinal(bit, bas) < 0 ? (bit, bas) : (bas, bit);
    }

    /// <summary>
    /// ParseExact accepts only the yyyy-MM-dd shape and throws FormatException on any other string,
    /// so callers pass the pair that Donem returns.
    /// </summary>
    static DateTime Tarih(string s)
        => DateTime.ParseExact(s, "yyyy-MM-dd", Inv);

    /// <summary>Dönem filtresi: iki tarih + göster + rapor özeline ek denetimler.</summary>
    public static UIElement DonemFormu(SayfaBaglami b, string bas, string bit,
        params UIElement[] ek)
    {
        // Both pickers are seeded from the current period, so the form shows what the report below
        // it is using.
        var basG = Ui.Tarih(tarih: Tarih(bas));
        basG.Width = 150;
        var bitG = Ui.Tarih(tarih: Tarih(bit));
        bitG.Width = 150;
        var donemYazi = Ui.Yazi("Dönem", false, 13, true);
        donemYazi.VerticalAlignment = VerticalAlignment.Center;
        var tire = Ui.Yazi("–", yardimci: true);
        tire.VerticalAlignment = VerticalAlignment.Center;
        var satir = new List<UIElement>
        {
            donemYazi,
            basG,
            tire,
            bitG,
            Ui.Buton("Göster", "ikincil", "filtre", () =>
            {
                // A cleared picker gives a null Deger, and the current bound is kept instead of
                // writing an empty parameter.
                b.Parametreler["bas"] = basG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
                b.Parametreler["bit"] = bitG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
                // Refreshing re-runs the report, and Donem reads the new bas/bit, swapping them if
                // they are reversed.
                b.Yenile();
            }),
        };
        // Report-specific controls are placed after the Göster button, on the same row.
        satir.AddRange(ek);
        return Ui.Kart(GkArayuz.Satir(satir.ToArray()));
    }

    /// <summary>Para biçimi (₺).</summary>
    static string P(object? x) => Tr.ParaBicim(x, "₺");

    // ── Satılanlar & kâr ──

    /// <summary>Dönemde gerçekleşmiş satışlar (iptaller çıkar); detayları genel
    /// giderlerle açar — o pay düşülünce kâr nihai.</summary>
    public static object KarZarar(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = Donem(b);
        var liste = app.Listele("satis", new Kosul
        {
            ["durum"] = Gk.Kesin,
            ["satis_tarihi >="] = bas,
            ["satis_tarihi <="] = bit,
        }, "satis_tarihi ASC", 1000);
        // Four running totals for the footer row and the summary; every sale in the list adds to
        // each of them once.
        decimal satis = 0, maliyet = 0, kdv = 0, netKar = 0;
        var satirlar = new List<object[]>();
        foreach (var s in liste)
        {
            satis += s.Ondalik("satis_bedeli");
            maliyet += s.Ondalik("toplam_maliyet");
            kdv += s.Ondalik("kdv_tutari");
            netKar += s.Ondalik("net_kar");
            satirlar.Add(new object[]
            {
                Tr.TarihBicim(s["satis_tarihi"]),
                Ui.Baglanti(app.GorunumAdi("arac", s.Tam("arac_id")),
                    () => Gezgin.Ac("satis", s.Id)),
                P(s["toplam_maliyet"]),
                P(s["satis_bedeli"]),
                P(s["kdv_tutari"]),
                P(s.Ondalik("araci_komisyonu") + s.Ondalik("danisman_primi")),
                P(s["sermaye_maliyeti"]),
                Ui.Kalin(P(s["net_kar"])),
                "%" + Tr.SayiKisa(s["kar_yuzde"], 4),
                s.Tam("stok_gun").ToString(Inv),
            });
        }
        int n = liste.Count;
        // General expenses are the outgoing cash movements tagged genel_gider within the same
        // inclusive date range, taken from the cash table rather than from the sales.
        decimal genel = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`cikis`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'genel_gider' AND `tarih` >= ? AND `tarih` <= ?", bas, bit);
        var ozet = Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Satılan araç", n.ToString(Inv), "arac", "mavi"),
            Ui.Istatistik("Net kâr (araç bazında)", P(netKar), "para", "yesil",
                n > 0 ? "Araç başı " + P(netKar / n) : null),
            Ui.Istatistik("Genel giderler", P(genel), "fis", "turuncu", "Kira, personel, elektrik…"),
            Ui.Istatistik("Tam net kâr", P(netKar - genel), "grafik",
                netKar - genel >= 0 ? "yesil" : "kirmizi", "Genel gider payı düşülmüş"),
        });
        // The footer array has one cell per column (ten), with null for the columns that are not
        // summed. The row-click index i addresses liste directly because satirlar was built one
        // row per sale in the same order.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Satış"), new TabloSutunu("Araç", false, "2*", 160),
            new TabloSutunu("Maliyet", sayi: true), new TabloSutunu("Satış bedeli", sayi: true),
            new TabloSutunu("KDV", sayi: true), new TabloSutunu("Komisyon + prim", sayi: true),
            new TabloSutunu("Sermaye", sayi: true), new TabloSutunu("Net kâr", sayi: true),
            new TabloSutunu("Kâr %", sayi: true), new TabloSutunu("Gün", sayi: true),
        }, satirlar, new object[]
        {
            Ui.Kalin("Toplam"), null, Ui.Kalin(P(maliyet)), Ui.Kalin(P(satis)),
            Ui.Kalin(P(kdv)), null, null, Ui.Kalin(P(netKar)), null, null,
        }, i => Gezgin.Ac("satis", liste[i].Id), "Bu dönemde satış yok.", true, null, true);
        return Ui.Dikey(16,
            DonemFormu(b, bas, bit),
            ozet,
            Ui.Kart(tablo, "Satılan araçlar",
                yardimci: Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)));
    }

    /// <summary>Stoktaki değer ve yaş: hangi araçlar parayı sıkıştırıyor.
    /// Maliyet/kâr sütunlarına yetki (Gk.Yetkili).</summary>
    public static object StokYaslanma(Uygulama app, SayfaBaglami b)
    {
        bool yetkili = Gk.Yetkili(app);
        // Every bucket in Gk.StokDilimleri starts at zero, so empty age ranges still appear in the
        // chart and the table. StokDilimi must return one of these keys, otherwise the indexer
        // throws.
        var dilim = Gk.StokDilimleri.ToDictionary(d => d,
            _ => (c: 0, maliyet: 0m, ilan: 0m, kar: 0m, sermaye: 0m));
        var araclar = new List<(Kayit arac, int gun)>();
        foreach (var a in app.Listele("arac", new Kosul { ["durum"] = Gk.Stokta }, "alis_tarihi ASC", 500))
        {
            var v = Gk.AracBirlestir(app, a);
            int gun = Gk.StokGun(v);
            string dl = Gk.StokDilimi(gun);
            var d0 = dilim[dl];
            // The tuple is a value, so the updated totals are written back into the dictionary
            // instead of being changed in place.
            dilim[dl] = (d0.c + 1, d0.maliyet + v.Ondalik("toplam_maliyet"),
                d0.ilan + v.Ondalik("ilan_fiyati"), d0.kar + v.Ondalik("beklenen_kar"),
                d0.sermaye + Gk.GunlukSermaye(app, v.Ondalik("toplam_maliyet")));
            araclar.Add((v, gun));
        }
        var dilimSatir = dilim.Select(kv =>
        {
            var hucreler = new List<object>
            {
                kv.Key,
                kv.Value.c.ToString(Inv),
                P(kv.Value.ilan),
            };
            // Cost, expected profit and capital cells are added only for authorised users. The
            // header list below adds the matching three columns under the same condition, so rows
            // and headers stay at three or six columns together.
            if (yetkili)
            {
                hucreler.AddRange(new object[] { P(kv.Value.maliyet), P(kv.Value.kar), P(kv.Value.sermaye) });
            }
            return hucreler.ToArray();
        }).ToList();
        var tabloSt = new List<TabloSutunu>
        {
            new("Stok günü", false, "*"),
            new("Araç", true),
            new("İlan değeri", true),
        };
        if (yetkili)
        {
            tabloSt.AddRange(new[]
            {
                new TabloSutunu("Toplam maliyet", true),
                new TabloSutunu("Beklenen kâr", true),
                new TabloSutunu("Günlük sermaye maliyeti", true),
            });
        }
        var dilimKart = Ui.Kart(Ui.Dikey(14, Ui.CubukGrafik(
                dilim.Select(kv => (etiket: kv.Key, deger: (double)kv.Value.c)),
                "sayi", 160, "ana"),
            Ui.Tablo(tabloSt, dilimSatir, null, null, "Kayıt bulunamadı.", true, null, true)),
            "Yaş dilimleri");
        // The vehicles are reversed from their purchase-date ascending order, and the row-click
        // handler indexes ters so the vehicle that opens matches the clicked row.
        var ters = Enumerable.Reverse(araclar).ToList();
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Araç", false, "2*"),
            new TabloSutunu("Durum"),
            new TabloSutunu("Gün", true),
            new TabloSutunu("İlan fiyatı", true),
        }, ters.Select(x => new object[]
        {
            app.GorunumAdi("arac", x.arac),
            Ui.SecimRozeti(app, "arac", "durum", x.arac["durum"]),
            Ui.Rozet(x.gun.ToString(Inv), Gk.StokRenk(app, x.gun), true),
            x.arac.Ondalik("ilan_fiyati") > 0 ? P(x.arac["ilan_fiyati"]) : "—",
        }).ToList(), null, i => Gezgin.Ac("arac", ters[i].arac.Id), "Stokta araç yok.", true, null, false);
        return Ui.Dikey(16, dilimKart, Ui.Kart(tablo, "Stoktaki araçlar (en eskiden)"));
    }

    // ── KDV özel matrah ──

    /// <summary>KDV dökümü: dönemdeki her satışın rejimi, matrahı ve KDV'si.</summary>
    public static object KdvDokumu(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = Donem(b);
        var liste = app.Listele("satis", new Kosul
        {
            ["durum"] = Gk.Kesin,
            ["satis_tarihi >="] = bas,
            ["satis_tarihi <="] = bit,
        }, "satis_tarihi ASC", 2000);
        // Sale price, special base and VAT are summed into the footer; the purchase price and the
        // rate are shown per row only.
        decimal toplam = 0, matrah = 0, kdv = 0;
        var satirlar = new List<object[]>();
        foreach (var s in liste)
        {
            // The vehicle lookup can come back null; in that case plate and chassis fall back to
            // empty text and the purchase price to 0.
            var a = Gk.Arac(app, s.Tam("arac_id"));
            toplam += s.Ondalik("satis_bedeli");
            matrah += s.Ondalik("ozel_matrah");
            kdv += s.Ondalik("kdv_tutari");
            satirlar.Add(new object[]
            {
                Tr.TarihBicim(s["satis_tarihi"]),
                Cevir.Bos(s["fatura_no"]) ? "—" : s.Metin("fatura_no"),
                app.GorunumAdi("cari", s.Tam("alici_id")),
                Ui.IkiSatir(a?.Metin("plaka") ?? "", a?.Metin("sasi_no")),
                Gk.Ad(Gk.SatisRejim, s["kdv_rejimi"], ""),
                P(s["satis_bedeli"]),
                P(a?.Ondalik("alis_bedeli") ?? 0),
                P(s["ozel_matrah"]),
                "%" + Tr.SayiKisa(s["kdv_orani"], 4),
                Ui.Kalin(P(s["kdv_tutari"])),
                Ui.SecimRozeti(app, "satis", "fatura_durumu", s["fatura_durumu"]),
            });
        }
        // The download uses the same bas/bit as the table on screen, so the file and the listing
        // cover the same period.
        var indir = Ui.Buton("Mali müşavir için dosya", "hayalet", "indir",
            () => SatisKontrolSayfasi.KdvDosyasi(app, bas, bit));
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Tarih"), new TabloSutunu("Fatura no"), new TabloSutunu("Alıcı", false, "1.5*", 120),
            new TabloSutunu("Plaka / şasi"), new TabloSutunu("Rejim", false, "1.4*", 120, true),
            new TabloSutunu("Satış bedeli", sayi: true), new TabloSutunu("Alış bedeli", sayi: true),
            new TabloSutunu("Matrah", sayi: true), new TabloSutunu("Oran", sayi: true),
            new TabloSutunu("KDV", sayi: true), new TabloSutunu("Fatura"),
        }, satirlar, new object[]
        {
            Ui.Kalin("Toplam"), null, null, null, null,
            Ui.Kalin(P(toplam)), null, Ui.Kalin(P(matrah)), null, Ui.Kalin(P(kdv)), null,
        }, i => Gezgin.Ac("satis", liste[i].Id), "Bu dönemde satış yok.", true, null, true);
        return Ui.Dikey(16,
            DonemFormu(b, bas, bit),
            Ui.Kart(tablo, "KDV özel matrah dökümü", eylem: indir),
            Ui.Ipucu("Oranlar Firma ve ayarlar sayfasındaki değerlerden gelir; mali müşavirinizle teyit edin. Konsinye satışlarda matrah, galerinin komisyon gelirinin KDV hariç tutarıdır."));
    }

    // ── Vadeli alacak ──

    /// <summary>Açık senet/çek alacaklarını gecikmeye göre dilimler ve
    /// borçlu bazında toplar.</summary>
    public static object VadeliAlacak(Uygulama app, SayfaBaglami b)
    {
        // The bucket order here sets the order of the chart bars and the table rows, and every
        // bucket is shown even when it is empty.
        var dilimler = new List<string>
        {
            "Vadesi gelmemiş", "0–30 gün gecikmiş", "31–60 gün gecikmiş",
            "61–90 gün gecikmiş", "90+ gün gecikmiş", "Protestolu / icrada",
        };
        var dilim = dilimler.ToDictionary(x => x, _ => 0m);
        var borclular = new Dictionary<long, (decimal kalan, decimal geciken, int adet, string? eskiVade)>();
        foreach (var x in app.Listele("senet_taksit", new Kosul { ["durum !="] = "odendi" }, "vade_tarihi ASC", 2000))
        {
            decimal k = x.Ondalik("kalan");
            // Remaining amounts of 0.009 or less are treated as settled, so leftovers below one
            // kuruş do not count as open debt.
            if (k <= 0.009m)
            {
                continue;
            }
            // A positive gun means the due date has passed. A note due 40 days ago gives 40 and
            // lands in "31–60", and a note due today gives 0 and counts as not yet due.
            int gun = Gk.GunFark(x["vade_tarihi"], Gk.Bugun());
            string durum = x.Metin("durum");
            // Protested or enforcement status comes before the day ranges, however late or early
            // the due date is.
            string d = durum is "protestolu" or "icrada" ? "Protestolu / icrada"
                : gun <= 0 ? "Vadesi gelmemiş"
                : gun <= 30 ? "0–30 gün gecikmiş"
                : gun <= 60 ? "31–60 gün gecikmiş"
                : gun <= 90 ? "61–90 gün gecikmiş" : "90+ gün gecikmiş";
            dilim[d] += k;
            long borc = x.Tam("borclu_id");
            // A debtor seen for the first time starts from a zeroed tuple with no oldest date.
            var (bk, bg, ba, ev) = borclular.TryGetValue(borc, out var mevcut) ? mevcut : (0m, 0m, 0, null);
            bk += k;
            ba++;
            if (gun > 0)
            {
                bg += k;
                // The rows come sorted by due date ascending, so the first overdue date a debtor
                // gets is already their earliest, and ??= keeps it.
                ev ??= x.Metin("vade_tarihi");
            }
            borclular[borc] = (bk, bg, ba, ev);
        }
        // The most overdue debtors come first; equal overdue amounts are ordered by total
        // remaining.
        var sirali = borclular.OrderByDescending(kv => kv.Value.geciken)
            .ThenByDescending(kv => kv.Value.kalan).ToList();
        var ozet = Ui.Dikey(14, Ui.CubukGrafik(
                dilim.Select(kv => (etiket: kv.Key, deger: (double)kv.Value)), "para", 170, "ana"),
            Ui.Tablo(new[] { new TabloSutunu("Dilim", false, "*"), new TabloSutunu("Kalan", true) },
                dilim.Select(kv =>
                    new object[] { kv.Key, P(kv.Value) }).ToList(),
                [Ui.Kalin("Toplam"), Ui.Kalin(P(dilim.Values.Sum()))],
                null, "Kayıt bulunamadı.", true, null, false));
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Borçlu", false, "2*"),
            new TabloSutunu("Senet", true),
            new TabloSutunu("Kalan", true),
            new TabloSutunu("Geciken", true),
            new TabloSutunu("En eski geciken vade"),
        }, sirali.Select(kv => new object[]
        {
            app.GorunumAdi("cari", kv.Key),
            kv.Value.adet.ToString(Inv),
            P(kv.Value.kalan),
            kv.Value.geciken > 0 ? GkArayuz.Renkli(P(kv.Value.geciken), "DangerBrush", true) : "—",
            kv.Value.eskiVade is null ? "—" : Tr.TarihBicim(kv.Value.eskiVade),
        }).ToList(), null, i => Gezgin.Liste("senet_taksit", new { borclu_id = sirali[i].Key }),
            "Açık senet / çek alacağı yok.", true, null, false);
        return Ui.Dikey(16, Ui.Kart(ozet, "Senet / çek alacak yaşlandırma"),
            Ui.Kart(tablo, "Borçlu bazında"));
    }
}
