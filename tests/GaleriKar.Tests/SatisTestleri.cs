using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

/// <summary>Satış: GkTestler senaryolarının sınamadığı kısmi ödeme, senet tahsilatı, geçilemez kurallar, yetki,
/// muafiyet, konsinye ve demo satışları; hep Uygulama.Kaydet ve kayıtlı kancalarla.</summary>
public class SatisTestleri
{
    static Uygulama Yeni()
    {
        var app = CY.Arayuz.Baslat.SinamaUygulamasi(new GaleriKarSektoru());
        app.AyarYaz("sektor_yillik_finansman_orani", 0);
        app.AyarYaz("sektor_danisman_prim_orani", 0);
        return app;
    }

    static long Cari(Uygulama app, string tur) =>
        app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = ? ORDER BY `id` ASC LIMIT 1", tur);

    // Bireyselden 500.000'e alınmış, ödenmiş araç; istenirse dünkü satış öncesi raporla.
    static long Arac(Uygulama app, string plaka, Kayit ek = null, bool rapor = true)
    {
        var a = new Kayit
        {
            ["plaka"] = plaka, ["marka"] = "Renault", ["model"] = "Clio", ["model_yili"] = 2019,
            ["km_alis"] = 90000, ["ilk_tescil_tarihi"] = "2019-03-01",
        };
        foreach (var kv in ek ?? new Kayit()) a[kv.Key] = kv.Value;
        long id = app.Kaydet("arac", a);
        app.Kaydet("arac_alis", new Kayit
        {
            ["arac_id"] = id, ["satici_id"] = Cari(app, "satici"), ["alis_tarihi"] = Gk.GunEkle(Gk.Bugun(), -10),
            ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = 500000, ["durum"] = "tamamlandi",
        }, odeme: new[] { K("havale_eft", 500000) });
        if (rapor) Rapor(app, id);
        return id;
    }

    static void Rapor(Uygulama app, long arac) => app.Kaydet("ekspertiz", new Kayit
    {
        ["arac_id"] = arac, ["tur"] = "satis_oncesi", ["rapor_tarihi"] = Gk.GunEkle(Gk.Bugun(), -1),
        ["km"] = 0, ["ucret"] = 0, ["ucreti_odeyen"] = "alici",
    });

    static Kayit Satis(long arac, long alici, decimal bedel, string gerekce = null) => new Kayit
    {
        ["arac_id"] = arac, ["alici_id"] = alici, ["satis_tarihi"] = Gk.Bugun(), ["satis_bedeli"] = bedel,
        ["durum"] = "tamamlandi", ["kural_gecis_gerekcesi"] = gerekce,
    };

    static Kayit K(string tur, decimal tutar) => new Kayit
        { ["odeme_turu"] = tur, ["tutar"] = tutar, ["hesap"] = tur == "nakit" ? "kasa" : "banka_1" };

    static decimal Kasa(Uygulama app, string kaynak, long id) => app.Db.DegerOndalik(
        "SELECT COALESCE(SUM(`giris`) - SUM(`cikis`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?", kaynak, id);

    static long Senet(Uygulama app, long satis) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `senet_taksit` WHERE `satis_id` = ?", satis);

    [Fact]
    public void KismiOdemeSenetTahsilatiVeIptal()
    {
        var app = Yeni();
        long arac = Arac(app, "34 STS 101"), m = Cari(app, "musteri");
        decimal alacak = Gk.CariAlacak(app, m);
        long sid = app.Kaydet("satis", Satis(arac, m, 700000), odeme: new[]
        {
            K("havale_eft", 300000), new Kayit { ["odeme_turu"] = "senet", ["tutar"] = 200000, ["taksit_sayisi"] = 2 },
        });
        var s = app.Bul("satis", sid);
        Assert.Equal("odeme_bekliyor", s.Metin("durum"));
        Assert.Equal(200000m, s.Ondalik("kalan"));
        Assert.Equal(alacak + 400000m, Gk.CariAlacak(app, m));           // kalan + açık senetler
        Assert.True(s.Bool("garanti_kapsaminda"));
        Assert.Equal(95000L, s.Tam("garanti_bitis_km"));                     // teslim km 90.000 + 5.000
        Assert.Equal("kesilecek", s.Metin("fatura_durumu"));

        // güncelleme tahsilatı ve senetleri çoğaltmaz
        app.Kaydet("satis", new Kayit { ["noter_adi"] = "Bursa 1. Noterliği" }, sid);
        Assert.Equal(300000m, Kasa(app, "satis_tahsilat", sid));
        Assert.Equal(2L, Senet(app, sid));

        // senet tahsilatı: kısmi → ödendi, fark kadar kasaya
        long n1 = app.Listele("senet_taksit", new Kosul { ["satis_id"] = sid }, "vade_tarihi ASC")[0].Id;
        app.Kaydet("senet_taksit", new Kayit { ["odenen"] = 40000, ["odeme_hesap"] = "kasa" }, n1);
        Assert.Equal("kismi", app.Bul("senet_taksit", n1).Metin("durum"));
        Assert.Equal(60000m, app.Bul("senet_taksit", n1).Ondalik("kalan"));
        app.Kaydet("senet_taksit", new Kayit { ["odenen"] = 100000 }, n1);
        Assert.Equal("odendi", app.Bul("senet_taksit", n1).Metin("durum"));
        Assert.Equal(100000m, Kasa(app, "senet_tahsilat", n1));
        Assert.Throws<Hata>(() => app.Sil("senet_taksit", n1));
        Assert.Throws<Hata>(() => app.Sil("satis", sid));                  // kesin satış silinmez

        // iptal: tahsil edilmemiş senet ve tahsilat gider, tahsil edilen senet kalır; araç satışta
        app.Kaydet("satis", new Kayit { ["durum"] = "iptal" }, sid);
        Assert.Equal(1L, Senet(app, sid));
        Assert.Equal(0m, Kasa(app, "satis_tahsilat", sid));
        Assert.Equal("satista", app.Bul("arac", arac).Metin("durum"));
        Assert.Throws<Hata>(() => app.Sil("satis", sid));                  // tahsil edilmiş senedi var
        Assert.Throws<Hata>(() => app.Kaydet("satis", new Kayit { ["durum"] = "tamamlandi" }, sid));
    }

    [Fact]
    public void GecilemezKuralMuafiyetVeYetki()
    {
        var app = Yeni();
        long m = Cari(app, "musteri");
        var ode = new[] { K("nakit", 600000) };

        // rehinli araç yönetici gerekçesiyle de satılmaz
        long rehinli = Arac(app, "34 STS 102", new Kayit { ["rehin_haciz"] = "rehinli" });
        var e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(rehinli, m, 600000, "Müşteri onayı"), odeme: ode));
        Assert.Contains("rehin", e.Message);
        Assert.Equal("hazirlikta", app.Bul("arac", rehinli).Metin("durum"));

        // 8 yaş üstü araç raporsuz satılır: ekspertiz muaf, garanti yok
        long yasli = Arac(app, "34 STS 103", new Kayit { ["model_yili"] = 2015, ["ilk_tescil_tarihi"] = "2015-01-10" }, false);
        var s = app.Bul("satis", app.Kaydet("satis", Satis(yasli, m, 600000), odeme: ode));
        Assert.True(s.Bool("ekspertiz_muaf"));
        Assert.False(s.Bool("garanti_kapsaminda"));
        Assert.True(s.Tam("arac_yasi") >= 11);

        // geçilebilir kuralı yönetici olmayan gerekçe yazsa da geçemez
        long raporsuz = Arac(app, "34 STS 104", null, false);
        Assert.True(app.GirisYap("satis@demo.local", "Demo1234"));
        e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(raporsuz, m, 600000, "Rapor yolda"), odeme: ode));
        Assert.Contains("ekspertiz", e.Message);
    }

    [Fact]
    public void KonsinyeVeIndirimliOran()
    {
        var app = Yeni();
        long m = Cari(app, "musteri");
        long arac = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `mulkiyet` = 'konsinye' ORDER BY `id` LIMIT 1");
        Rapor(app, arac);
        var e = Assert.Throws<Hata>(() => app.Kaydet("satis", Satis(arac, m, 1690000), odeme: new[] { K("havale_eft", 1690000) }));
        Assert.Contains("asgari", e.Message);

        // sahibine net 1.650.000: komisyon 95.000 KDV dahil; KDV 95.000 − 95.000 / 1,20
        var s = app.Bul("satis", app.Kaydet("satis", Satis(arac, m, 1745000), odeme: new[] { K("havale_eft", 1745000) }));
        Assert.Equal("konsinye_komisyon", s.Metin("kdv_rejimi"));
        Assert.Equal(95000m, s.Ondalik("galeri_geliri"));
        Assert.Equal(15833.33m, s.Ondalik("kdv_tutari"));
        Assert.Equal(1650000m, s.Ondalik("sahibe_odenecek"));
        Assert.Equal(79166.67m - s.Ondalik("toplam_maliyet"), s.Ondalik("net_kar"));

        // galeriden özel matrahlı alınan araç tam bedelden indirimli oranla: 1.010.000 / 1,01
        Assert.Equal(10000m, Gk.KdvHesapla(app, Gk.RejimSat("ozel_matrahli_galeriden"), "binek", 1010000m, 900000m, 0m).Kdv);
    }

    [Fact]
    public void DemoSatislariVeSatisSonrasiMasraf()
    {
        var app = Yeni();
        Assert.Equal(5L, app.Db.DegerTam("SELECT COUNT(*) FROM `satis` WHERE `durum` = 'tamamlandi'"));
        // Focus: 8.500 garanti onarımı KDV hariç satışın hesabına girer
        var focus = app.Db.Satir("SELECT s.* FROM `satis` s JOIN `arac` a ON a.`id` = s.`arac_id` WHERE a.`model` LIKE 'Focus%'");
        Assert.Equal(7083.33m, focus.Ondalik("satis_sonrasi_masraf"));
        // BMW: banka kredisi banka_2'ye girer
        Assert.Equal(600000m, app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`giris`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'satis_tahsilat' AND `hesap` = 'banka_2'"));
    }
}
