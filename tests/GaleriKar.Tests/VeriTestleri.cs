using CY.Veri;
using Xunit;

namespace GaleriKar.Tests;

/// <summary>CY.Veri yerine geçen veri katmanının, işlerin dayandığı kuralları (gerçek GaleriKar şemasıyla).</summary>
public class VeriTestleri
{
    static Uygulama Ac(Davranis d = null) => Uygulama.Ac(":memory:", d ?? new Davranis(), typeof(GaleriKarSektoru).Assembly);

    static long Cari(Uygulama app, string unvan, string tur = "musteri") =>
        app.Kaydet("cari", new Kayit { ["unvan"] = unvan, ["tur"] = tur });

    [Fact]
    public void Kaydet_kancalari_sirayla_ve_tek_islemde_calisir_Hata_hepsini_geri_alir()
    {
        var sira = new List<string>();
        var d = new Davranis();
        d.KaydetOnce("cari", (y, e, app, k) => { sira.Add("once:" + (e == null ? "yeni" : e.Metin("unvan"))); y["notlar"] = "kancadan"; });
        d.KaydetSonra("cari", (y, e, app, k) =>
        {
            sira.Add("sonra:" + y.Id);
            app.Kaydet("kasa_hareket", new Kayit { ["tutar"] = 5, ["aciklama"] = "iç içe" });
            if (y.Metin("unvan") == "Red") throw new Hata("reddedildi");
        });
        var a = Ac(d);
        long id = Cari(a, "Ali");
        Assert.Equal(new[] { "once:yeni", "sonra:" + id }, sira);
        Assert.Equal("kancadan", a.Bul("cari", id).Metin("notlar"));

        a.Kaydet("cari", new Kayit { ["telefon"] = "0555" }, id);
        Assert.Equal("once:Ali", sira[2]);
        Assert.Equal("Ali", a.Bul("cari", id).Metin("unvan"));      // verilmeyen alan korunur

        var h = Assert.Throws<Hata>(() => a.Kaydet("cari", new Kayit { ["unvan"] = "Red" }, id));
        Assert.Equal("reddedildi", h.Message);
        Assert.Equal("Ali", a.Bul("cari", id).Metin("unvan"));
        Assert.Throws<Hata>(() => Cari(a, "Red"));
        Assert.Equal(1, a.Db.DegerTam("SELECT COUNT(*) FROM `cari`"));
        Assert.Equal(2, a.Db.DegerTam("SELECT COUNT(*) FROM `kasa_hareket`"));   // reddedilenlerin iç içe kaydı da geri alındı
    }

    [Fact]
    public void Sema_denetimi_zorunlu_alan_ve_secim_kodu_icin_DogrulamaHatasi_verir()
    {
        var a = Ac();
        var h = Assert.Throws<DogrulamaHatasi>(() => a.Kaydet("cari", new Kayit { ["unvan"] = "X" }));
        Assert.True(h.Hatalar.ContainsKey("tur"));
        h = Assert.Throws<DogrulamaHatasi>(() => a.Kaydet("cari", new Kayit { ["unvan"] = "X", ["tur"] = "uzayli", ["kvkk_onay_tarihi"] = "31.02.2024" }));
        Assert.True(h.Hatalar.ContainsKey("tur") && h.Hatalar.ContainsKey("kvkk_onay_tarihi"));
        long id = a.Kaydet("cari", new Kayit { ["unvan"] = "X", ["tur"] = "satici", ["kvkk_onay_tarihi"] = "05.03.2024" });
        Assert.Equal("2024-03-05", a.Bul("cari", id).Metin("kvkk_onay_tarihi"));
        Assert.Equal(0, a.Db.DegerTam("SELECT COUNT(*) FROM `cari` WHERE `unvan` = 'X' AND `tur` <> 'satici'"));
    }

    [Fact]
    public void Kosul_islecleri_IN_listesi_ve_null()
    {
        var a = Ac();
        foreach (var (t, y) in new[] { (100.5m, "giris"), (250m, "cikis"), (900m, "giris") })
            a.Kaydet("kasa_hareket", new Kayit { ["tutar"] = t, ["yon"] = y, ["aciklama"] = t > 200 ? "b" : null });
        Assert.Equal(1250.5m, a.Db.DegerOndalik("SELECT SUM(`tutar`) FROM `kasa_hareket`"));
        Assert.Equal(2, a.Listele("kasa_hareket", new Kosul { ["tutar >="] = 250 }).Count);
        Assert.Single(a.Listele("kasa_hareket", new Kosul { ["tutar >"] = 100.5m, ["tutar <"] = 900, ["yon !="] = "giris" }));
        Assert.Equal(new[] { 100.5m, 900m }, a.Listele("kasa_hareket", new Kosul { ["yon"] = new[] { "giris", "yok" } }, "tutar ASC").Select(k => k.Ondalik("tutar")));
        Assert.Single(a.Listele("kasa_hareket", new Kosul { ["aciklama"] = null }));
        Assert.Equal(2, a.Listele("kasa_hareket", new Kosul { ["aciklama !="] = null }).Count);
        Assert.Empty(a.Listele("kasa_hareket", new Kosul { ["yon"] = new List<string>() }));
        Assert.Equal("900", a.Listele("kasa_hareket", null, "tutar DESC", 1)[0].Metin("tutar"));
    }

    [Fact]
    public void Kalemler_verilince_degisir_verilmeyince_korunur_ve_numara_verilir()
    {
        var a = Ac();
        long c = Cari(a, "Alıcı");
        Kayit Kalem(decimal t) => new() { ["odeme_turu"] = "nakit", ["tutar"] = t, ["hesap"] = "kasa" };
        var s = new Kayit { ["satis_tarihi"] = "2025-01-02", ["arac_id"] = 1, ["alici_id"] = c, ["satis_bedeli"] = 300 };
        long id = a.Kaydet("satis", s, null, new[] { Kalem(100), Kalem(200) });
        long id2 = a.Kaydet("satis", s);
        Assert.Equal("STS-00001", a.Bul("satis", id).Metin("satis_no"));
        Assert.Equal("STS-00002", a.Bul("satis", id2).Metin("satis_no"));
        a.Kaydet("satis", new Kayit { ["teslim_km"] = 5 }, id);
        Assert.Equal(new[] { 100m, 200m }, a.Kalemler("satis", id).Select(k => k.Ondalik("tutar")));
        a.Kaydet("satis", new Kayit(), id, new[] { Kalem(300) });
        Assert.Equal(300m, a.Kalemler("satis", id).Single().Ondalik("tutar"));
        Assert.Equal("STS-00001", a.Bul("satis", id).Metin("satis_no"));
        Assert.Throws<DogrulamaHatasi>(() => a.Kaydet("satis", new Kayit(), id, new[] { new Kayit { ["tutar"] = 5 } }));
        a.Sil("satis", id);
        Assert.Null(a.Bul("satis", id));
        Assert.Empty(a.Kalemler("satis", id));
    }

    [Fact]
    public void Giris_ozetlenmis_parolayla_yapilir_izinler_semadan_gelir()
    {
        var a = Ac();
        long u = a.KullaniciOlustur("Elif", "elif@firma.local", "Gizli123", "satis_danismani", null, null);
        var saklanan = a.Db.DegerMetin("SELECT `parola` FROM `sistem_kullanici` WHERE `id` = ?", u);
        Assert.DoesNotContain("Gizli123", saklanan);
        Assert.Throws<Hata>(() => a.KullaniciOlustur("Elif 2", "ELIF@firma.local", "x", "muhasebe", null, null));
        Assert.False(a.GirisYap("elif@firma.local", "gizli123"));
        Assert.Null(a.Kimlik.Kullanici);
        Assert.True(a.GirisYap("elif@firma.local", "Gizli123"));
        Assert.Equal("satis_danismani", a.Kimlik.Rol);
        Assert.False(a.Kimlik.Izin("arac_maliyet", "oku"));
        Assert.False(a.Kimlik.RolIzinli(new[] { "muhasebe" }));
        a.OturumAc(a.KullaniciOlustur("Yön", "y@firma.local", "p", "yonetici", null, null));
        Assert.True(a.Kimlik.RolIzinli(new[] { "muhasebe" }) && a.Kimlik.Izin("arac_maliyet", "yaz"));
        Assert.Equal("Elif", a.KullaniciAdi(u));
    }

    [Fact]
    public void ListeGorunumu_ListeKosul_Sanal_ve_SatirRengi_uygular()
    {
        var d = new Davranis();
        d.ListeKosul("cari", app => new Kosul { ["tur"] = "musteri" });
        d.ListeKosul("cari", app => null);
        d.Sanal("cari", "selam", (k, app) => "Merhaba " + k.Metin("unvan"));
        d.SatirRengi("cari", (k, app) => k.Metin("unvan") == "Ayşe" ? "sari" : null);
        var a = Ac(d);
        Cari(a, "Ayşe"); Cari(a, "Bora"); Cari(a, "Satıcı", "satici");
        var l = a.ListeGorunumu("cari", null, "unvan ASC");
        Assert.Equal(new[] { "Ayşe", "Bora" }, l.Select(k => k.Metin("unvan")));
        Assert.Equal("Merhaba Bora", l[1].Metin("selam"));
        Assert.Equal(new[] { "sari", null }, l.Select(k => k["_renk"]));
        Assert.Equal(3, a.Listele("cari").Count);
    }

    [Fact]
    public void Soru_isareti_tirnak_icinde_yer_tutucu_sayilmaz()
    {
        Assert.Equal("SELECT 'a?''?', `k?`, @p0 WHERE x = @p1", Veritabani.YerTutuculari("SELECT 'a?''?', `k?`, ? WHERE x = ?"));
        var r = Ac().Db.Satir("SELECT '?' || ? AS `k?`, ? AS n", "a", 7);
        Assert.Equal("?a", r.Metin("k?"));
        Assert.Equal(7L, r["n"]);
    }
}
