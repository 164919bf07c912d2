/*
 * Drives the vehicle cost chain end to end through Uygulama.Kaydet and Sil. Each test opens a
 * fresh Uygulama from Ortam, saves purchases, expenses, inspections and cash entries, then reads
 * the results back: derived totals, generated cash rows, vehicle status changes and refused
 * deletions. The third test also reads a partner row and a completed sale that it never creates,
 * so it depends on rows that Ortam.Yeni(false) already provides.
 */
using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

/// <summary>Araç maliyet zinciri: alış, masraf, ekspertiz ve kasa kancaları (Uygulama.Kaydet üzerinden).</summary>
public class AracTestleri
{
    static Uygulama Yeni() => Ortam.Yeni(false);

    static long AracAc(Uygulama app, string plaka) => Ortam.Arac(app, plaka, 0, rapor: false);

    static long Satici(Uygulama app) => Ortam.Cari(app, "satici");

    /// <summary>
    /// Builds an expense paid in full by the galeri from the kasa account, with 20% deductible VAT
    /// and counted in cost. Entries in ek overwrite these defaults, so each call states only what
    /// differs.
    /// </summary>
    static Kayit Masraf(long arac, decimal tutar, Kayit ek)
    {
        var m = new Kayit
        {
            ["arac_id"] = arac, ["masraf_turu"] = "diger", ["tarih"] = Gk.Bugun(), ["tutar"] = tutar, ["kdv_orani"] = 20,
            ["kdv_indirilebilir"] = 1, ["maliyete_dahil"] = 1, ["odeyen"] = "galeri", ["odeme_durumu"] = "odendi", ["hesap"] = "kasa",
        };
        foreach (var kv in ek) m[kv.Key] = kv.Value;
        return m;
    }

    /// <summary>
    /// Value of Ortam.Kasa with "cikis" for a source type and id; the tests treat it as the outflow
    /// a record has put into the cash book, expecting 0 while unpaid and after deletion.
    /// </summary>
    static decimal Cikis(Uygulama app, string tur, long id) => Ortam.Kasa(app, tur, id, "cikis");

    [Fact]
    public void Maliyet_indirilemeyen_KDV_noter_borc_masraf_ve_ekspertizden_olusur()
    {
        var app = Yeni();
        long id = AracAc(app, "34 MLY 01");
        Assert.Equal("alim_asamasinda", app.Bul("arac", id).Metin("durum"));
        app.Kaydet("arac_alis", new Kayit
        {
            ["arac_id"] = id, ["satici_id"] = Satici(app), ["alis_tarihi"] = Gk.Bugun(), ["kdv_rejimi"] = "kdvli_faturali",
            ["alis_bedeli"] = 500000, ["fatura_kdv"] = 100000, ["kdv_indirilebilir"] = 0, ["noter_ucreti"] = 3000,
            ["borclar_kimde"] = "galeri_ustlendi", ["mtv_borcu"] = 2000, ["trafik_cezasi"] = 500, ["hgs_borcu"] = 100,
            ["durum"] = "tamamlandi",
        }, odeme: new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 600000, ["hesap"] = "banka_1" } });
        app.Kaydet("arac_masraf", Masraf(id, 12000, new Kayit()));                                  // 10.000
        app.Kaydet("arac_masraf", Masraf(id, 6000, new Kayit { ["kdv_indirilebilir"] = 0 }));       // 5.000 + 1.000 KDV
        app.Kaydet("arac_masraf", Masraf(id, 5000, new Kayit { ["maliyete_dahil"] = 0 }));          // girmez
        app.Kaydet("arac_masraf", Masraf(id, 9000, new Kayit { ["satis_sonrasi"] = 1 }));           // girmez
        foreach (var (ucret, odeyen) in new[] { (3000m, "galeri"), (2000m, "alici") })
            app.Kaydet("ekspertiz", new Kayit
            {
                ["arac_id"] = id, ["tur"] = "alis_oncesi", ["rapor_tarihi"] = Gk.Bugun(), ["km"] = 95000,
                ["ucret"] = ucret, ["ucreti_odeyen"] = odeyen,
            });

        var a = Gk.Arac(app, id);
        // Non-deductible VAT: 100.000 from the purchase invoice plus 1.000 from the 6.000 expense
        // whose VAT is not deductible (6.000 / 1,20 = 5.000 net).
        Assert.Equal(101000m, a.Ondalik("indirilemeyen_kdv"));
        Assert.Equal(23600m, a.Ondalik("masraf_toplami"));   // noter 3.000 + borç 2.600 + 15.000 + ekspertiz 3.000
        // 624.600 = purchase 500.000 + non-deductible VAT 101.000 + expenses 23.600; the 2.000
        // inspection paid by the alici adds nothing.
        Assert.Equal(624600m, a.Ondalik("toplam_maliyet"));
        // No ilan_fiyati has been set yet, so no expected profit is computed.
        Assert.Null(a["beklenen_kar"]);
        // The current km is expected to follow the 95.000 recorded on the inspections.
        Assert.Equal(95000, a.Tam("km_guncel"));

        // 780.000 / 1,20 − 624.600
        app.Kaydet("arac", new Kayit { ["ilan_fiyati"] = 780000 }, id);
        Assert.Equal(25400m, Gk.Arac(app, id).Ondalik("beklenen_kar"));

        long alisId = app.Db.DegerTam("SELECT `id` FROM `arac_alis` WHERE `arac_id` = ?", id);
        // Moving the debts to the seller (satici_odedi) drops 2.000 + 500 + 100 = 2.600 from cost:
        // 624.600 − 2.600 = 622.000.
        app.Kaydet("arac_alis", new Kayit { ["borclar_kimde"] = "satici_odedi" }, alisId);
        Assert.Equal(622000m, Gk.Arac(app, id).Ondalik("toplam_maliyet"));
    }

    [Fact]
    public void Eksik_odemeli_alis_bekler_kasa_satirlari_odemeleri_izler_ve_silinince_gider()
    {
        var app = Yeni();
        long id = AracAc(app, "34 ALS 02");
        var alis = new Kayit
        {
            ["arac_id"] = id, ["satici_id"] = Satici(app), ["alis_tarihi"] = Gk.GunEkle(Gk.Bugun(), -3),
            ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = 300000, ["durum"] = "tamamlandi",
        };
        long aid = app.Kaydet("arac_alis", alis, odeme: new[]
        {
            new Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 100000, ["hesap"] = "kasa" },
            new Kayit { ["odeme_turu"] = "cek", ["tutar"] = 50000 },
            new Kayit { ["odeme_turu"] = "rehin_kapatma", ["tutar"] = 30000 },
        });
        // 300.000 − (100.000 + 50.000 + 30.000) = 120.000 still owed.
        var kayit = app.Bul("arac_alis", aid);
        Assert.Equal(120000m, kayit.Ondalik("kalan"));                       // çek ve rehin kapatma da öder
        // The purchase date is expected to be copied onto the vehicle.
        Assert.Equal(Gk.GunEkle(Gk.Bugun(), -3), app.Bul("arac", id).Metin("alis_tarihi"));
        var satirlar = app.Listele("kasa_hareket", new Kosul { ["kaynak_tur"] = "arac_alis", ["kaynak_id"] = aid }, "id ASC");
        // Only two cash rows are expected: the 50.000 cheque creates none, and the rehin_kapatma
        // payment, saved without an account, is expected on banka_1.
        Assert.Equal(new[] { "kasa:100000", "banka_1:30000" },
            satirlar.Select(s => s.Metin("hesap") + ":" + s.Ondalik("cikis").ToString("0")));

        // A cash row generated by a purchase cannot be deleted directly, and a vehicle that still
        // has a purchase refuses deletion with a message naming it.
        Assert.Throws<Hata>(() => app.Sil("kasa_hareket", satirlar[0].Id));
        Assert.Contains("alış", Assert.Throws<Hata>(() => app.Sil("arac", id)).Message);

        // Passing a payment list replaces the earlier lines, so the single 300.000 transfer leaves
        // kalan at 0 and the outflow becomes exactly 300.000 instead of adding to the earlier
        // 130.000.
        app.Kaydet("arac_alis", new Kayit { ["durum"] = "tamamlandi" }, aid,
            new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 300000, ["hesap"] = "banka_2" } });
        kayit = app.Bul("arac_alis", aid);
        Assert.Equal("tamamlandi", kayit.Metin("durum"));
        Assert.Equal(0m, kayit.Ondalik("kalan"));
        Assert.Equal(300000m, Cikis(app, "arac_alis", aid));

        // Deleting the purchase removes its cash rows and returns the vehicle to alim_asamasinda,
        // after which the vehicle itself can be deleted.
        app.Sil("arac_alis", aid);
        Assert.Equal(0m, Cikis(app, "arac_alis", aid));
        Assert.Equal("alim_asamasinda", app.Bul("arac", id).Metin("durum"));
        app.Sil("arac", id);
        Assert.Null(app.Bul("arac", id));
    }

    [Fact]
    public void Masraf_kasa_satiri_veresiye_ortak_ve_satis_sonrasi_ile_elle_kasa_hareketi()
    {
        var app = Yeni();
        long id = AracAc(app, "34 MSR 03");
        // A veresiye expense writes no outflow; marking it odendi on banka_2 later adds the full
        // 1.200.
        long mId = app.Kaydet("arac_masraf", Masraf(id, 1200, new Kayit { ["odeme_durumu"] = "veresiye" }));
        Assert.Equal(0m, Cikis(app, "arac_masraf", mId));
        app.Kaydet("arac_masraf", new Kayit { ["odeme_durumu"] = "odendi", ["hesap"] = "banka_2" }, mId);
        Assert.Equal(1200m, Cikis(app, "arac_masraf", mId));
        // Cost takes only the net amount, 1.200 / 1,20 = 1.000, because the VAT is deductible.
        Assert.Equal(1000m, Gk.Arac(app, id).Ondalik("toplam_maliyet"));
        app.Sil("arac_masraf", mId);
        Assert.Equal(0m, Cikis(app, "arac_masraf", mId));
        Assert.Equal(0m, Gk.Arac(app, id).Ondalik("toplam_maliyet"));

        // ortak ödedi: kasadan çıkmaz
        var orSatir = app.Db.Satir("SELECT * FROM `arac_ortak` WHERE `ortak_id` IS NOT NULL ORDER BY `id` LIMIT 1");
        // An expense paid by this partner creates no outflow but raises the partner's
        // odedigi_masraf by the full 2.400, VAT included.
        decimal once = orSatir.Ondalik("odedigi_masraf");
        long om = app.Kaydet("arac_masraf", Masraf(orSatir.Tam("arac_id"), 2400,
            new Kayit { ["odeyen"] = "ortak", ["odeyen_ortak_id"] = orSatir.Tam("ortak_id") }));
        Assert.Equal(0m, Cikis(app, "arac_masraf", om));
        Assert.Equal(once + 2400m, app.Bul("arac_ortak", orSatir.Id).Ondalik("odedigi_masraf"));

        var satis = app.Listele("satis", new Kosul { ["durum"] = "tamamlandi" }, "id ASC", 1)[0];
        long sAraci = satis.Tam("arac_id");
        decimal maliyet = Gk.Arac(app, sAraci).Ondalik("toplam_maliyet");
        // After-sale expense on an already sold vehicle: its net 1.000 is added to the sale's
        // satis_sonrasi_masraf and taken off net_kar, while the vehicle's total cost stays
        // unchanged.
        app.Kaydet("arac_masraf", Masraf(sAraci, 1200, new Kayit { ["satis_sonrasi"] = 1, ["masraf_turu"] = "garanti_onarimi" }));
        var s2 = app.Bul("satis", satis.Id);
        Assert.Equal(satis.Ondalik("satis_sonrasi_masraf") + 1000m, s2.Ondalik("satis_sonrasi_masraf"));
        Assert.Equal(satis.Ondalik("net_kar") - 1000m, s2.Ondalik("net_kar"));
        Assert.Equal(maliyet, Gk.Arac(app, sAraci).Ondalik("toplam_maliyet"));
        // The inspection linked to the sale cannot be deleted.
        Assert.Throws<Hata>(() => app.Sil("ekspertiz", Gk.SatisEkspertizi(app, app.Bul("arac", sAraci), s2).Id));

        // elle kasa hareketi
        long g = app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "giris", ["tutar"] = 5000, ["kaynak_tur"] = "diger_gelir" });
        // A giris entry given no account or date is expected to get kasa and today's date; a cikis
        // entry given no source gets genel_gider.
        long c = app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "cikis", ["tutar"] = 700, ["hesap"] = "banka_1" });
        var gk = app.Bul("kasa_hareket", g);
        var ck = app.Bul("kasa_hareket", c);
        Assert.Equal((5000m, 0m, "kasa", Gk.Bugun()), (gk.Ondalik("giris"), gk.Ondalik("cikis"), gk.Metin("hesap"), gk.Metin("tarih")));
        Assert.Equal((0m, 700m, "genel_gider"), (ck.Ondalik("giris"), ck.Ondalik("cikis"), ck.Metin("kaynak_tur")));
        // A zero amount is refused.
        Assert.Throws<Hata>(() => app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "giris", ["tutar"] = 0 }));
        // Unlike the generated row refused earlier, a manually entered cash row can be deleted.
        app.Sil("kasa_hareket", g);
        Assert.Null(app.Bul("kasa_hareket", g));
    }
}
