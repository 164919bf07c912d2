/*
 * Tests partner shares of cars: how share capital enters and leaves the cash book, how profit and
 * loss are split, and how shares are settled from the settlement page. It also checks when share
 * rows become locked and that a partner user sees only its own cars and shares. Pay saves a share
 * row, where a null partner is the gallery's own share. Sat records a completed sale paid in full
 * by transfer, after which the share rows carry profit and balance.
 */
using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

public class OrtakTestleri
{
    static long Pay(Uygulama app, long arac, long? ortak, decimal pay, decimal sermaye, bool kasaya) =>
        app.Kaydet("arac_ortak", new Kayit
        {
            ["arac_id"] = arac, ["ortak_id"] = ortak, ["pay_yuzde"] = pay, ["sermaye_katkisi"] = sermaye, ["sermaye_kasaya"] = kasaya ? 1 : 0
        });

    /// <summary>
    /// Sells to the first customer with a delivery reading of 90,100 km; the payment rows go in the
    /// third argument of Kaydet.
    /// </summary>
    static void Sat(Uygulama app, long arac, decimal bedel) => app.Kaydet("satis", new Kayit
    {
        ["arac_id"] = arac, ["alici_id"] = Ortam.Cari(app, "musteri"),
        ["satis_tarihi"] = Gk.Bugun(), ["teslim_km"] = 90100, ["satis_bedeli"] = bedel, ["durum"] = "tamamlandi"
    }, null, new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = bedel, ["hesap"] = "banka_1" } });

    [Fact]
    public void Sermaye_kasasi_silme_kilitleri_ve_sayfadan_hesaplasma()
    {
        // Ortam.Yeni zeroes the cost settings, so the profit split depends only on sale and
        // purchase figures.
        var app = Ortam.Yeni();
        long ortak = Ortam.Cari(app, "ortak");

        // Satılmamış aracın payı silinebilir: kasaya giren sermaye geri çıkar, araç galeriye döner.
        long b = Ortam.Arac(app, "34 ORT 02");
        long gecici = Pay(app, b, ortak, 30, 100000, true);
        // Cash rows are found by the share row's id used as source id.
        Assert.Equal(100000m, Ortam.Kasa(app, "ortak_sermaye", gecici));
        app.Sil("arac_ortak", gecici);
        Assert.Equal(0m, Ortam.Kasa(app, "ortak_sermaye", gecici));
        Assert.Equal("galeri", app.Bul("arac", b).Metin("mulkiyet"));

        // A: %60 ortak, 300.000 sermaye kasaya; B: %50 ortak sermayesiz, zararına satılır.
        long a = Ortam.Arac(app, "34 ORT 01");
        long oa = Pay(app, a, ortak, 60, 300000, true);
        // A null partner id stands for the gallery's own share; its capital is not put into cash.
        long ga = Pay(app, a, null, 40, 200000, false);
        long ob = Pay(app, b, ortak, 50, 0, false);
        Pay(app, b, null, 50, 500000, false);
        Sat(app, a, 600000);
        Sat(app, b, 450000);   // net kâr −50.000 → ortağın payı −25.000

        var rb = app.Bul("arac_ortak", ob);
        Assert.Equal(-25000m, rb.Ondalik("kar_payi"));
        Assert.Equal(-25000m, rb.Ondalik("bakiye"));
        // Even the gallery's own share row is locked once its car has been sold.
        Assert.Throws<Hata>(() => app.Sil("arac_ortak", ga));           // satılmış aracın payı

        // Sayfa: galerinin kendi satırı atlanır; +350.000 ödenir, −25.000 tahsil edilir.
        var sonuc = OrtakHesaplasmaSayfasi.Hesaplas(app, ortak, new[] { oa, ob, ga }, "banka_1", Gk.Bugun());
        // The tuple is (rows settled, net amount). The gallery row ga is skipped, leaving two
        // rows, and 350,000 paid minus 25,000 collected nets to 325,000.
        Assert.Equal((2, 325000m), sonuc);
        // A payout to the partner is a cash outflow, so the cikis column is summed here, while the
        // collected loss share is an inflow under giris.
        Assert.Equal(350000m, Ortam.Kasa(app, "ortak_odeme", oa, "cikis"));
        Assert.Equal(25000m, Ortam.Kasa(app, "ortak_odeme", ob));
        rb = app.Bul("arac_ortak", ob);
        Assert.Equal("hesaplasildi", rb.Metin("hesaplasma_durumu"));
        // A settled loss is stored as a negative paid amount equal to the balance, which brings
        // bakiye from −25,000 to 0.
        Assert.Equal(-25000m, rb.Ondalik("odenen_tutar"));
        Assert.Equal(0m, rb.Ondalik("bakiye"));

        // İkinci kez hesaplaşılmaz; hesaplaşılmış satır değiştirilemez.
        Assert.Equal((0, 0m), OrtakHesaplasmaSayfasi.Hesaplas(app, ortak, new[] { oa, ob }, "banka_1", Gk.Bugun()));
        Assert.Throws<Hata>(() => app.Kaydet("arac_ortak", new Kayit { ["pay_yuzde"] = 55 }, oa));
    }

    [Fact]
    public void Ortak_kullanici_yalniz_kendi_araclarini_gorur()
    {
        var app = Ortam.Yeni();
        // Counts the cars visible before login; this is the baseline the partner's filtered view
        // must stay below.
        int tumu = app.ListeGorunumu("arac").Count;
        Assert.True(app.GirisYap("ortak@demo.local", "Demo1234"));
        long kullanici = app.Kimlik.Kullanici.Id;
        // The expected cars are those with a share row whose partner record is linked to the
        // logged-in user through kullanici_hesabi.
        var kendi = app.Db.Satirlar(
            "SELECT DISTINCT o.`arac_id` FROM `arac_ortak` o JOIN `cari` c ON c.`id` = o.`ortak_id` WHERE c.`kullanici_hesabi` = ?",
            kullanici).Select(r => r.Tam("arac_id")).OrderBy(x => x).ToList();
        var gorulen = app.ListeGorunumu("arac").Select(r => r.Id).OrderBy(x => x).ToList();
        // Requiring at least two own cars but fewer than all proves that the filter actually
        // removes rows, so the equality below is not trivial.
        Assert.True(kendi.Count >= 2 && kendi.Count < tumu);
        Assert.Equal(kendi, gorulen);
        // Each visible share row must belong to one of the partner records that Gk.OrtakCariler
        // returns for this session.
        var cariler = Gk.OrtakCariler(app);
        Assert.NotEmpty(cariler);
        var paylar = app.ListeGorunumu("arac_ortak");
        Assert.NotEmpty(paylar);
        Assert.All(paylar, p => Assert.Contains(p.Tam("ortak_id"), cariler));
    }
}
