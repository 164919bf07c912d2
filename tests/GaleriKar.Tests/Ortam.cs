using CY.Veri;

namespace GaleriKar.Tests;

/// <summary>Testlerin ortak kurulumu: demo firma, cari, araç ve kasa toplamı.</summary>
static class Ortam
{
    /// Demo firma; sifirla ise sermaye maliyeti ve danışman primi sıfır (net kâr elle hesaplanır).
    internal static Uygulama Yeni(bool sifirla = true)
    {
        var app = CY.Arayuz.Baslat.SinamaUygulamasi(new GaleriKarSektoru());
        if (sifirla)
        {
            // Zeroing these two rates lets tests compute net profit by hand as sale minus cost.
            app.AyarYaz("sektor_yillik_finansman_orani", 0);
            app.AyarYaz("sektor_danisman_prim_orani", 0);
        }
        return app;
    }

    internal static long Id(Uygulama app, string sql, params object[] a) => app.Db.DegerTam(sql, a);

    /// <summary>
    /// Picks the lowest-id cari of the given type from the demo data.
    /// </summary>
    internal static long Cari(Uygulama app, string tur) => Id(app, "SELECT `id` FROM `cari` WHERE `tur` = ? ORDER BY `id` LIMIT 1", tur);

    /// Renault Clio 2019, 90.000 km; bedel > 0 ise on gün önce bireyselden o bedele alınmış ve ödenmiş,
    /// rapor ise dünkü satış öncesi ekspertizli.
    internal static long Arac(Uygulama app, string plaka, decimal bedel = 500000, Kayit ek = null, bool rapor = true)
    {
        var a = new Kayit
        {
            ["plaka"] = plaka, ["marka"] = "Renault", ["model"] = "Clio", ["model_yili"] = 2019,
            ["km_alis"] = 90000, ["ilk_tescil_tarihi"] = "2019-03-01",
        };
        // Keys in ek override the defaults above.
        foreach (var kv in ek ?? new Kayit()) a[kv.Key] = kv.Value;
        long id = app.Kaydet("arac", a);
        // With a price of 0 no purchase is recorded, and the vehicle stays in alim_asamasinda.
        if (bedel > 0)
            app.Kaydet("arac_alis", new Kayit
            {
                ["arac_id"] = id, ["satici_id"] = Cari(app, "satici"), ["alis_tarihi"] = Gk.GunEkle(Gk.Bugun(), -10),
                ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = bedel, ["durum"] = "tamamlandi",
            }, odeme: new[] { new Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = bedel, ["hesap"] = "banka_1" } });
        if (rapor) Rapor(app, id);
        return id;
    }

    /// <summary>
    /// A pre-sale report dated yesterday, with zero km and a zero fee paid by the buyer, so it adds
    /// no cost.
    /// </summary>
    internal static void Rapor(Uygulama app, long arac) => app.Kaydet("ekspertiz", new Kayit
    {
        ["arac_id"] = arac, ["tur"] = "satis_oncesi", ["rapor_tarihi"] = Gk.GunEkle(Gk.Bugun(), -1),
        ["km"] = 0, ["ucret"] = 0, ["ucreti_odeyen"] = "alici",
    });

    /// Kaynağın (kaynak_tur LIKE tur) kasa satırlarında sütun toplamı.
    internal static decimal Kasa(Uygulama app, string tur, long id, string sutun = "giris") => app.Db.DegerOndalik(
        "SELECT COALESCE(SUM(`" + sutun + "`),0) FROM `kasa_hareket` WHERE `kaynak_tur` LIKE ? AND `kaynak_id` = ?", tur, id);
}
