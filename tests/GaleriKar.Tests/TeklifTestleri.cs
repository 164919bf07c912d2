/*
 * Tests offers, deposits, matching and share texts, mostly on a car bought for 800,000 and put on
 * sale with an asking price of 920,000. An offer's profit, instalment, loan warning and validity
 * are derived on each save, and sending it updates the linked request. A deposit moves the car to
 * kaporali and back again and keeps its cash rows in line with amount, status and deletion.
 * Matching scores cars against requests in both directions above a minimum, and share texts must
 * show prices but no cost or profit.
 */
using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

public class TeklifTestleri
{
    static long Musteri(Uygulama app) => Ortam.Cari(app, "musteri");

    // Bireyselden 800.000'e alınmış (maliyet 800.000), satıştaki araç.
    static long Arac(Uygulama app, string plaka)
    {
        // Ortam.Arac records the purchase at 800,000; the update then puts the car on sale with
        // its asking price.
        long id = Ortam.Arac(app, plaka, 800000);
        app.Kaydet("arac", new Kayit { ["durum"] = "satista", ["ilan_fiyati"] = 920000 }, id);
        return id;
    }

    [Fact]
    public void Teklif_karı_uyarisiz_teklif_kredi_bandi_gecerlilik_ve_talep_takibi()
    {
        var app = Ortam.Yeni();
        long arac = Arac(app, "34 TKL 01");
        // The request starts as yeni with a callback date two days ahead, so the later check can
        // show that sending an offer changes only the status.
        long talep = app.Kaydet("talep", new Kayit
        {
            ["musteri_id"] = Musteri(app), ["marka"] = "Renault", ["durum"] = "yeni", ["sonraki_arama"] = Gk.GunEkle(Gk.Bugun(), 2)
        });
        // 920.000 − 20.000 özel matrah KDV'si − 800.000 maliyet − 10.000 takas zararı (280.000 − 270.000) = 90.000
        long tId = app.Kaydet("teklif", new Kayit
        {
            ["arac_id"] = arac, ["musteri_id"] = Musteri(app), ["talep_id"] = talep, ["tarih"] = Gk.Bugun(),
            ["satis_fiyati"] = 920000, ["takas_var"] = 1, ["takas_tahmini_satis"] = 300000, ["takas_hazirlik_masrafi"] = 10000,
            ["takas_hedef_kar"] = 15000, ["takas_kdv_orani"] = 20, ["verilen_takas_bedeli"] = 280000, ["pesinat"] = 340000,
            ["aylik_faiz"] = 0, ["vade_ay"] = 10, ["durum"] = "hazirlandi"
        });
        var t = app.Bul("teklif", tId);
        Assert.Equal(90000m, Gk.TeklifKar(app, t));
        // kredi 920.000 − 280.000 − 340.000 = 300.000 (%32,6 > %30); faizsiz taksit = 30.000
        Assert.Equal(30000m, t.Ondalik("aylik_taksit"));
        // Dates are ISO strings, so an ordinal comparison shows the validity date falls after the
        // offer date.
        Assert.True(string.CompareOrdinal(t.Metin("gecerlilik_tarihi"), t.Metin("tarih")) > 0);
        Assert.Equal("yeni", app.Bul("talep", talep).Metin("durum"));

        // Zararsız takas, sınır içinde kredi: uyarı yok; gönderilince talep "arandı", başka alanı değişmez.
        app.Kaydet("teklif", new Kayit { ["verilen_takas_bedeli"] = 270000, ["pesinat"] = 400000, ["durum"] = "gonderildi" }, tId);
        t = app.Bul("teklif", tId);
        // The warning text is the assertion message, so a failing run shows what it said.
        Assert.True(Cevir.Bos(t["kredi_limit_uyarisi"]), t.Metin("kredi_limit_uyarisi"));
        Assert.Equal(100000m, Gk.TeklifKar(app, t));
        var tl = app.Bul("talep", talep);
        Assert.Equal("arandi", tl.Metin("durum"));
        Assert.Equal(Gk.GunEkle(Gk.Bugun(), 2), tl.Metin("sonraki_arama"));

        // 2.000.000 üstü: taşıt kredisi yok
        app.Kaydet("teklif", new Kayit { ["satis_fiyati"] = 2100000, ["takas_var"] = 0, ["pesinat"] = 1900000 }, tId);
        t = app.Bul("teklif", tId);
        Assert.Contains("Kredi oranı", t.Metin("kredi_limit_uyarisi"));
        Assert.DoesNotContain("Takastan zarar", t.Metin("kredi_limit_uyarisi"));
    }

    [Fact]
    public void Kapora_arac_durumu_kasa_ve_iade_kosullari()
    {
        var app = Ortam.Yeni();
        long arac = Arac(app, "34 KPR 01");
        // Saves an active cash deposit on whatever car arac currently holds, looking up the first
        // customer on each call.
        long Kapora(decimal tutar, string kosul) => app.Kaydet("kapora", new Kayit
        {
            ["arac_id"] = arac, ["musteri_id"] = Musteri(app), ["tarih"] = Gk.Bugun(), ["tutar"] = tutar,
            ["odeme_turu"] = "nakit", ["hesap"] = "kasa", ["iade_kosulu"] = kosul, ["durum"] = "aktif"
        });
        string Durum() => app.Bul("arac", arac).Metin("durum");

        // Each pass takes a 10,000 deposit and then refunds it, paying out 10,000, 5,000 or
        // nothing. The car returns to satista every time, which lets the next pass take a deposit.
        foreach (var (kosul, iade) in new[] { ("iade_edilir", 10000m), ("yarisi_iade", 5000m), ("yanar", 0m) })
        {
            long k = Kapora(10000, kosul);
            Assert.Equal("kaporali", Durum());
            // The pattern kapora% matches every cash-row source type beginning with kapora.
            Assert.Equal(10000m, Ortam.Kasa(app, "kapora%", k));
            Assert.Throws<Hata>(() => Kapora(5000, "iade_edilir"));     // araçta tek aktif kapora
            app.Kaydet("kapora", new Kayit { ["durum"] = "iade_edildi" }, k);
            Assert.Equal(iade, Ortam.Kasa(app, "kapora%", k, "cikis"));
            Assert.Equal("satista", Durum());
        }

        // Yanan kapora kasada kalır; tutar değişince kasa satırı izler; silinen kaporanın satırları gider.
        long y = Kapora(8000, "yanar");
        app.Kaydet("kapora", new Kayit { ["tutar"] = 9000, ["durum"] = "yandi" }, y);
        // After raising the amount to 9,000 and burning the deposit, the receipt follows to 9,000
        // and no payout exists.
        Assert.Equal((9000m, 0m), (Ortam.Kasa(app, "kapora%", y), Ortam.Kasa(app, "kapora%", y, "cikis")));
        Assert.Equal("satista", Durum());
        app.Sil("kapora", y);
        Assert.Equal(0m, Ortam.Kasa(app, "kapora%", y));

        // A deposit of zero is rejected.
        Assert.Throws<Hata>(() => Kapora(0, "iade_edilir"));
        // Satılmış araca kapora alınmaz; satışa mahsup edilmiş kapora silinmez (demo).
        arac = Ortam.Id(app, "SELECT `id` FROM `arac` WHERE `durum` = 'satildi' LIMIT 1");
        Assert.Throws<Hata>(() => Kapora(5000, "iade_edilir"));
        long mahsup = Ortam.Id(app, "SELECT `id` FROM `kapora` WHERE `durum` = 'satisa_mahsup' LIMIT 1");
        // Confirms the demo holds such a deposit before the lock is tested.
        Assert.True(mahsup > 0);
        Assert.Throws<Hata>(() => app.Sil("kapora", mahsup));
    }

    [Fact]
    public void Eslestirme_puanlari_ve_paylasim_metinleri()
    {
        var app = Ortam.Yeni();
        var golf = app.Bul("arac", Ortam.Id(app, "SELECT `id` FROM `arac` WHERE `model` LIKE 'Golf%' LIMIT 1"));
        var vw = app.Bul("talep", Ortam.Id(app, "SELECT `id` FROM `talep` WHERE `marka` = 'Volkswagen' LIMIT 1"));
        long toyota = Ortam.Id(app, "SELECT `id` FROM `talep` WHERE `marka` = 'Toyota' LIMIT 1");

        // Scores cars for the request with a minimum of 60. The first must be the matching car at
        // 100, the list is sorted by descending score, and each car is in a stock status.
        var araclar = Gk.EslesenAraclar(app, vw, 60);
        Assert.Equal((golf.Id, 100), (araclar[0].Kayit.Id, araclar[0].Puan));
        Assert.Equal(araclar.Select(x => x.Puan).OrderByDescending(p => p), araclar.Select(x => x.Puan));
        Assert.All(araclar, x => Assert.Contains(x.Kayit.Metin("durum"), Gk.Stokta));

        // With a minimum of 0 every open request is scored, including weak matches.
        var talepler = Gk.EslesenTalepler(app, golf, 0);
        Assert.All(talepler, x => Assert.Contains(x.Kayit.Metin("durum"), Gk.AcikTalep));
        Assert.Equal(100, talepler.Single(x => x.Kayit.Id == vw.Id).Puan);
        // Toyota Corolla talebi: marka ve model tutmaz (−35), bütçe, yıl, km, yakıt, vites tutar.
        Assert.Equal(65, talepler.Single(x => x.Kayit.Id == toyota).Puan);
        // A minimum of 66 lies above that request's 65, so it is filtered out.
        Assert.DoesNotContain(Gk.EslesenTalepler(app, golf, 66), x => x.Kayit.Id == toyota);

        // The car's cost figures are fetched only to assert that they are absent from the listing
        // text.
        var maliyet = Gk.Arac(app, golf.Id);
        string ilan = Gk.PaylasimMetni(app, golf);
        Assert.Contains("Golf", ilan);
        Assert.Contains(Tr.ParaBicim(golf.Ondalik("ilan_fiyati"), "₺"), ilan);
        Assert.DoesNotContain(Tr.ParaBicim(maliyet.Ondalik("toplam_maliyet"), "₺"), ilan);

        var teklif = app.Bul("teklif", Ortam.Id(app, "SELECT `id` FROM `teklif` WHERE `arac_id` = ? AND `takas_var` = 1", golf.Id));
        string metin = Gk.TeklifMetni(app, teklif);
        Assert.Contains("Golf", metin);
        // The price shown to the customer is satis_fiyati minus indirim.
        Assert.Contains(Tr.ParaBicim(teklif.Ondalik("satis_fiyati") - teklif.Ondalik("indirim"), "₺"), metin);
        Assert.Contains(Tr.ParaBicim(teklif.Ondalik("aylik_taksit"), "₺"), metin);
        // The listing text must not contain the words for cost or profit, in either case.
        foreach (var yasak in new[] { "maliyet", "kâr", "Kâr" }) Assert.DoesNotContain(yasak, ilan);

        // The text is URL-encoded, so a space becomes %20 and & becomes %26, and the phone number
        // is normalised into the link path.
        Assert.Equal("https://wa.me/905321234567?text=Golf%20%26%20Polo", Gk.WaUrl("Golf & Polo", "0532 123 45 67"));
        // Without a phone number the link has no number and goes straight to ?text=.
        Assert.StartsWith("https://wa.me/?text=", Gk.WaUrl(ilan));
    }
}
