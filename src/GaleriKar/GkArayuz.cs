/*
 * Builds the WPF sections shown on vehicle, account, request, offer and sale detail screens, plus
 * one stock dashboard piece. Each method takes a Kayit record with the Uygulama instance, pulls
 * extra data through app.Db and the Gk helpers, and assembles Ui sections. Cost and profit figures
 * appear only when MaliyetGorur or Yetkili allows, and action buttons depend on app.Kimlik.Izin
 * checks. Buttons capture ids and values when the view is built and open prefilled new-record
 * forms through Gezgin. KuralTablosu renders the MevzuatKontrol results used by both the vehicle
 * and sale views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static GaleriKar.Gk;

namespace GaleriKar;

/// Araç galericiliği — sayfa ve detay yardımcıları.
public static class GkArayuz
{
    /// <summary>
    /// Stock days, scores and month numbers are formatted with the invariant culture, so their text
    /// does not depend on the current thread culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // --- Yerleşim yardımcıları ------------------------------------------------

    public static WrapPanel Dugmeler(params IEnumerable<UIElement> dugmeler)
    {
        var w = new WrapPanel();
        foreach (var d in dugmeler)
        {
            // Only FrameworkElement has a Margin; other UIElements are added without spacing. The
            // 8-unit right margin separates buttons that wrap onto several rows.
            if (d is FrameworkElement f) { f.Margin = new Thickness(0, 4, 8, 4); }
            w.Children.Add(d);
        }
        return w;
    }

    /// Etiket + chiplerden oluşan dar satır (tip, masraf türü, ekspertiz vb.).
    public static WrapPanel Satir(params UIElement[] ogeler)
    {
        var w = new WrapPanel();
        foreach (var o in ogeler)
        {
            // Same pattern as Dugmeler but with a 10-unit right gap, for label-and-chip rows.
            if (o is FrameworkElement f) { f.Margin = new Thickness(0, 4, 10, 4); }
            w.Children.Add(o);
        }
        return w;
    }

    /// Ağırlığa/duruma göre renkli yazı.
    public static TextBlock Renkli(string metin, string firca, bool kalin = false)
    {
        var y = Ui.Yazi(metin, sarili: true, boyut: 13, kalin: kalin);
        // A resource reference rather than a fixed brush, so the text follows the brush if the
        // resource is replaced later, for example on a theme change.
        y.SetResourceReference(TextBlock.ForegroundProperty, firca);
        return y;
    }

    // --- Kural tablosu (mevzuat bölümü) ---------------------------------------

    /// Durum rozetli, geçilemez kurallarda uyarı notlu tablo.
    public static UIElement KuralTablosu(IEnumerable<Kural> kurallar)
    {
        // Both maps are indexed with k.Durum, so every rule must carry one of these four keys; any
        // other value makes the indexer throw KeyNotFoundException.
        var renk = new Dictionary<string, string>
        {
            ["gecti"] = "yesil", ["kaldi"] = "kirmizi", ["muaf"] = "gri", ["bilgi"] = "mavi",
        };
        var ad = new Dictionary<string, string>
        {
            ["gecti"] = "Uygun", ["kaldi"] = "Engel", ["muaf"] = "Muaf", ["bilgi"] = "Bilgi",
        };
        var satirlar = kurallar.Select(k =>
        {
            UIElement durum = Ui.Rozet(ad[k.Durum], renk[k.Durum], true);
            // Only a failed rule flagged Gecilemez gets the extra note; the badge is wrapped in a
            // StackPanel so the note sits under it in the same cell.
            if (k.Durum == "kaldi" && k.Gecilemez)
            {
                var s = new StackPanel();
                s.Children.Add(durum);
                s.Children.Add(Ui.Yazi("geçilemez", soluk: true, boyut: 11));
                durum = s;
            }
            // Each row holds three cells in column order: rule name, status element, wrapped
            // message.
            return new object[] { Ui.Kalin(k.Ad), durum, Ui.Yazi(k.Mesaj, sarili: true, boyut: 12.5) };
        }).ToList();
        return Ui.Tablo(new[]
        {
            new TabloSutunu("Kural", false, "1.2*", 0, true),
            new TabloSutunu("Durum"),
            new TabloSutunu("Açıklama", false, "2.4*", 0, true),
        }, satirlar);
    }

    /// <summary>
    /// Accepts the raw object from a record field so values like a["alis_bedeli"] can be formatted
    /// without converting them first.
    /// </summary>
    static string Para(object x) => Tr.ParaBicim(x, "₺");

    // --- Araç detayı ----------------------------------------------------------

    /// Kartın ekleri (maliyet + uyum + akış-bağlı satar).
    public static UIElement AracDetay(Kayit kart, Uygulama app)
    {
        // Later reads use the merged record a, not the raw card, so fields such as toplam_maliyet
        // and beklenen_kar come from AracBirlestir.
        Kayit a = AracBirlestir(app, kart);
        long id = a.Id;
        int gun = StokGun(a);
        // stokta gates the rule check, matching requests and sale actions further down.
        bool stokta = Stokta.Contains(a.Metin("durum"));
        var kok = Ui.Dikey(14);

        // Users who pass MaliyetGorur get the cost and profit section; everyone else gets only
        // prices and stock days.
        if (MaliyetGorur(app))
        {
            string aRejim = a.MetinVeyaNull("alis_kdv_rejimi");
            var mali = new List<UIElement>
            {
                Ui.Istatistik("Alış bedeli", Para(a["alis_bedeli"]), "cuzdan", "mavi",
                    aRejim != null ? Ad(AlisRejim, aRejim) : null),
                Ui.Istatistik("Masraf toplamı", Para(a["masraf_toplami"]), "alet", "turuncu",
                    a.Ondalik("indirilemeyen_kdv") > 0
                        ? "İndirilemeyen KDV: " + Para(a["indirilemeyen_kdv"])
                        : "Maliyete giren, KDV hariç"),
                Ui.Istatistik("Toplam maliyet", Para(a["toplam_maliyet"]), "hesap", "mor"),
            };
            // A final sale record is looked up only for sold vehicles; for any other status the
            // tile shows expected profit instead of realised profit.
            Kayit satis = a.Metin("durum") == "satildi" ? KesinSatis(app, id) : null;
            if (satis != null)
            {
                mali.Add(Ui.Istatistik("Net kâr", Para(satis["net_kar"]), "para",
                    satis.Ondalik("net_kar") >= 0 ? "yesil" : "kirmizi",
                    "%" + Tr.SayiKisa(satis["kar_yuzde"], 4) + " · " + satis.Tam("stok_gun") + " gün"));
            }
            else
            {
                object beklenen = a["beklenen_kar"];
                // With no beklenen_kar value the tile shows "—" instead of formatting null.
                mali.Add(Ui.Istatistik("Beklenen kâr", beklenen != null ? Para(beklenen) : "—",
                    "para", a.Ondalik("beklenen_kar") >= 0 ? "yesil" : "kirmizi",
                    "İlan fiyatından, KDV sonrası"));
            }
            // Yavaş dönen stokta en somut maliyet: sermaye.
            decimal gunluk = GunlukSermaye(app, a.Ondalik("toplam_maliyet"));
            // The note mixes plain strings with (text, true) tuples, the form Ui.ZenginYazi takes
            // here.
            var notlar = new List<object> { "Stok günü: ", (gun.ToString(Inv), true) };
            if (gunluk > 0)
            {
                // Accumulated cost is the daily figure times stock days: for example, 150 ₺ a day
                // over 40 days shows 6000 ₺. These parts are skipped when the daily figure is zero
                // or less.
                notlar.AddRange(new object[] { " · Günlük sermaye maliyeti: ", (Tr.ParaBicim(gunluk, "₺"), true),
                    " · Bugüne kadar: ", (Tr.ParaBicim(gunluk * gun, "₺"), true) });
            }
            if (a.Ondalik("taban_fiyat") > 0)
            {
                notlar.AddRange(new object[] { " · Taban fiyat: ", (Para(a["taban_fiyat"]), true) });
            }
            TextBlock not = Ui.ZenginYazi(notlar.ToArray());
            not.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var maliStack = Ui.Dikey(10,
                Ui.Izgara(mali, sutun: 2, araAralik: 10),
                not);
            if (a.Metin("mulkiyet") == "ortak")
            {
                // Shares are summed per vehicle, with 0 when there are no rows, then rounded to
                // two decimals.
                decimal pay = Yuvarla(app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(`pay_yuzde`),0) FROM `arac_ortak` WHERE `arac_id` = ?", id), 2);
                // A tolerance of 0.01 accepts a rounded sum of 99.99, while 99.98 shows the
                // warning.
                maliStack.Children.Add(Math.Abs(pay - 100) <= 0.01m
                    ? (UIElement)Ui.Ipucu("Ortaklık payları toplamı %100.")
                    : Ui.Uyari("Ortaklık paylarının toplamı %" + Tr.SayiKisa(pay, 4) +
                               "; satıştan önce %100 olmalı (galerinin payı da bir satırdır)."));
            }
            kok.Children.Add(Ui.Bolum("Maliyet ve kâr", maliStack));
        }
        else
        {
            // Maliyeti görmeyen kullanıcı: fiyatlar ve stok günü.
            var port = new List<UIElement>
            {
                Ui.Istatistik("İlan fiyatı",
                    a.Ondalik("ilan_fiyati") > 0 ? Para(a["ilan_fiyati"]) : "—", "etiket", "mavi"),
                Ui.Istatistik("Taban fiyat",
                    a.Ondalik("taban_fiyat") > 0 ? Para(a["taban_fiyat"]) : "—", "kilit", "turuncu"),
                Ui.Istatistik("Stok günü", gun.ToString(Inv), "takvim", StokRenk(app, gun)),
            };
            kok.Children.Add(Ui.Bolum("Satış bilgisi",
                Ui.Izgara(port, sutun: 2, araAralik: 10)));
        }

        if (stokta)
        {
            // Simulates a sale today at the current km and listing price, so the table answers
            // whether the car could be sold now.
            var kurallar = MevzuatKontrol(app, a,
                new Kayit { ["satis_tarihi"] = Bugun(), ["teslim_km"] = a.Tam("km_guncel"),
                            ["satis_bedeli"] = a.Ondalik("ilan_fiyati") });
            kok.Children.Add(Ui.Bolum("Bugün satılsa: mevzuat kontrolü", Ui.Dikey(6,
                Ui.Ipucu("Güncel km ve ilan fiyatıyla"), KuralTablosu(kurallar))));
        }

        // Eşleşen talepler — araç detayı: "bu araca uyan müşteri" bakış açısı.
        if (stokta && app.Kimlik.Izin("talep", "oku"))
        {
            // The empty-request message in TalepDetay presents 60 as the minimum score, and the
            // same argument is passed here.
            var talepler = EslesenTalepler(app, a, 60);
            if (talepler.Count > 0)
            {
                // At most six matches are shown. liste is kept because the row-click handler maps
                // row index i back into it, so rows must stay in the same order.
                var liste = talepler.Take(6).ToList();
                // Scores of 80 or more get a green badge, and lower ones yellow.
                var satirlar = liste.Select(x => new object[]
                {
                    x.Kayit.Metin("talep_no"),
                    app.GorunumAdi("cari", x.Kayit.Tam("musteri_id")),
                    x.Kayit.Ondalik("butce_max") > 0 ? Para(x.Kayit["butce_max"]) : "—",
                    Ui.Rozet(x.Puan.ToString(Inv), x.Puan >= 80 ? "yesil" : "sari", true),
                }).ToList();
                kok.Children.Add(Ui.Bolum("Bu araçla eşleşen açık talepler",
                    Ui.Tablo(new[]
                    {
                        new TabloSutunu("Talep"),
                        new TabloSutunu("Müşteri", oran: "*"),
                        new TabloSutunu("Bütçe (en çok)", true),
                        new TabloSutunu("Puan", true),
                    }, satirlar, satirAc: i => Gezgin.Ac("talep", liste[i].Kayit.Id))));
            }
        }

        var eylemler = new List<UIElement>();
        // Offer and deposit buttons need an in-stock car that is not in the alim_asamasinda state.
        // The deposit button is also hidden once the car is already kaporali.
        if (stokta && a.Metin("durum") != "alim_asamasinda")
        {
            // Alım aşamasındaki kartın satış eylemleri yok.
            if (app.Kimlik.Izin("teklif", "yaz"))
            {
                // The new offer is prefilled with the listing price as it was when the detail was
                // built.
                eylemler.Add(Ui.Buton("Teklif hazırla", "ikincil", "hesap",
                    () => Gezgin.YeniKayit("teklif", new { arac_id = id, satis_fiyati = a["ilan_fiyati"] })));
            }
            if (app.Kimlik.Izin("kapora", "yaz") && a.Metin("durum") != "kaporali")
            {
                eylemler.Add(Ui.Buton("Kapora al", "ikincil", "cuzdan",
                    () => Gezgin.YeniKayit("kapora", new { arac_id = id, anlasilan_fiyat = a["ilan_fiyati"] })));
            }
        }
        // The expense action is hidden only for sahibine_iade; it does not depend on stokta.
        if (app.Kimlik.Izin("arac_masraf", "yaz") && a.Metin("durum") != "sahibine_iade")
        {
            eylemler.Add(Ui.Buton("Masraf ekle", "hayalet", "alet",
                () => Gezgin.YeniKayit("arac_masraf", new { arac_id = id })));
        }
        if (app.Kimlik.Izin("ekspertiz", "yaz"))
        {
            // The appraisal form is prefilled as satis_oncesi with the current km; this needs only
            // the ekspertiz write permission.
            eylemler.Add(Ui.Buton("Ekspertiz ekle", "hayalet", "sertifika",
                () => Gezgin.YeniKayit("ekspertiz", new { arac_id = id, tur = "satis_oncesi", km = a["km_guncel"] })));
        }
        if (stokta && a.Metin("durum") != "alim_asamasinda")
        {
            // The share text is built once when the view is created; the button opens the WhatsApp
            // link built from it.
            string metin = PaylasimMetni(app, a);
            eylemler.Add(Ui.Buton("WhatsApp'ta paylaş", "basari", "whatsapp",
                () => Ileti.Baglanti(WaUrl(metin)), "Maliyet bilgisi içermez"));
        }
        // The button row is added only when at least one permission check produced a button.
        if (eylemler.Count > 0) { kok.Children.Add(Dugmeler(eylemler)); }
        return kok;
    }

    // --- Cari detayı ----------------------------------------------------------

    public static UIElement CariDetay(Kayit c, Uygulama app)
    {
        // Returns null for users who fail Yetkili, so the caller gets no section at all.
        if (!Yetkili(app)) { return null; }
        long id = c.Id;
        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Açık alacak (senet + ödemesi eksik satış)",
                Tr.ParaBicim(CariAlacak(app, id), "₺"), "cuzdan", "turuncu"),
        };
        // One query returns both the count and the summed balance of partnership rows for this
        // account; COALESCE keeps the sum at 0 when there are no rows.
        Kayit ortaklik = app.Db.Satir(
            "SELECT COUNT(*) AS n, COALESCE(SUM(`bakiye`),0) AS b FROM `arac_ortak` WHERE `ortak_id` = ?", id);
        // The tile appears only when the account is a partner in at least one vehicle. A positive
        // balance is coloured purple, and clicking opens the settlement page filtered to this
        // account.
        if (ortaklik != null && ortaklik.Tam("n") > 0)
        {
            ozet.Add(Ui.Istatistik("Ortaklık bakiyesi", Para(ortaklik["b"]),
                "kullanicilar", ortaklik.Ondalik("b") > 0 ? "mor" : "gri",
                ortaklik.Tam("n") + " araç · pozitifse galeri ortağa borçlu",
                () => Gezgin.Sayfa("ortak-hesaplasma", new { ortak = id })));
        }
        long alis = app.Db.DegerTam("SELECT COUNT(*) FROM `arac_alis` WHERE `satici_id` = ?", id);
        // Only sales in odeme_bekliyor or tamamlandi count toward the purchase and sale figure.
        long satis = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `satis` WHERE `alici_id` = ? AND `durum` IN ('odeme_bekliyor','tamamlandi')", id);
        ozet.Add(Ui.Istatistik("Alış / satış", alis + " / " + satis, "arac", "mavi"));
        return Ui.Bolum("Cari özeti", Ui.Izgara(ozet, sutun: 2, araAralik: 10));
    }

    // --- Talep detayı ---------------------------------------------------------

    public static UIElement TalepDetay(Kayit t, Uygulama app)
    {
        // At most ten matches are kept, and the row-click handler indexes this same list.
        var liste = EslesenAraclar(app, t, 60).Take(10).ToList();
        // With no match, the section holds only an empty-state message and no table.
        if (liste.Count == 0)
        {
            return Ui.Bolum("Eşleşen stok araçları", Ui.Bos(
                "Stokta bu kriterlere uyan (puanı 60 ve üstü) araç yok.", "arac"));
        }
        bool teklifYaz = app.Kimlik.Izin("teklif", "yaz");
        var satirlar = liste.Select(x =>
        {
            Kayit a = x.Kayit;
            // The last cell is null when the user cannot write offers, which leaves that column
            // empty. Otherwise the button prefills vehicle, customer, request and listing price.
            return new object[]
            {
                Ui.IkiSatir(app.GorunumAdi("arac", a),
                    a.Metin("model_yili") + " · " + Tr.SayiBicim(a.Tam("km_guncel"), 0) + " km"),
                a.Ondalik("ilan_fiyati") > 0 ? Para(a["ilan_fiyati"]) : "—",
                Ui.Rozet(x.Puan.ToString(Inv), x.Puan >= 80 ? "yesil" : "sari", true),
                teklifYaz ? Ui.Buton("Teklif", "hayalet", "hesap",
                    () => Gezgin.YeniKayit("teklif",
                        new { arac_id = a.Id, musteri_id = t["musteri_id"], talep_id = t.Id, satis_fiyati = a["ilan_fiyati"] })) : null,
            };
        }).ToList();
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Araç", oran: "*"),
            new TabloSutunu("İlan fiyatı", true),
            new TabloSutunu("Puan", true),
            new TabloSutunu(""),
        }, satirlar, satirAc: i => Gezgin.Ac("arac", liste[i].Kayit.Id));
        // The hint lists the score weights, which add up to 100.
        return Ui.Bolum("Eşleşen stok araçları", Ui.Dikey(6,
            Ui.Ipucu("Marka 25 · model 10 · bütçe 25 · yıl 15 · km 10 · yakıt 10 · vites 5"), tablo));
    }

    // --- Teklif detayı --------------------------------------------------------

    public static UIElement TeklifDetay(Kayit t, Uygulama app)
    {
        // Net offer price is price minus discount, for example 500000 − 20000 = 480000. This
        // figure feeds the offer tile and the deposit and sale buttons below.
        decimal fiyat = t.Ondalik("satis_fiyati") - t.Ondalik("indirim");
        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Teklif fiyatı", Tr.ParaBicim(fiyat, "₺"), "etiket", "mavi"),
            Ui.Istatistik("Kredi tutarı", Para(t["kredi_tutari"]), "kart", "mor"),
            Ui.Istatistik("Aylık taksit",
                !Cevir.Bos(t["aylik_taksit"]) ? Para(t["aylik_taksit"]) : "—", "takvim", "turuncu",
                !Cevir.Bos(t["vade_ay"]) ? t.Tam("vade_ay") + " ay · toplam " + Para(t["toplam_geri_odeme"]) : null),
        };
        if (Yetkili(app))
        {
            decimal? kar = TeklifKar(app, t);
            // A missing profit estimate shows "—", and GetValueOrDefault turns null into 0, so
            // that case is coloured green.
            ozet.Add(Ui.Istatistik("Galeri tahmini kârı", kar.HasValue ? Tr.ParaBicim(kar, "₺") : "—",
                "para", kar.GetValueOrDefault() >= 0 ? "yesil" : "kirmizi", "Takas zararı düşülmüş, KDV sonrası"));
        }
        var icerik = Ui.Dikey(10, Ui.Izgara(ozet, sutun: 2, araAralik: 10));

        if (!Cevir.Bos(t["kredi_limit_uyarisi"]))
        {
            icerik.Children.Add(Ui.Uyari(t.Metin("kredi_limit_uyarisi")));
        }

        // Ödeme planı — taksit, kalan anaparanın faizi ve BSMV + KKDF ile ayrıştırılır.
        decimal kredi = t.Ondalik("kredi_tutari");
        int vade = (int)t.Tam("vade_ay");
        // The plan is built only when loan amount, term and monthly instalment are all positive.
        if (kredi > 0 && vade > 0 && t.Ondalik("aylik_taksit") > 0)
        {
            // The stored monthly rate is a percentage: 2 becomes 0.02.
            decimal aylik = t.Ondalik("aylik_faiz") / 100m;
            // The two tax rates are added before dividing: 15 + 15 gives 0.30, applied to each
            // month's interest.
            decimal vergi = (AyarSayi(app, "bsmv_orani", 15) + AyarSayi(app, "kkdf_orani", 15)) / 100m;
            decimal kalanAna = kredi;
            var plan = new List<object[]>();
            // The loop stops at 120 rows, whatever the term.
            for (int ay = 1; ay <= Math.Min(vade, 120); ay++)   // en fazla 120 satır
            {
                decimal faiz = kalanAna * aylik;
                decimal bsmv = faiz * vergi;
                // Principal is the instalment minus interest and tax. Example: with a 100000 loan
                // at 0.02 and 0.30, month one has 2000 interest and 600 tax, so a 10000 instalment
                // repays 7400. In the final month the whole remaining balance is paid.
                decimal ana = (ay == vade) ? kalanAna : t.Ondalik("aylik_taksit") - faiz - bsmv;
                // The balance is clamped at zero so rounding or an oversized principal cannot show
                // a negative remainder.
                kalanAna = Math.Max(0, kalanAna - ana);
                // The taksit column is recomputed as ana + faiz + bsmv, so the final month can
                // differ from the stored instalment.
                plan.Add(new object[]
                {
                    ay.ToString(Inv),
                    Tr.ParaBicim(ana + faiz + bsmv, "₺"),
                    Tr.ParaBicim(ana, "₺"),
                    Tr.ParaBicim(faiz, "₺"),
                    Tr.ParaBicim(bsmv, "₺"),
                    Tr.ParaBicim(kalanAna, "₺"),
                });
            }
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Ay"), new TabloSutunu("Taksit", true, "*"),
                new TabloSutunu("Anapara", true, "*"), new TabloSutunu("Faiz", true, "*"),
                new TabloSutunu("BSMV + KKDF", true, "*"),
                new TabloSutunu("Kalan anapara", true, "*"),
            }, plan, null, null, "Kayıt bulunamadı.", true, null, true);
            // The table starts collapsed, and the button below toggles it between Collapsed and
            // Visible.
            tablo.Visibility = Visibility.Collapsed;         // gerektiğinde açılır
            var ac = Ui.Buton("Ödeme planı (" + vade + " taksit)", "hayalet", "liste",
                () => tablo.Visibility = tablo.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible);
            ac.HorizontalAlignment = HorizontalAlignment.Left;
            icerik.Children.Add(ac);
            icerik.Children.Add(tablo);
        }

        var eylemler = new List<UIElement>();
        // The customer is looked up only when musteri_id is set. Otherwise no phone number reaches
        // WaUrl.
        Kayit musteri = !Cevir.Bos(t["musteri_id"]) ? app.Bul("cari", t.Tam("musteri_id")) : null;
        string metin = TeklifMetni(app, t);
        // This button is always added, so the action row in this view is never empty.
        eylemler.Add(Ui.Buton("WhatsApp'a gönder", "basari", "whatsapp",
            () => Ileti.Baglanti(WaUrl(metin, musteri?.MetinVeyaNull("telefon"))),
            "Maliyet içermeyen teklif metni; gönderdikten sonra durumu \"Gönderildi\" yapın"));
        string teklifDurum = t.Metin("durum");
        // Deposit and convert-to-sale actions are offered only in the hazirlandi, gonderildi and
        // kabul states.
        if (teklifDurum == "hazirlandi" || teklifDurum == "gonderildi" || teklifDurum == "kabul")
        {
            if (app.Kimlik.Izin("kapora", "yaz"))
            {
                eylemler.Add(Ui.Buton("Kapora al", "ikincil", "cuzdan",
                    () => Gezgin.YeniKayit("kapora", new { arac_id = t["arac_id"], musteri_id = t["musteri_id"], teklif_id = t.Id, anlasilan_fiyat = fiyat })));
            }
            if (app.Kimlik.Izin("satis", "yaz"))
            {
                // The sale form is prefilled with the net offer price and copies the trade-in
                // fields from the offer.
                eylemler.Add(Ui.Buton("Satışa dönüştür", "ana", "onay",
                    () => Gezgin.YeniKayit("satis", new { arac_id = t["arac_id"], alici_id = t["musteri_id"],
                        teklif_id = t.Id, satis_bedeli = fiyat, takas_plaka = t["takas_plaka"],
                        takas_marka = t["takas_marka"], takas_model = t["takas_model"],
                        takas_model_yili = t["takas_model_yili"], takas_km = t["takas_km"] })));
            }
        }
        icerik.Children.Add(Dugmeler(eylemler));
        return Ui.Bolum("Teklif özeti", icerik);
    }

    // --- Satış detayı ---------------------------------------------------------

    public static UIElement SatisDetay(Kayit s, Uygulama app)
    {
        // The related vehicle is needed for partnership rows and the rule check; if it is not
        // found, no section is shown.
        Kayit a = app.Bul("arac", s.Tam("arac_id"));
        if (a == null) { return null; }
        // The remaining-payment tile turns green once kalan is 0.01 or less, so rounding leftovers
        // do not count as open debt.
        var ozet = new UIElement[]
        {
            Ui.Istatistik("Satış (KDV hariç)", Para(s["satis_kdv_haric"]), "etiket", "mavi",
                "KDV: " + Para(s["kdv_tutari"]) + " (%" + Tr.SayiKisa(s["kdv_orani"], 4) + ")"),
            Ui.Istatistik("Toplam maliyet", Para(s["toplam_maliyet"]), "hesap", "mor", "Stok: " + s.Tam("stok_gun") + " gün"),
            Ui.Istatistik("Net kâr", Para(s["net_kar"]), "para", s.Ondalik("net_kar") >= 0 ? "yesil" : "kirmizi",
                "%" + Tr.SayiKisa(s["kar_yuzde"], 4)),
            Ui.Istatistik("Kalan ödeme", Para(s["kalan"]), "cuzdan", s.Ondalik("kalan") > 0.01m ? "turuncu" : "yesil"),
        };
        string rejim = s.Metin("kdv_rejimi");
        var satirlar = new List<object[]>();
        satirlar.Add(new object[] { "Satış bedeli (KDV dahil)", Para(s["satis_bedeli"]) });
        // The VAT line is labelled from SatisRejim. Only ozel_matrah appends the special base
        // amount.
        satirlar.Add(new object[] { Ad(SatisRejim, rejim, "KDV") +
            (rejim == "ozel_matrah" ? " · matrah " + Para(s["ozel_matrah"]) : ""),
            "− " + Para(s["kdv_tutari"]) });
        satirlar.Add(new object[] { "Toplam maliyet (alış + indirilemeyen KDV + masraf)",
            "− " + Para(s["toplam_maliyet"]) });
        satirlar.Add(new object[] { "Aracı komisyonu", "− " + Para(s["araci_komisyonu"]) });
        satirlar.Add(new object[] { "Danışman primi", "− " + Para(s["danisman_primi"]) });
        satirlar.Add(new object[] { "Bağlı sermaye maliyeti", "− " + Para(s["sermaye_maliyeti"]) });
        satirlar.Add(new object[] { "Satış sonrası masraf (garanti onarımı vb.)",
            "− " + Para(s["satis_sonrasi_masraf"]) });
        // The total row shows the stored net_kar, not a sum of the table lines above it.
        var hesap = Ui.Dikey(10,
            Ui.Izgara(ozet, sutun: 2, araAralik: 10),
            Ui.Tablo(new[]
            {
                new TabloSutunu("Kalem", oran: "*", kalin: true),
                new TabloSutunu("Tutar", true),
            }, satirlar, toplam: new object[] { Ui.Kalin("Net kâr"), Ui.Kalin(Para(s["net_kar"])) }));
        // Only the special-base regime gets the explanatory note on how that base is computed.
        if (rejim == "ozel_matrah")
        {
            hesap.Children.Add(Ui.Ipucu("Özel matrah: (satış bedeli − alış bedeli) / (1 + oran). " +
                "Hazırlık masrafları matrahtan düşülmez; masraf faturalarının KDV'si genel hükümlere " +
                "göre indirilir."));
        }
        if (rejim == "konsinye_komisyon")
        {
            // The commission regime adds the gallery's commission income, its VAT and the amount
            // owed to the owner.
            hesap.Children.Add(Ui.TanimListesi(
                ("Galeri geliri (komisyon)", Para(s["galeri_geliri"])),
                ("Komisyon KDV'si", Para(s["komisyon_kdv"])),
                ("Sahibine ödenecek", Ui.Kalin(Para(s["sahibe_odenecek"])))));
        }
        var ortaklar = app.Db.Satirlar("SELECT * FROM `arac_ortak` WHERE `arac_id` = ?", a.Id);
        if (ortaklar.Count > 0)
        {
            hesap.Children.Add(Ui.UstBaslik("Ortak kâr dağılımı"));
            // Rows with an empty ortak_id are the gallery's own share and are labelled that way
            // instead of with an account name.
            hesap.Children.Add(Ui.Tablo(new[]
            {
                new TabloSutunu("Ortak", oran: "*"),
                new TabloSutunu("Pay", true), new TabloSutunu("Kâr / zarar payı", true), new TabloSutunu("Bakiye", true),
            }, ortaklar.Select(o => new object[]
            {
                !Cevir.Bos(o["ortak_id"]) ? app.GorunumAdi("cari", o.Tam("ortak_id")) : "Galeri (kendi payı)",
                "%" + Tr.SayiKisa(o["pay_yuzde"], 4), Para(o["kar_payi"]), Para(o["bakiye"]),
            }).ToList()));
        }
        var kurallar = Ui.Dikey(6);
        // A filled kural_gecis_gerekcesi puts a badge above the rules showing that the sale went
        // ahead with a manager's justification.
        if (!Cevir.Bos(s["kural_gecis_gerekcesi"]))
        {
            kurallar.Children.Add(Ui.Rozet("Yönetici gerekçesiyle geçildi", "mor", true));
        }
        // Unlike AracDetay, the check runs on the actual sale record s rather than on a simulated
        // sale.
        kurallar.Children.Add(KuralTablosu(MevzuatKontrol(app, a, s)));
        return Ui.Dikey(14,
            Ui.Bolum("Kâr hesabı", hesap),
            Ui.Bolum("Mevzuat kontrolü", kurallar));
    }


    // --- Pano parçaları -------------------------------------------------------

    /// Stok yaş profili (sütun grafiği) + engel sayaçları; stoktaki araçlardan.
    public static object PanoStok(Uygulama app)
    {
        // One counter per bucket in StokDilimleri. StokDilimi must return one of these keys, and
        // "90+ gün" must be among them for the check below.
        var dilimler = StokDilimleri.ToDictionary(d => d, _ => 0);
        decimal maliyet = 0;
        int ekspertizsiz = 0, altiAyEngel = 0;
        // The ordering "id ASC" and the value 500 are passed to app.Listele along with the
        // in-stock status filter.
        foreach (Kayit m in app.Listele("arac", new Kosul { ["durum"] = Stokta }, "id ASC", 500))
        {
            Kayit a = AracBirlestir(app, m);
            dilimler[StokDilimi(StokGun(a))]++;
            maliyet += a.Ondalik("toplam_maliyet");
            // Rules are checked only for cars in satista or kaporali, using the same simulated
            // sale as in AracDetay.
            if (a.Metin("durum") == "satista" || a.Metin("durum") == "kaporali")
            {
                foreach (Kural k in MevzuatKontrol(app, a, new Kayit
                {
                    ["satis_tarihi"] = Bugun(), ["teslim_km"] = a.Tam("km_guncel"),
                    ["satis_bedeli"] = a.Ondalik("ilan_fiyati"),
                }))
                {
                    // A failed rule named exactly "Satış öncesi ekspertiz" counts as missing
                    // appraisal. Any other failed rule whose name contains "kısıtı" counts toward
                    // the 6-month limit, so one car can add more than one to that counter.
                    if (k.Durum == "kaldi" && k.Ad == "Satış öncesi ekspertiz") { ekspertizsiz++; }
                    else if (k.Durum == "kaldi" && k.Ad.Contains("kısıtı", StringComparison.Ordinal))
                    { altiAyEngel++; }
                }
            }
        }
        // The bar chart comes first and always appears, even when every bucket is zero.
        var parcalar = new List<UIElement>
        {
            Ui.CubukGrafik(dilimler.Select(kv => (kv.Key, (double)kv.Value)), "sayi", 150, "ana"),
        };
        // Sermaye maliyeti yetkiye bağlı — çalışan panosunda görünmez.
        if (Yetkili(app) && AyarSayi(app, "yillik_finansman_orani", 0) > 0)
        {
            // The daily capital cost is computed once over the summed toplam_maliyet of the listed
            // cars.
            parcalar.Add(Ui.ZenginYazi("Stoğun bugünkü sermaye maliyeti: ",
                (Tr.ParaBicim(GunlukSermaye(app, maliyet), "₺"), true), " / gün"));
        }
        // Each warning line appears only when its counter is above zero.
        if (dilimler["90+ gün"] > 0)
        {
            parcalar.Add(Renkli(dilimler["90+ gün"] + " araç 90 günü geçti — fiyatı gözden geçirin.",
                "DangerBrush"));
        }
        if (ekspertizsiz > 0)
        {
            parcalar.Add(Ui.Yazi(ekspertizsiz + " satıştaki araçta geçerli satış öncesi ekspertiz yok.",
                sarili: true, boyut: 13));
        }
        if (altiAyEngel > 0)
        {
            parcalar.Add(Ui.Yazi(altiAyEngel + " araç 6 ay / 6.000 km kısıtında.", sarili: true, boyut: 13));
        }
        // The link button is always the last element, aligned left instead of stretched.
        var dugme = Ui.Buton("Stok panosu", "hayalet", "izgara",
            () => Gezgin.Sayfa("stok-panosu"));
        dugme.HorizontalAlignment = HorizontalAlignment.Left;
        parcalar.Add(dugme);
        return Ui.Dikey(10, parcalar.ToArray());
    }
}
