/*
 * Builds the stock dashboard: in-stock vehicles, newest first, each with an age badge, its asking
 * price and the number of matching customer requests, plus optional cost columns and a WhatsApp
 * share button. Ciz loads the vehicles for the chosen status and walks them once, building table
 * rows and running totals for the summary tiles. For authorized users it adds a bulk-action card
 * whose checkboxes are read by a local Uygula, which calls TopluIslem and then refreshes the page.
 * The status filter lives in the page context's parameters, so a refresh redraws with the same
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace GaleriKar;

/// <summary>Stok panosu: kritik yaşa göre renkli stok listesi, eşleşen müşteri talepleri ve ilan paylaşımı.</summary>
public static class StokPanosuSayfasi
{
    /// <summary>
    /// Counts and badge numbers are formatted with the invariant culture, while money goes through
    /// Tr.ParaBicim.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Seçili ilanlı araçlara toplu işlem: fiyat artışı/indirimi ya da durum güncelleme.
    /// Durum yalnız «hazırlıkta» ile «satışta» arasında oynar.
    /// Dönüş: kaç araç güncellendiği.
    /// </summary>
    public static int TopluIslem(Uygulama app, IEnumerable<long> secili, string islem, string tip, decimal deger, string yeniDurum)
    {
        // The closure below increments this counter, and its value is read only after app.Db.Islem
        // returns.
        var guncellenen = 0;
        app.Db.Islem(() =>
        {
            foreach (var aracId in secili)
            {
                var a = app.Bul("arac", aracId);
                // Unknown ids and vehicles whose status is no longer in Gk.Stokta are skipped
                // without being counted.
                if (a == null || !Gk.Stokta.Contains(a.Metin("durum")))
                    continue;
                if (islem == "fiyat")
                {
                    var eski = a.Ondalik("ilan_fiyati");
                    // A non-positive amount, or a vehicle with no asking price, leaves the price
                    // untouched.
                    if (deger <= 0 || eski <= 0)
                        continue;
                    // The percentage is capped at 90. For example, eski 250000 with a 10 percent
                    // cut gives 225000, and a deger of 95 is treated as 90, giving 25000.
                    var yeniF = tip == "tutar" ? eski - deger : eski * (1 - Math.Min(deger, 90) / 100m);
                    // The value is divided by 500, rounded by Gk.Yuvarla and multiplied back, so
                    // it lands on a multiple of 500. Math.Max turns a tutar larger than the price
                    // into 0 instead of a negative value.
                    app.Kaydet("arac", new Kayit { ["ilan_fiyati"] = Math.Max(0, Gk.Yuvarla(yeniF / 500m, 0) * 500) }, aracId);
                    guncellenen++;
                }
                else if (islem == "durum")
                {
                    // Both the target and the current status must be hazirlikta or satista, so
                    // vehicles in any other stock status are never changed here.
                    if ((yeniDurum is not ("hazirlikta" or "satista")) || (a.Metin("durum") is not ("hazirlikta" or "satista")))
                        continue;
                    // A vehicle already in the target status is skipped, so it does not add to the
                    // returned count.
                    if (a.Metin("durum") == yeniDurum)
                        continue;
                    app.Kaydet("arac", new Kayit { ["durum"] = yeniDurum }, aracId);
                    guncellenen++;
                }
            }
        });
        return guncellenen;
    }

    /// <summary>Stoktaki ilanlı araçları Excel tablosu olarak dışa aktarır.</summary>
    public static void IlanListesi(Uygulama app, List<Kayit> araclar)
    {
        // These 14 headers must line up one-to-one, in order, with the values built for each row
        // below.
        string[] sutunlar = ["Plaka", "Marka", "Model", "Paket", "Model yılı", "Km", "Yakıt", "Vites", "Renk", "Boyalı parça", "Değişen parça", "Tramer", "İlan fiyatı", "İlan metni"];
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Vehicles at the alim_asamasinda stage are dropped. Tramer and price are written as tr-TR
        // "0.00" strings, not as numbers.
        var satirlar = araclar.Where(a => a.Metin("durum") != "alim_asamasinda").Select(a => (IReadOnlyList<object>)new object[]
        {
            a.Metin("plaka"), a.Metin("marka"), a.Metin("model"), a.Metin("paket"), a["model_yili"], a["km_guncel"],
            Gk.Ad(Gk.Yakit, a["yakit"]), Gk.Ad(Gk.Vites, a["vites"]), a.Metin("renk"), Gk.ParcaSayisi(a["boyali_parcalar"]), Gk.ParcaSayisi(a["degisen_parcalar"]),
            a.Ondalik("tramer_tutari").ToString("0.00", tr), a.Ondalik("ilan_fiyati").ToString("0.00", tr), a.Metin("ilan_metni"),
        }).ToList();
        // With nothing to export, the user is told so and no file is produced.
        if (satirlar.Count == 0)
        {
            app.Bildir("bilgi", "Listelenecek ilanlı araç yok.");
            return;
        }
        // Today's date from Tr.Bugun is added to the file name.
        DisaAktar.Tablo(app, "ilan-listesi-" + Tr.Bugun(), "İlan listesi", sutunlar, satirlar);
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var yetkili = Gk.Yetkili(app);
        var durum = Gk.Metin(b.Al("durum"));
        // A recognized status filters to that status alone. An empty or unknown value falls back
        // to the whole Gk.Stokta set.
        var kosul = new Kosul { ["durum"] = Gk.Stokta.Contains(durum) ? durum : Gk.Stokta };
        // At most 500 rows are loaded, oldest purchase first, so the tiles and the export cover
        // only those rows.
        var araclar = app.Listele("arac", kosul, "alis_tarihi ASC", 500).Select(a => Gk.AracBirlestir(app, a)).ToList();
        var talepOkur = app.Kimlik.Izin("talep", "oku");
        var ilanDegerTop = 0m; var maliyetTop = 0m; var karTop = 0m; var sermayeTop = 0m; var kritikSay = 0;
        var secimler = new List<CheckBox>();
        // The list is reversed so the newest purchase comes first. Row clicks index into sirali,
        // so the table rows must keep this order.
        var sirali = araclar.Reverse<Kayit>().ToList();
        var satirlar = new List<object[]>();
        foreach (var a in sirali)
        {
            var gun = Gk.StokGun(a);
            var renk = Gk.StokRenk(app, gun);
            ilanDegerTop += a.Ondalik("ilan_fiyati");
            maliyetTop += a.Ondalik("toplam_maliyet");
            karTop += a.Ondalik("beklenen_kar");
            var sermaye = Gk.GunlukSermaye(app, a.Ondalik("toplam_maliyet"));
            sermayeTop += sermaye;
            // Only the red age colour counts toward the critical-vehicle note on the first tile.
            if (renk == "kirmizi")
                kritikSay++;
            // Eşleşen talep sayısı yalnız talep okuyabilen kişiye gösterilir
            var eslesen = talepOkur ? Gk.EslesenTalepler(app, a, 60).Count : 0;
            var hucreler = new List<object>();
            // The checkbox Tag holds the vehicle id, which Uygula reads back through the shared
            // secimler list.
            if (yetkili)
            {
                var onay = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = a.Id };
                secimler.Add(onay);
                hucreler.Add(onay);
            }
            hucreler.Add(Ui.IkiSatir(a.Metin("plaka") + "  " + a.Metin("marka") + " " + a.Metin("model"), a.Metin("model_yili") + " · " + Tr.SayiBicim(a.Tam("km_guncel")) + " km · " + Gk.Ad(Gk.Yakit, a["yakit"]) + " · " + Gk.Ad(Gk.Vites, a["vites"]), true));
            var durumYigin = Ui.Dikey(4, Ui.SecimRozeti(app, "arac", "durum", a["durum"]));
            // An ownership badge is stacked under the status only when the vehicle is not owned by
            // the gallery.
            if (a.Metin("mulkiyet") != "galeri")
                durumYigin.Children.Add(Ui.SecimRozeti(app, "arac", "mulkiyet", a["mulkiyet"]));
            hucreler.Add(durumYigin);
            hucreler.Add(Ui.Rozet(gun + " gün", renk));
            // The price shows a dash when no price is set. The floor-price line is added only when
            // taban_fiyat is positive.
            var fiyatHucre = Ui.IkiSatir(a.Ondalik("ilan_fiyati") > 0 ? Tr.ParaBicim(a["ilan_fiyati"]) : "—", a.Ondalik("taban_fiyat") > 0 ? "taban " + Tr.ParaBicim(a["taban_fiyat"]) : null, false);
            fiyatHucre.HorizontalAlignment = HorizontalAlignment.Right;
            hucreler.Add(fiyatHucre);
            // These three cells exist only for authorized users, and the columns added for yetkili
            // further down must match them in count and order.
            if (yetkili)
            {
                hucreler.Add(Tr.ParaBicim(a["toplam_maliyet"]));
                // A null expected profit shows a dash, and a negative one is drawn with
                // DangerBrush.
                hucreler.Add(a["beklenen_kar"] != null ? (a.Ondalik("beklenen_kar") < 0 ? (object)GkArayuz.Renkli(Tr.ParaBicim(a["beklenen_kar"]), "DangerBrush") : Tr.ParaBicim(a["beklenen_kar"])) : "—");
                hucreler.Add(Tr.ParaBicim(sermaye));
            }
            hucreler.Add((eslesen <= 0 ? (object)Ui.Yazi("0", true, 13) : Ui.Rozet(eslesen.ToString(Inv), "mor")));
            // Rows without a share button get a null cell, so every row keeps the same number of
            // cells as the columns.
            if (a.Metin("durum") != "alim_asamasinda")
            {
                var metin = Gk.PaylasimMetni(app, a);
                // The share text is built now, and the button's closure keeps it.
                hucreler.Add(Ui.Buton("Paylaş", "hayalet", "whatsapp", () => Ileti.Baglanti(Gk.WaUrl(metin, null)), "Maliyet içermez"));
            }
            else
                hucreler.Add(null);
            satirlar.Add(hucreler.ToArray());
        }

        var durumSec = Ui.Secim(null, Gk.Stokta.Select(d => new SecimOgesi(d, Gk.AracDurum[d])), durum.Length > 0 ? durum : null, "Tüm stok", false);
        durumSec.Width = 220;
        // The selection is written to b.Parametreler, which b.Al reads at the top of Ciz, and then
        // the page is refreshed. Clearing the selection stores "", which means all stock.
        durumSec.Degisti += (_, _) => { b.Parametreler["durum"] = durumSec.SeciliDeger ?? ""; b.Yenile(); };
        var icerik = Ui.Dikey(16,
            Ui.Kart(GkArayuz.Satir(Ui.Yazi("Durum", false, 13, true), durumSec)));
        var istatistikler = new List<UIElement>
        {
            Ui.Istatistik("Stoktaki araç", araclar.Count.ToString(Inv), "arac", "mavi", kritikSay > 0 ? $"{kritikSay} araç kritik yaşta" : null),
            Ui.Istatistik("İlan değeri", Tr.ParaBicim(ilanDegerTop), "etiket", "turkuaz"),
        };
        if (yetkili)
        {
            istatistikler.Add(Ui.Istatistik("Bağlı sermaye", Tr.ParaBicim(maliyetTop), "cuzdan", "mor", "Günlük " + Tr.ParaBicim(sermayeTop)));
            istatistikler.Add(Ui.Istatistik("Beklenen kâr", Tr.ParaBicim(karTop), "para", karTop >= 0 ? "yesil" : "kirmizi", "İlan fiyatlarından, KDV sonrası"));
        }
        // The grid gets one column per tile: two tiles for other users, four for authorized ones.
        icerik.Children.Add(Ui.DengeliIzgara(istatistikler, istatistikler.Count, 16, 220));
        var sutunlar = new List<TabloSutunu>();
        if (yetkili)
            sutunlar.Add(new TabloSutunu("", false, "34"));
        sutunlar.AddRange([new TabloSutunu("Araç", false, "2.2*", 200), new TabloSutunu("Durum", false), new TabloSutunu("Stok günü", true), new TabloSutunu("İlan fiyatı", true)]);
        if (yetkili)
            sutunlar.AddRange([new TabloSutunu("Toplam maliyet", true), new TabloSutunu("Beklenen kâr", true), new TabloSutunu("Günlük sermaye", true)]);
        sutunlar.AddRange([new TabloSutunu("Eşleşen talep", true), new TabloSutunu("WhatsApp", false)]);
        // A row click opens the vehicle at the same index in sirali.
        icerik.Children.Add(Ui.Kart(Ui.Tablo(sutunlar, satirlar, null, i => Gezgin.Ac("arac", sirali[i].Id), "Stokta araç yok.", true, null, true), "Stoktaki araçlar (en yeniden)"));
        if (yetkili && satirlar.Count > 0)
        {
            var tip = Ui.Secim("Fiyat düşür", [new SecimOgesi("yuzde", "Yüzde (%)"), new SecimOgesi("tutar", "Tutar (₺)")], "yuzde");
            tip.Width = 160;
            var deger = Ui.Sayi("Değer", null, 2, null, false, null, null, 0m); deger.SabitBasamak = false; deger.Width = 130;
            var yeniDurum = Ui.Secim("Durum", [new SecimOgesi("satista", "Satışta"), new SecimOgesi("hazirlikta", "Hazırlıkta")], "satista");
            yeniDurum.Width = 160;
            void Uygula(string islem)
            {
                // Authorization is checked again at click time.
                if (!Gk.Yetkili(app))
                {
                    app.Bildir("hata", "Toplu işlem için yetkiniz yok.");
                    return;
                }
                var ids = secimler.Where(s => s.IsChecked == true).Select(s => (long)s.Tag).ToList();
                if (ids.Count == 0)
                {
                    app.Bildir("uyari", "En az bir araç seçin.");
                    return;
                }
                var adet = 0;
                // A null deger becomes 0, which TopluIslem skips for price changes. If Dene
                // returns false, nothing is announced and the page is not refreshed.
                if (!KayitIslemleri.Dene(app, () => adet = TopluIslem(app, ids, islem, tip.SeciliDeger ?? "yuzde", deger.Deger ?? 0, yeniDurum.SeciliDeger ?? "")))
                    return;
                app.Bildir(adet > 0 ? "basari" : "uyari", adet > 0 ? adet + " araç güncellendi." : "Güncellenen araç olmadı (ilan fiyatı ya da durum uygun değil).");
                // Vehicle listeners are notified before this page redraws with the new prices or
                // statuses.
                KayitIslemleri.Duyur("arac");
                b.Yenile();
            }
            var fiyatButon = Ui.Buton("Seçililerin fiyatını düşür", "ikincil", "yuzde", () => Uygula("fiyat"));
            fiyatButon.VerticalAlignment = VerticalAlignment.Bottom;
            var durumButon = Ui.Buton("Durumu güncelle", "hayalet", "yenile", () => Uygula("durum"));
            durumButon.VerticalAlignment = VerticalAlignment.Bottom;
            icerik.Children.Add(Ui.Kart(Ui.Dikey(8,
                GkArayuz.Satir(tip, deger, fiyatButon,
                    yeniDurum, durumButon),
                Ui.Ipucu("Yeni fiyat 500 ₺'ye yuvarlanır; beklenen kâr kendiliğinden yeniden hesaplanır. Kaporalı araçların durumu kapora kaydından yönetilir.")),
                "Toplu işlem"));
        }
        // The thresholds are read from settings with defaults of 60 and 90, so the hint text
        // matches the settings.
        icerik.Children.Add(Ui.Ipucu($"Renk: {Gk.AyarTam(app, "stok_uyari_gun", 60)} günden az yeşil, {Gk.AyarTam(app, "stok_kritik_gun", 90)} güne kadar sarı, üstü kırmızı (Ayarlar). " +
                                     "WhatsApp paylaşımı ilan metni, fiyat ve galeri iletişimini içerir; maliyet ve kâr asla paylaşılmaz."));
        var sayfa = new SayfaIcerigi(icerik);
        // The export uses the loaded list, so it follows the current status filter and the 500-row
        // limit.
        sayfa.Aksiyonlar.Add(Ui.Buton("İlan listesi (Excel)", "hayalet", "indir", () => IlanListesi(app, araclar)));
        // The purchase wizard button is shown only when the role check for "muhasebe" passes.
        if (app.Kimlik.RolIzinli(new[] { "muhasebe" }))
            sayfa.Aksiyonlar.Add(Ui.Buton("Araç alım sihirbazı", "ana", "ekle", () => Gezgin.Sayfa("alim-sihirbazi", null)));
        return sayfa;
    }
}
