/*
 * Shows one partner's share rows across vehicles with their totals, lets a permitted user settle
 * the selected rows of sold vehicles, and exports the same figures as a PDF statement. Ciz
 * resolves the partner from the page's "ortak" parameter against Ortaklar, loads rows and sums
 * through Veri, and builds a selector, statistics, a table with checkboxes and the settlement
 * controls. The settle button calls Hesaplas, which passes each still-open row to Gk.OrtakHesaplas
 * inside one app.Db.Islem call, then refreshes the page. Dokum reuses Ortaklar and Veri, so the
 * PDF shows the same rows and totals as the screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace GaleriKar;

public static class OrtakHesaplasmaSayfasi
{
    /// <summary>
    /// Invariant culture keeps partner ids and the settlement date (yyyy-MM-dd) independent of the
    /// user's regional settings, so selector values parse back to the same ids.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The same text appears as a hint under the page table and as a note in the PDF statement.
    /// </summary>
    private const string Aciklama = "Bakiye = sermaye + ortağın ödediği masraf + kâr / zarar payı − ödenen. " +
                                    "Pozitif bakiye galerinin ortağa borcudur. Kâr payı, satışın net kârı + sermaye maliyeti üzerinden pay oranıyla hesaplanır.";

    /// <summary>
    /// A user with role "ortak" sees only the accounts returned by Gk.OrtakCariler, with id 0
    /// dropped. Any other user sees up to 500 accounts of type "ortak", ordered by title. The
    /// result serves both as the list of allowed ids and as the source of display names.
    /// </summary>
    private static Dictionary<long, string> Ortaklar(Uygulama app)
    {
        var sonuc = new Dictionary<long, string>();
        if (app.Kimlik.Rol == "ortak")
        {
            foreach (var id in Gk.OrtakCariler(app).Where(c => c != 0))
                sonuc[id] = app.GorunumAdi("cari", id);
        }
        else
        {
            foreach (var c in app.Listele("cari", new Kosul { ["tur"] = "ortak" }, orderBy: "unvan ASC", limit: 500))
                sonuc[c.Id] = c.Metin("unvan");
        }
        return sonuc;
    }

    /// Seçili araç pay satırlarını hesaplaşır. Pozitif net bakiye ödeme, negatif tahsilattır.
    public static (int Sayi, decimal Toplam) Hesaplas(Uygulama app, long ortak, IEnumerable<long> satirlar, string hesap, string tarih)
    {
        var sayi = 0;
        var toplam = 0m;
        // An account key that Gk.Hesaplar does not contain falls back to "banka_1".
        if (!Gk.Hesaplar.ContainsKey(hesap)) hesap = "banka_1";
        app.Db.Islem(() =>
        {
            foreach (var id in satirlar)
            {
                var satir = app.Bul("arac_ortak", id);
                // A row is skipped when it no longer exists, belongs to a different partner than
                // the one given, or is already marked "hesaplasildi". Skipped rows add nothing to
                // the count or the total.
                if (satir is null || satir.Tam("ortak_id") != ortak
                    || satir.Metin("hesaplasma_durumu") == "hesaplasildi") continue;
                toplam += Gk.OrtakHesaplas(app, id, hesap, tarih);
                sayi++;
            }
        });
        return (sayi, toplam);
    }

    /// <summary>
    /// O is the share row, A its vehicle, and Satis the final sale record, which is filled only for
    /// sold vehicles. Uygun decides whether the row gets a selection checkbox.
    /// </summary>
    private sealed record Satir(Kayit O, Kayit A, Kayit? Satis, bool Uygun);

    /// <summary>
    /// Totals add up the stored columns of each share row and do not recompute them. An id of 0
    /// gives an empty list and all-zero totals.
    /// </summary>
    private static (List<Satir> Satirlar, decimal Sermaye, decimal Masraf, decimal Kar, decimal Odenen, decimal Bakiye) Veri(Uygulama app, long secili, bool yetkili)
    {
        var satirlar = new List<Satir>();
        var sermaye = 0m;
        var masraf = 0m;
        var kar = 0m;
        var odenen = 0m;
        var bakiye = 0m;
        if (secili == 0) return (satirlar, 0, 0, 0, 0, 0);
        // Rows come newest first, ordered by id descending. A row whose vehicle cannot be found is
        // left out of both the list and the totals.
        foreach (var o in app.Db.Satirlar("SELECT * FROM `arac_ortak` WHERE `ortak_id` = ? ORDER BY `id` DESC", secili))
        {
            var a = app.Bul("arac", o.Tam("arac_id"));
            if (a is null) continue;
            sermaye += o.Ondalik("sermaye_katkisi");
            masraf += o.Ondalik("odedigi_masraf");
            kar += o.Ondalik("kar_payi");
            odenen += o.Ondalik("odenen_tutar");
            bakiye += o.Ondalik("bakiye");
            var satildi = a.Metin("durum") == "satildi";
            // Kâr / zarar hesabı kesinleşmiş net kâra dayanır; satılmamış araçta pay açık kalır.
            var uygun = yetkili && satildi && o.Metin("hesaplasma_durumu") == "acik";
            satirlar.Add(new Satir(o, a, satildi ? Gk.KesinSatis(app, a.Id) : null, uygun));
        }
        return (satirlar, sermaye, masraf, kar, odenen, bakiye);
    }

    /// <summary>
    /// If the id is not among the partners this user can see, the method returns without producing
    /// a document.
    /// </summary>
    public static void Dokum(Uygulama app, long secili)
    {
        if (!Ortaklar(app).TryGetValue(secili, out var ad)) return;
        var v = Veri(app, secili, false);
        var b = BelgeServisi.Yazici(app, "Ortaklık hesaplaşma dökümü", ad, null, Saat.Bugun);
        b.Kutu("Ortak", k =>
        {
            k.TanimTablosu(new[]
            {
                ("Ad soyad / ünvan", BelgeBicim.Kacis(ad)),
                ("Döküm tarihi", Tr.TarihBicim(Gk.Bugun())),
                ("Toplam bakiye", "**" + Tr.ParaBicim(v.Bakiye, "₺") + "**"),
            });
        });
        // Each row becomes nine string cells in the same order as the headers below. When the
        // vehicle is sold, the status cell also carries the sale date and net profit.
        var satirlar = v.Satirlar.Select(s => new[]
        {
            BelgeBicim.Kacis(app.GorunumAdi("arac", s.A)),
            app.Goster("arac", "durum", s.A["durum"]) + (s.Satis is null ? string.Empty
                : " " + Tr.TarihBicim(s.Satis["satis_tarihi"]) + " · net kâr " + Tr.ParaBicim(s.Satis["net_kar"], "₺")),
            "%" + Tr.SayiKisa(s.O["pay_yuzde"], 4),
            Tr.ParaBicim(s.O["sermaye_katkisi"], "₺"),
            Tr.ParaBicim(s.O["odedigi_masraf"], "₺"),
            Tr.ParaBicim(s.O["kar_payi"], "₺"),
            Tr.ParaBicim(s.O["odenen_tutar"], "₺"),
            "**" + Tr.ParaBicim(s.O["bakiye"], "₺") + "**",
            app.Goster("arac_ortak", "hesaplasma_durumu", s.O["hesaplasma_durumu"]),
        }).ToList();
        // The index list 2–7 selects the Pay through Bakiye columns. The footer row has nine cells
        // to match the nine headers.
        BelgeServisi.TabloYaz(b, new[]
        {
            "Araç", "Durum", "Pay", "Sermaye", "Ödediği masraf", "Kâr / zarar payı", "Ödenen", "Bakiye", "Hesaplaşma",
        }, satirlar, new[] { 2, 3, 4, 5, 6, 7 },
            new[]
            {
                "**Toplam**", string.Empty, string.Empty,
                "**" + Tr.ParaBicim(v.Sermaye, "₺") + "**",
                "**" + Tr.ParaBicim(v.Masraf, "₺") + "**",
                "**" + Tr.ParaBicim(v.Kar, "₺") + "**",
                "**" + Tr.ParaBicim(v.Odenen, "₺") + "**",
                "**" + Tr.ParaBicim(v.Bakiye, "₺") + "**", string.Empty,
            });
        b.Not(Aciklama);
        b.Imzalar(new Imza("Ortak", ad), new Imza("Galeri", app.Ayar("firma_adi") ?? string.Empty));
        // The exported file name ends with today's date.
        DisaAktar.Pdf(app, b, "ortak-hesaplasma-" + Tr.Bugun());
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var duzenleyen = Gk.Yetkili(app);
        var ortaklar = Ortaklar(app);
        // A missing or unknown partner id falls back to the first partner in the dictionary, so
        // the page always shows someone when any partner exists.
        var secili = (long)Gk.Sayi(b.Al("ortak"));
        if (!ortaklar.ContainsKey(secili)) secili = ortaklar.Count == 0 ? 0 : ortaklar.Keys.First();

        if (ortaklar.Count == 0)
        {
            return Ui.Kart(Ui.Bos("Tanımlı ortak yok. Cariler bölümünden türü \"Ortak / yatırımcı\" olan bir kart açın.", "kullanicilar"));
        }

        var v = Veri(app, secili, duzenleyen);
        var icerik = Ui.Dikey(16);

        // The selector appears only when there are two or more partners. Changing it writes the
        // new id into the page parameters and redraws the page.
        if (ortaklar.Count > 1)
        {
            var secim = Ui.Secim(null, ortaklar.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)), secili.ToString(Inv));
            secim.Width = 280;
            secim.Degisti += (_, _) => { b.Parametreler["ortak"] = secim.SeciliDeger; b.Yenile(); };
            icerik.Children.Add(Ui.Kart(GkArayuz.Satir(Ui.Yazi("Ortak", kalin: true), secim)));
        }

        icerik.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Araç", v.Satirlar.Count.ToString(Inv), "arac", "mavi"),
            Ui.Istatistik("Sermaye", Tr.ParaBicim(v.Sermaye, "₺"), "cuzdan", "mor"),
            Ui.Istatistik("Kâr / zarar payı", Tr.ParaBicim(v.Kar, "₺"), "para", v.Kar >= 0 ? "yesil" : "kirmizi"),
            Ui.Istatistik("Bakiye", Tr.ParaBicim(v.Bakiye, "₺"), "hesap",
                v.Bakiye > 0 ? "turuncu" : "gri", v.Bakiye > 0 ? "Galeri ortağa borçlu" : null),
        }));

        // Collects only the checkboxes of eligible rows. Each box starts checked and stores its
        // share-row id in Tag, which the settle button reads back.
        var secimler = new List<CheckBox>();
        var satirlar = v.Satirlar.Select(s =>
        {
            // An empty Border fills the checkbox column for ineligible rows so every row keeps ten
            // cells.
            FrameworkElement onay = new Border();
            if (s.Uygun)
            {
                var onayKutusu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = s.O.Id };
                secimler.Add(onayKutusu);
                onay = onayKutusu;
            }
            var arac = Ui.Dikey(2, Ui.SecimRozeti(app, "arac", "durum", s.A["durum"]));
            if (s.Satis is not null)
                arac.Children.Add(Ui.Yazi(Tr.TarihBicim(s.Satis["satis_tarihi"]) + " · net kâr " + Tr.ParaBicim(s.Satis["net_kar"], "₺"), true, 11.5, false, true));
            return new object[]
            {
                onay,
                app.GorunumAdi("arac", s.A),
                arac,
                "%" + Tr.SayiKisa(s.O["pay_yuzde"], 4),
                Tr.ParaBicim(s.O["sermaye_katkisi"], "₺"),
                Tr.ParaBicim(s.O["odedigi_masraf"], "₺"),
                Tr.ParaBicim(s.O["kar_payi"], "₺"),
                Tr.ParaBicim(s.O["odenen_tutar"], "₺"),
                Ui.Kalin(Tr.ParaBicim(s.O["bakiye"], "₺")),
                Ui.SecimRozeti(app, "arac_ortak", "hesaplasma_durumu", s.O["hesaplasma_durumu"]),
            };
        }).ToList();
        // Clicking row i opens the vehicle of v.Satirlar[i], which relies on the table rows
        // keeping the same order as v.Satirlar.
        var izgara = Ui.Tablo(new[]
        {
            new TabloSutunu(string.Empty, false, "34"),
            new TabloSutunu("Araç", false, "2*", 170),
            new TabloSutunu("Durum", false, "1.4*", 120),
            new TabloSutunu("Pay", true, "Auto"),
            new TabloSutunu("Sermaye", true, "Auto"),
            new TabloSutunu("Ödediği masraf", true, "Auto"),
            new TabloSutunu("Kâr / zarar payı", true, "Auto"),
            new TabloSutunu("Ödenen", true, "Auto"),
            new TabloSutunu("Bakiye", true, "Auto"),
            new TabloSutunu("Hesaplaşma", false, "Auto"),
        }, satirlar, new object[]
        {
            null, Ui.Kalin("Toplam"), null, null,
            Ui.Kalin(Tr.ParaBicim(v.Sermaye, "₺")),
            Ui.Kalin(Tr.ParaBicim(v.Masraf, "₺")),
            Ui.Kalin(Tr.ParaBicim(v.Kar, "₺")),
            Ui.Kalin(Tr.ParaBicim(v.Odenen, "₺")),
            Ui.Kalin(Tr.ParaBicim(v.Bakiye, "₺")), null,
        }, i => Gezgin.Ac("arac", v.Satirlar[i].A.Id), "Bu ortağın pay satırı yok.", true, null, true);

        var kart = Ui.Dikey(12, izgara);
        // The account, date and settle controls are added only when at least one row is eligible.
        if (secimler.Count > 0)
        {
            var hesap = Ui.Secim("Ödeme hesabı", Gk.Hesaplar, "banka_1");
            hesap.Width = 200;
            var tarih = Ui.Tarih("Tarih", Saat.Bugun);
            tarih.Width = 170;
            var dugme = Ui.Buton("Seçili satılmış araçlar için hesaplaş", "ana", "onay", () =>
            {
                // Permission is checked again at click time, not only when the page was drawn.
                if (!Gk.Yetkili(app)) { app.Bildir("hata", "Hesaplaşma için yetkiniz yok."); return; }
                var ids = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
                var sonuc = (Sayi: 0, Toplam: 0m);
                // If KayitIslemleri.Dene returns false, the handler stops without a notification
                // or refresh. Otherwise, with no account chosen it uses "banka_1", and with no
                // date it uses today's date from Gk.Bugun.
                if (!KayitIslemleri.Dene(app, () => sonuc = Hesaplas(app, secili, ids, hesap.SeciliDeger ?? "banka_1",
                    tarih.Deger?.ToString("yyyy-MM-dd", Inv) ?? Gk.Bugun()))) return;
                app.Bildir(sonuc.Sayi > 0 ? "basari" : "uyari",
                    sonuc.Sayi > 0
                        ? sonuc.Sayi + " araç için hesaplaşıldı; net " + Tr.ParaBicim(sonuc.Toplam, "₺")
                          + (sonuc.Toplam >= 0 ? " ortağa ödendi." : " ortaktan tahsil edildi.")
                        : "Hesaplaşılacak satır seçilmedi.");
                // Announces a change to arac_ortak with id 0, then redraws this page so settled
                // rows lose their checkboxes.
                KayitIslemleri.Duyur("arac_ortak", 0);
                b.Yenile();
            });
            dugme.VerticalAlignment = VerticalAlignment.Bottom;
            kart.Children.Add(GkArayuz.Satir(hesap, tarih, dugme));
        }
        icerik.Children.Add(Ui.Kart(kart, baslik: ortaklar[secili]));
        icerik.Children.Add(Ui.Ipucu(Aciklama));

        // The print action uses the partner resolved when this page was drawn.
        return new SayfaIcerigi(icerik) { Aksiyonlar = { Ui.Buton("Hesaplaşma dökümü", "hayalet", "yazdir", () => Dokum(app, secili)) } };
    }
}
