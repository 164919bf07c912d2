/*
 * Checks the headless start and the demo company. Running Main with the self-test switch must exit
 * with 0 and print five passing lines. The seeded demo database must hold fixed counts, and list
 * views must add colour and computed fields. Open receivables must be hidden from a restricted
 * user, new-record defaults must be filled in, and each page scenario's parameters must be names
 * the page class actually reads. Each test builds its own app through Baslat.SinamaUygulamasi.
 */
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

/// <summary>Programın başsız başlangıcı, demo firma, listelerin kayıtları ve ekran senaryoları.</summary>
public class BaslangicTestleri
{
    [Fact]
    public void Giris_sinama_bes_senaryoyu_gecirir()
    {
        // Console output is captured so the pass lines can be counted. The finally block restores
        // the original writer even if Main throws; otherwise later output would keep going into
        // this StringWriter.
        var eski = Console.Out;
        var yazi = new StringWriter();
        Console.SetOut(yazi);
        int kalan;
        try { kalan = Giris.Main(new[] { "--sinama" }); }
        finally { Console.SetOut(eski); }
        // Passing the captured text as the message shows the whole self-test log whenever the exit
        // code is not zero.
        Assert.True(kalan == 0, yazi.ToString());
        // Multiline makes ^ match at each line start, so only lines that begin with the pass
        // marker are counted.
        Assert.Equal(5, Regex.Matches(yazi.ToString(), "^GEÇTİ", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void Demo_firma_ve_liste_kayitlari()
    {
        var app = Baslat.SinamaUygulamasi(new GaleriKarSektoru());
        // Local helper that returns the single integer of a scalar query against the demo
        // database.
        long Say(string sql) => app.Db.DegerTam(sql);
        Assert.Equal(9, Say("SELECT COUNT(*) FROM `cari` WHERE `tur` = 'musteri'"));
        Assert.Equal(2, Say("SELECT COUNT(*) FROM `cari` WHERE `tur` = 'ortak'"));
        Assert.Equal(5, Say("SELECT COUNT(*) FROM `satis` WHERE `durum` = 'tamamlandi'"));
        Assert.Equal(5, Say("SELECT COUNT(*) FROM `teklif`"));
        Assert.Equal(3, Say("SELECT COUNT(*) FROM `kapora`"));
        // Counting distinct statuses proves that each of the four statuses occurs at least once,
        // not how many cars have each one.
        Assert.Equal(4, Say("SELECT COUNT(DISTINCT `durum`) FROM `arac` WHERE `durum` IN ('satildi','satista','hazirlikta','kaporali')"));
        Assert.True(Say("SELECT COUNT(*) FROM `satis` WHERE `takas_arac_id` > 0") == 1);
        Assert.True(Say("SELECT COUNT(*) FROM `senet_taksit` WHERE `durum` = 'odendi'") == 1);
        Assert.True(Say("SELECT COUNT(*) FROM `kasa_hareket`") > 30);
        // The sum must be exact, so any other sale collection booked to this account would change
        // it.
        Assert.Equal(600000, Say("SELECT SUM(`giris`) FROM `kasa_hareket` WHERE `kaynak_tur` = 'satis_tahsilat' AND `hesap` = 'banka_2'")); // banka kredisi

        // Satır rengi ve hesap alanı: satılan araç gri; vadesi 10 gün geçmiş senet kırmızı.
        Assert.Equal("gri", app.ListeGorunumu("arac").First(a => a.Metin("durum") == "satildi").Metin("_renk"));
        // Ordering by due date fixes which instalment sits at index 0 and which at index 1.
        var senetler = app.ListeGorunumu("senet_taksit", null, "vade_tarihi ASC");
        Assert.Equal("gri", senetler[0].Metin("_renk"));
        Assert.Equal(10, senetler[1].Tam("gecikme_gun"));
        Assert.Equal("kirmizi", senetler[1].Metin("_renk"));

        // Açık alacak yalnız yetkiliye görünür.
        long borclu = senetler[1].Tam("borclu_id");
        // The field is filled before OturumAc switches to the sales user. After the switch the
        // same row returns null for it, so hiding depends on the session, not on the row.
        Assert.True(app.ListeGorunumu("cari", new Kosul { ["id"] = borclu })[0].Ondalik("acik_alacak") > 0);
        app.OturumAc(app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = 'satis@demo.local'"));
        Assert.Null(app.ListeGorunumu("cari", new Kosul { ["id"] = borclu })[0]["acik_alacak"]);

        // Yeni kayıt varsayılanları.
        Assert.Equal(20m, Cevir.Ondalik(app.YeniKayitVarsayilan("teklif")["takas_kdv_orani"]));
        // The deposit's validity date defaults to today plus seven days; the anonymous object
        // supplies the car id as context.
        Assert.Equal(Gk.GunEkle(Gk.Bugun(), 7), app.YeniKayitVarsayilan("kapora", new { arac_id = 1 }).Metin("gecerlilik_tarihi"));
    }

    // Her sayfa senaryosunun parametresi, sayfanın okuduğu bir ad olmalı: b.Al("ad"), sihirbazda "f." + form alanı.
    [Fact]
    public void Ekran_senaryolari_sayfanin_okudugu_adlari_verir()
    {
        var sektor = new GaleriKarSektoru();
        var app = Baslat.SinamaUygulamasi(sektor);
        var kok = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(kok.FullName, "src", "GaleriKar"))) kok = kok.Parent!;
        // Only targets starting with s: point at pages, and exactly four such scenarios are
        // expected.
        var senaryolar = sektor.EkranSenaryolari(app).Where(s => s.Hedef.StartsWith("s:")).ToList();
        Assert.Equal(4, senaryolar.Count);
        foreach (var s in senaryolar)
        {
            // Drops the s: prefix to look up the page delegate, then takes the class declaring its
            // method to find that class's .cs file. Single fails if the file name matches zero
            // files or several.
            var sinif = app.Davranis.Sayfalar[s.Hedef[2..]].Method.DeclaringType!.Name;
            var kaynak = File.ReadAllText(Directory.GetFiles(Path.Combine(kok.FullName, "src"), sinif + ".cs",
                SearchOption.AllDirectories).Single());
            // A name with the f. prefix must appear as a quoted form field; any other name must
            // appear as an Al("name" call. The failure message names the scenario and the
            // parameter.
            foreach (var ad in new SayfaBaglami(s.Parametre).Parametreler.Keys)
                Assert.True(ad.StartsWith("f.") ? kaynak.Contains("\"" + ad[2..] + "\"") : kaynak.Contains("Al(\"" + ad + "\""),
                    s.Ad + ": " + ad);
        }
    }
}
