using CY.Arayuz;
using CY.Veri;
using GaleriKar;
using Xunit;

namespace GaleriKar.Tests;

public class OrtakTestleri
{
    static long Id(Uygulama app, string sql, params object[] a) => app.Db.DegerTam(sql, a);

    // Bireyselden 500.000'e alınmış, satış öncesi ekspertizi olan araç.
    static long Arac(Uygulama app, string plaka)
    {
        long id = app.Kaydet("arac", new Kayit
        {
            ["plaka"] = plaka, ["marka"] = "Renault", ["model"] = "Clio", ["model_yili"] = 2019, ["arac_sinifi"] = "binek",
            ["km_alis"] = 90000, ["ilk_tescil_tarihi"] = "2019-03-01", ["alis_tarihi"] = Gk.Bugun()
        });
        app.Kaydet("arac_alis", new Kayit
        {
            ["arac_id"] = id, ["satici_id"] = Id(app, "SELECT `id` FROM `cari` WHERE `tur` = 'satici' LIMIT 1"),
            ["alis_tarihi"] = Gk.Bugun(), ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = 500000, ["durum"] = "tamamlandi"
        }, null, new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 500000, ["hesap"] = "banka_1" } });
        app.Kaydet("ekspertiz", new Kayit
        {
            ["arac_id"] = id, ["tur"] = "satis_oncesi", ["rapor_no"] = "T-" + plaka, ["rapor_tarihi"] = Gk.Bugun(),
            ["km"] = 90000, ["ucret"] = 0, ["ucreti_odeyen"] = "alici"
        });
        return id;
    }

    static long Pay(Uygulama app, long arac, long? ortak, decimal pay, decimal sermaye, bool kasaya) =>
        app.Kaydet("arac_ortak", new Kayit
        {
            ["arac_id"] = arac, ["ortak_id"] = ortak, ["pay_yuzde"] = pay, ["sermaye_katkisi"] = sermaye, ["sermaye_kasaya"] = kasaya ? 1 : 0
        });

    static void Sat(Uygulama app, long arac, decimal bedel) => app.Kaydet("satis", new Kayit
    {
        ["arac_id"] = arac, ["alici_id"] = Id(app, "SELECT `id` FROM `cari` WHERE `tur` = 'musteri' LIMIT 1"),
        ["satis_tarihi"] = Gk.Bugun(), ["teslim_km"] = 90100, ["satis_bedeli"] = bedel, ["durum"] = "tamamlandi"
    }, null, new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = bedel, ["hesap"] = "banka_1" } });

    static decimal Kasa(Uygulama app, string tur, long id, string sutun) => app.Db.DegerOndalik(
        "SELECT COALESCE(SUM(`" + sutun + "`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?", tur, id);

    [Fact]
    public void Sermaye_kasasi_silme_kilitleri_ve_sayfadan_hesaplasma()
    {
        var app = Baslat.SinamaUygulamasi(new GaleriKarSektoru());
        app.AyarYaz("sektor_yillik_finansman_orani", 0);
        app.AyarYaz("sektor_danisman_prim_orani", 0);
        long ortak = Id(app, "SELECT `id` FROM `cari` WHERE `tur` = 'ortak' ORDER BY `id` LIMIT 1");

        // Satılmamış aracın payı silinebilir: kasaya giren sermaye geri çıkar, araç galeriye döner.
        long b = Arac(app, "34 ORT 02");
        long gecici = Pay(app, b, ortak, 30, 100000, true);
        Assert.Equal(100000m, Kasa(app, "ortak_sermaye", gecici, "giris"));
        Assert.Equal("ortak", app.Bul("arac", b).Metin("mulkiyet"));
        app.Sil("arac_ortak", gecici);
        Assert.Equal(0m, Kasa(app, "ortak_sermaye", gecici, "giris"));
        Assert.Equal("galeri", app.Bul("arac", b).Metin("mulkiyet"));

        // A: %60 ortak, 300.000 sermaye kasaya; B: %50 ortak sermayesiz, zararına satılır.
        long a = Arac(app, "34 ORT 01");
        long oa = Pay(app, a, ortak, 60, 300000, true);
        long ga = Pay(app, a, null, 40, 200000, false);
        long ob = Pay(app, b, ortak, 50, 0, false);
        Pay(app, b, null, 50, 500000, false);
        Assert.Throws<Hata>(() => Pay(app, b, null, 0.5m, 0, false));
        Sat(app, a, 600000);
        Sat(app, b, 450000);   // net kâr −50.000 → ortağın payı −25.000

        var rb = app.Bul("arac_ortak", ob);
        Assert.Equal(-25000m, rb.Ondalik("kar_payi"));
        Assert.Equal(-25000m, rb.Ondalik("bakiye"));
        Assert.Throws<Hata>(() => app.Sil("arac_ortak", ga));           // satılmış aracın payı

        // Sayfa: galerinin kendi satırı atlanır; +350.000 ödenir, −25.000 tahsil edilir.
        var sonuc = OrtakHesaplasmaSayfasi.Hesaplas(app, ortak, new[] { oa, ob, ga }, "banka_1", Gk.Bugun());
        Assert.Equal((2, 325000m), sonuc);
        Assert.Equal(350000m, Kasa(app, "ortak_odeme", oa, "cikis"));
        Assert.Equal(25000m, Kasa(app, "ortak_odeme", ob, "giris"));
        rb = app.Bul("arac_ortak", ob);
        Assert.Equal("hesaplasildi", rb.Metin("hesaplasma_durumu"));
        Assert.Equal(-25000m, rb.Ondalik("odenen_tutar"));
        Assert.Equal(0m, rb.Ondalik("bakiye"));

        // İkinci kez hesaplaşılmaz; hesaplaşılmış satır değiştirilemez.
        Assert.Equal((0, 0m), OrtakHesaplasmaSayfasi.Hesaplas(app, ortak, new[] { oa, ob }, "banka_1", Gk.Bugun()));
        Assert.Throws<Hata>(() => app.Kaydet("arac_ortak", new Kayit { ["pay_yuzde"] = 55 }, oa));
    }

    [Fact]
    public void Ortak_kullanici_yalniz_kendi_araclarini_gorur()
    {
        var app = Baslat.SinamaUygulamasi(new GaleriKarSektoru());
        int tumu = app.ListeGorunumu("arac").Count;
        Assert.True(app.GirisYap("ortak@demo.local", "Demo1234"));
        long kullanici = app.Kimlik.Kullanici.Id;
        var kendi = app.Db.Satirlar(
            "SELECT DISTINCT o.`arac_id` FROM `arac_ortak` o JOIN `cari` c ON c.`id` = o.`ortak_id` WHERE c.`kullanici_hesabi` = ?",
            kullanici).Select(r => r.Tam("arac_id")).OrderBy(x => x).ToList();
        var gorulen = app.ListeGorunumu("arac").Select(r => r.Id).OrderBy(x => x).ToList();
        Assert.True(kendi.Count >= 2 && kendi.Count < tumu);
        Assert.Equal(kendi, gorulen);
        var cariler = Gk.OrtakCariler(app);
        Assert.NotEmpty(cariler);
        var paylar = app.ListeGorunumu("arac_ortak");
        Assert.NotEmpty(paylar);
        Assert.All(paylar, p => Assert.Contains(p.Tam("ortak_id"), cariler));
    }
}
