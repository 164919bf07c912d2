/*
 * Drives sales through Uygulama.Kaydet with payment rows, then checks the derived fields, cash
 * rows and note instalments the hooks produce, along with the locks on deleting and changing
 * status. Satis builds a completed sale dated today, with an optional rule bypass reason. K builds
 * a payment row booked to the cash box for nakit and to the first bank otherwise, and Senet counts
 * a sale's instalment rows. Each test starts from Ortam.Yeni.
 */
using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

/// <summary>Satış: GkTestler senaryolarının sınamadığı kısmi ödeme, senet tahsilatı, geçilemez kurallar, yetki,
/// muafiyet ve konsinye; hep Uygulama.Kaydet ve kayıtlı kancalarla.</summary>
public class SatisTestleri
{
    static Kayit Satis(long arac, long alici, decimal bedel, string gerekce = null) => new Kayit
    {
        ["arac_id"] = arac, ["alici_id"] = alici, ["satis_tarihi"] = Gk.Bugun(), ["satis_bedeli"] = bedel,
        ["durum"] = "tamamlandi", ["kural_gecis_gerekcesi"] = gerekce,
    };

    static Kayit K(string tur, decimal tutar) => new Kayit
        { ["odeme_turu"] = tur, ["tutar"] = tutar, ["hesap"] = tur == "nakit" ? "kasa" : "banka_1" };

    static long Senet(Uygulama app, long satis) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `senet_taksit` WHERE `satis_id` = ?", satis);

    [Fact]
    public void KismiOdemeSenetTahsilatiVeIptal()
    {
        var app = Ortam.Yeni();
        long arac = Ortam.Arac(app, "34 STS 101"), m = Ortam.Cari(app, "musteri");
        // The receivable is read before the sale so that only this sale's increase is measured.
        decimal alacak = Gk.CariAlacak(app, m);
        // A 700,000 sale paid with 300,000 by transfer and 200,000 in two notes leaves 200,000
        // unpaid, which becomes kalan and keeps the sale in odeme_bekliyor.
        long sid = app.Kaydet("satis", Satis(arac, m, 700000), odeme: new[]
        {
            K("havale_eft", 300000), new Kayit { ["odeme_turu"] = "senet", ["tutar"] = 200000, ["taksit_sayisi"] = 2 },
        });
        var s = app.Bul("satis", sid);
        Assert.Equal("odeme_bekliyor", s.Metin("durum"));
        Assert.Equal(200000m, s.Ondalik("kalan"));
        // The 200,000 still unpaid plus 200,000 in open notes gives the 400,000 increase.
        Assert.Equal(alacak + 400000m, Gk.CariAlacak(app, m));           // kalan + açık senetler
        Assert.True(s.Bool("garanti_kapsaminda"));
        Assert.Equal(95000L, s.Tam("garanti_bitis_km"));                     // teslim km 90.000 + 5.000
        Assert.Equal("kesilecek", s.Metin("fatura_durumu"));

        // güncelleme tahsilatı ve senetleri çoğaltmaz
        app.Kaydet("satis", new Kayit { ["noter_adi"] = "Bursa 1. Noterliği" }, sid);
        Assert.Equal(300000m, Ortam.Kasa(app, "satis_tahsilat", sid));
        Assert.Equal(2L, Senet(app, sid));

        // senet tahsilatı: kısmi → ödendi, fark kadar kasaya
        long n1 = app.Listele("senet_taksit", new Kosul { ["satis_id"] = sid }, "vade_tarihi ASC")[0].Id;
        // Paying 40,000 into the cash box on one note of 100,000 (200,000 split in two) leaves
        // 60,000 and sets the status to kismi.
        app.Kaydet("senet_taksit", new Kayit { ["odenen"] = 40000, ["odeme_hesap"] = "kasa" }, n1);
        Assert.Equal("kismi", app.Bul("senet_taksit", n1).Metin("durum"));
        Assert.Equal(60000m, app.Bul("senet_taksit", n1).Ondalik("kalan"));
        // odenen is the cumulative paid amount, not an increment. Setting it to 100,000 closes the
        // note, and the note's cash rows then total 100,000: the earlier 40,000 plus the 60,000
        // difference.
        app.Kaydet("senet_taksit", new Kayit { ["odenen"] = 100000 }, n1);
        Assert.Equal("odendi", app.Bul("senet_taksit", n1).Metin("durum"));
        Assert.Equal(100000m, Ortam.Kasa(app, "senet_tahsilat", n1));
        // A note that has been collected cannot be deleted.
        Assert.Throws<Hata>(() => app.Sil("senet_taksit", n1));
        Assert.Throws<Hata>(() => app.Sil("satis", sid));                  // kesin satış silinmez

        // iptal: tahsil edilmemiş senet ve tahsilat gider, tahsil edilen senet kalır; araç satışta
        app.Kaydet("satis", new Kayit { ["durum"] = "iptal" }, sid);
        Assert.Equal(1L, Senet(app, sid));
        Assert.Equal("satista", app.Bul("arac", arac).Metin("durum"));
        Assert.Throws<Hata>(() => app.Sil("satis", sid));                  // tahsil edilmiş senedi var
        // A cancelled sale cannot be set back to completed.
        Assert.Throws<Hata>(() => app.Kaydet("satis", new Kayit { ["durum"] = "tamamlandi" }, sid));
    }

    [Fact]
    public void GecilemezKuralMuafiyetVeYetki()
    {
        var app = Ortam.Yeni();
        long m = Ortam.Cari(app, "musteri");
        var ode = new[] { K("nakit", 600000) };

        // rehinli araç yönetici gerekçesiyle de satılmaz
        long rehinli = Ortam.Arac(app, "34 STS 102", 500000, new Kayit { ["rehin_haciz"] = "rehinli" });
        // A bypass reason is supplied, yet the lien rule still stops the save, and the error
        // message names it.
        var e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(rehinli, m, 600000, "Müşteri onayı"), odeme: ode));
        Assert.Contains("rehin", e.Message);
        // The rejected sale leaves the car's status unchanged.
        Assert.Equal("hazirlikta", app.Bul("arac", rehinli).Metin("durum"));

        // 8 yaş üstü araç raporsuz satılır: ekspertiz muaf, garanti yok
        long yasli = Ortam.Arac(app, "34 STS 103", 500000, new Kayit { ["model_yili"] = 2015, ["ilk_tescil_tarihi"] = "2015-01-10" }, false);
        var s = app.Bul("satis", app.Kaydet("satis", Satis(yasli, m, 600000), odeme: ode));
        Assert.True(s.Bool("ekspertiz_muaf"));
        Assert.False(s.Bool("garanti_kapsaminda"));
        // A 2015 registration gives an age of at least 11, which is checked as a lower bound.
        Assert.True(s.Tam("arac_yasi") >= 11);

        // geçilebilir kuralı yönetici olmayan gerekçe yazsa da geçemez
        long raporsuz = Ortam.Arac(app, "34 STS 104", rapor: false);
        Assert.True(app.GirisYap("satis@demo.local", "Demo1234"));
        // The error names the expertise rule, the one the missing report breaks.
        e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(raporsuz, m, 600000, "Rapor yolda"), odeme: ode));
        Assert.Contains("ekspertiz", e.Message);
    }

    [Fact]
    public void KonsinyeVeIndirimliOran()
    {
        var app = Ortam.Yeni();
        long m = Ortam.Cari(app, "musteri");
        // Uses the first consignment car; adding a report keeps the expertise rule from blocking
        // the sale.
        long arac = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `mulkiyet` = 'konsinye' ORDER BY `id` LIMIT 1");
        Ortam.Rapor(app, arac);
        // A price of 1,690,000 is rejected with a message about the minimum.
        var e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(arac, m, 1690000), odeme: new[] { K("havale_eft", 1690000) }));
        Assert.Contains("asgari", e.Message);

        // sahibine net 1.650.000: komisyon 95.000 KDV dahil; KDV 95.000 − 95.000 / 1,20
        var s = app.Bul("satis", app.Kaydet("satis", Satis(arac, m, 1745000), odeme: new[] { K("havale_eft", 1745000) }));
        Assert.Equal("konsinye_komisyon", s.Metin("kdv_rejimi"));
        Assert.Equal(95000m, s.Ondalik("galeri_geliri"));
        // 95,000 / 1.20 = 79,166.67, so VAT is 95,000 − 79,166.67 = 15,833.33.
        Assert.Equal(15833.33m, s.Ondalik("kdv_tutari"));
        Assert.Equal(1650000m, s.Ondalik("sahibe_odenecek"));
        // Net profit is the VAT-free commission of 79,166.67 minus the total cost recorded on the
        // sale.
        Assert.Equal(79166.67m - s.Ondalik("toplam_maliyet"), s.Ondalik("net_kar"));

        // galeriden özel matrahlı alınan araç tam bedelden indirimli oranla: 1.010.000 / 1,01
        Assert.Equal(10000m, Gk.KdvHesapla(app, Gk.RejimSat("ozel_matrahli_galeriden"), "binek", 1010000m, 900000m, 0m).Kdv);
    }
}
