/*
 * Scenario tests for the dealership application: the public Kaydet registers five named tests on a
 * Davranis, and each test is a lambda that receives the Uygulama instance. The private helpers
 * build fixtures through app.Kaydet. AracAc opens a vehicle with a completed, bank-paid purchase,
 * EkspertizEkle adds a pre-sale inspection report, and Musteri picks the first customer. The tests
 * then save sales, offers, deposits and partner shares and check the stored figures with
 * app.Dogrula, mostly within a 0.01 tolerance. Rule breaches are detected by wrapping a save in
 * Engel, and the static _sira counter is shared across every test so that each vehicle opened gets
 * its own plate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace GaleriKar;

/// <summary>Galeri uygulamasına özel senaryo sınamaları.</summary>
public static class GkTestler
{
    /// <summary>
    /// Incremented on each AracAc call and never reset, so the generated plates run 34 GKT 101, 102
    /// and so on for as long as the process lives.
    /// </summary>
    private static int _sira;

    /// <summary>
    /// Keeps plate suffixes and numbers in failure messages formatted without locale-specific
    /// separators.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns null when the action succeeds and the message when it throws Hata; any other
    /// exception type propagates and fails the test. Callers add ?? "" so that an unexpected
    /// success still reaches Contains without a null reference.
    /// </summary>
    private static string? Engel(Action fn)
    {
        try { fn(); return null; } catch (Hata e) { return e.Message; }
    }

    /// <summary>Uçtan uca bir araç açar: alış kaydı oluşturur, ödemesini bankadan çıkarır.</summary>
    private static long AracAc(Uygulama app, CY.Veri.Kayit? ek = null, decimal bedel = 800000m,
        string rejim = "kdvsiz_bireysel", int gunOnce = 10)
    {
        // Bumped before the plate is built, so the first call in a process produces suffix 101.
        _sira++;
        // The seller is the cari row of tur 'satici' with the lowest id, so a seller row must
        // already exist.
        var satici = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'satici' ORDER BY `id` ASC LIMIT 1");
        string alisTarihi = Gk.GunEkle(Gk.Bugun(), -gunOnce);
        var aracEk = ek ?? new CY.Veri.Kayit();
        // Defaults fill only the keys the caller did not supply. When ek is given, that same Kayit
        // object is filled in place, so the caller's instance also ends up holding the defaults.
        foreach (var o in new CY.Veri.Kayit
        {
            ["plaka"] = "34 GKT " + (100 + _sira).ToString(Inv), ["marka"] = "Renault", ["model"] = "Clio 1.5 dCi",
            ["model_yili"] = 2019, ["arac_sinifi"] = "binek", ["km_alis"] = 90000, ["ilk_tescil_tarihi"] = "2019-03-01",
            ["durum"] = "alim_asamasinda", ["alis_tarihi"] = alisTarihi
        })
            if (!aracEk.ContainsKey(o.Key)) aracEk[o.Key] = o.Value;
        // The vehicle row is saved first because its id is needed as arac_id on the purchase
        // record.
        long id = app.Kaydet("arac", aracEk);
        // Invoice VAT applies only to the kdvli_faturali regime: 800,000 gives 160,000, and the
        // payment becomes 960,000. Every other regime gets 0, so the payment equals bedel.
        decimal fatKdv = rejim == "kdvli_faturali" ? Gk.Yuvarla(bedel * 0.2m, 2) : 0;
        // The single payment line equals bedel plus fatKdv, so the purchase is fully paid. The
        // first test expects such a vehicle to be in the hazirlikta state afterwards.
        app.Kaydet("arac_alis", new CY.Veri.Kayit
        {
            ["arac_id"] = id, ["satici_id"] = satici, ["alis_tarihi"] = alisTarihi, ["kdv_rejimi"] = rejim,
            ["alis_bedeli"] = bedel, ["fatura_kdv"] = fatKdv, ["kdv_indirilebilir"] = 1, ["noter_ucreti"] = 0,
            ["durum"] = "tamamlandi"
        }, null, Kalem(new CY.Veri.Kayit
        {
            ["odeme_turu"] = "havale_eft", ["tutar"] = bedel + fatKdv, ["hesap"] = "banka_1"
        }));
        return id;
    }

    /// <summary>
    /// The report is dated gunOnce days before today, one day by default, and its number is derived
    /// from the vehicle id so it is unique per vehicle.
    /// </summary>
    private static long EkspertizEkle(Uygulama app, long arac, int gunOnce = 1) =>
        app.Kaydet("ekspertiz", new CY.Veri.Kayit
        {
            ["arac_id"] = arac, ["tur"] = "satis_oncesi", ["rapor_no"] = "TEST-" + arac.ToString(Inv),
            ["rapor_tarihi"] = Gk.GunEkle(Gk.Bugun(), -gunOnce), ["km"] = 90000, ["ucret"] = 0,
            ["ucreti_odeyen"] = "alici"
        });

    /// <summary>
    /// Picks the customer with the lowest id. Every sale in these tests goes to that same cari.
    /// </summary>
    private static long Musteri(Uygulama app) =>
        app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'musteri' ORDER BY `id` ASC LIMIT 1");

    /// <summary>
    /// Tests that check exact amounts call this first, so these two sector rate settings start at
    /// zero whatever a previous test wrote.
    /// </summary>
    private static void Sifirla(Uygulama app)
    {
        app.AyarYaz("sektor_yillik_finansman_orani", 0);
        app.AyarYaz("sektor_danisman_prim_orani", 0);
    }

    /// <summary>
    /// Wraps payment rows into an array for the odeme argument. Kalem() with no arguments gives an
    /// empty array, which the draft sale uses to save with no payment.
    /// </summary>
    private static CY.Veri.Kayit[] Kalem(params CY.Veri.Kayit[] k) => k;

    // ======================================================================================== SATIŞ VE KÂR

    public static void Kaydet(CY.Veri.Davranis d)
    {
        // demo KDV oranı %20
        // özel matrah: (920.000 − 800.000) / 1,20 = 100.000; KDV = 20.000; kâr = 920.000 − 20.000 − 810.000 = 90.000
        d.Test("Özel matrah KDV, araç maliyeti ve net kâr doğru hesaplanır", app =>
        {
            // Worked figures for this test: the paint expense is 12,000 at 20% deductible VAT,
            // which nets to 10,000, and added to the 800,000 purchase that gives the expected cost
            // of 810,000.
            Sifirla(app);
            long id = AracAc(app);
            app.Kaydet("arac_masraf", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["masraf_turu"] = "boya", ["tutar"] = 12000, ["kdv_orani"] = 20,
                ["kdv_indirilebilir"] = 1, ["maliyete_dahil"] = 1, ["odeyen"] = "galeri",
                ["odeme_durumu"] = "odendi", ["hesap"] = "kasa"
            });
            // The vehicle is read through Gk.Arac rather than app.Bul because the cost field
            // checked below is asserted on that result. The "arac" entity itself must not expose
            // cost fields, as checked further down.
            var arac = Gk.Arac(app, id);
            app.Dogrula(arac.Metin("durum") == "hazirlikta", "Alışı tamamlanan araç \"Hazırlıkta\" olmalı, bulunan: " + arac.Metin("durum"));
            app.Dogrula(System.Math.Abs(arac.Ondalik("toplam_maliyet") - 810000m) < 0.01m,
                "Toplam maliyet 810.000 olmalı (800.000 + 12.000 / 1,20), bulunan: " + arac.Metin("toplam_maliyet"));

            // A fresh report is added before the sale so that the pre-sale inspection rule does
            // not block it.
            EkspertizEkle(app, id);
            long sid = app.Kaydet("satis", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["alici_id"] = Musteri(app), ["satis_tarihi"] = Gk.Bugun(),
                ["teslim_km"] = 90500, ["satis_bedeli"] = 920000, ["durum"] = "tamamlandi"
            }, odeme: Kalem(new CY.Veri.Kayit
            {
                ["odeme_turu"] = "havale_eft", ["tutar"] = 920000, ["hesap"] = "banka_1"
            }));
            // The sale is reloaded so the assertions see the VAT regime, special base, VAT and net
            // profit as they were stored at save time.
            var satis = app.Bul("satis", sid);
            app.Dogrula(satis.Metin("kdv_rejimi") == "ozel_matrah",
                "Bireyselden alınan araçta özel matrah uygulanmalı, bulunan: " + satis.Metin("kdv_rejimi"));
            app.Dogrula(System.Math.Abs(satis.Ondalik("ozel_matrah") - 100000m) < 0.01m,
                "Özel matrah (920.000 − 800.000) / 1,20 = 100.000 olmalı, bulunan: " + satis.Metin("ozel_matrah"));
            app.Dogrula(System.Math.Abs(satis.Ondalik("kdv_tutari") - 20000m) < 0.01m,
                "KDV 20.000 olmalı, bulunan: " + satis.Metin("kdv_tutari"));
            app.Dogrula(System.Math.Abs(satis.Ondalik("net_kar") - 90000m) < 0.01m,
                "Net kâr 900.000 − 810.000 = 90.000 olmalı, bulunan: " + satis.Metin("net_kar"));
            app.Dogrula(satis.Metin("durum") == "tamamlandi", "Ödemesi tam satış \"Tamamlandı\" olmalı, bulunan: " + satis.Metin("durum"));
            app.Dogrula(app.Bul("arac", id).Metin("durum") == "satildi", "Satılan araç \"Satıldı\" olmalı");

            // Sums only the inflows whose source is this sale's collection. COALESCE turns "no
            // rows" into 0, so a missing movement fails the equality instead of yielding NULL.
            decimal banka = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`giris`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'satis_tahsilat' AND `kaynak_id` = ?", sid);
            app.Dogrula(System.Math.Abs(banka - 920000m) < 0.01m,
                "Satış tahsilatı bankaya 920.000 giriş olarak yazılmalı, bulunan: " + banka.ToString(Inv));

            // KDV'li + faturalı alınan araç: aynı araç tam KDV'ye tabi
            var kdv = Gk.KdvHesapla(app, Gk.RejimSat("kdvli_faturali"), "binek", 1200000m, 900000m, 0);
            // Expected figure: 1,200,000 × 20 / 120 = 200,000, meaning VAT is taken from the full
            // sale price rather than from the margin over 900,000.
            app.Dogrula(System.Math.Abs(kdv.Kdv - 200000m) < 0.01m,
                "KDV'li alınan araçta satış KDV'si tam bedelden 200.000 olmalı, bulunan: " + kdv.Kdv.ToString(Inv));

            // These checks read entity metadata, not data: the "arac" entity must not declare any
            // cost fields at all.
            var alanlar = app.Varlik("arac").Alanlar;
            app.Dogrula(!alanlar.ContainsKey("toplam_maliyet") && !alanlar.ContainsKey("alis_bedeli")
                        && !alanlar.ContainsKey("beklenen_kar"), "Araç kartında (ve liste dışa aktarımında) maliyet alanı olmamalı");
            var izin = app.Varlik("arac_maliyet").Izinler;
            // GetValueOrDefault returns null for a role that is not listed, so an absent role
            // fails this check just as a granted one would.
            app.Dogrula(izin.GetValueOrDefault("satis_danismani") == "yok" && izin.GetValueOrDefault("hazirlik") == "yok",
                "Satış danışmanı ve hazırlık rolü araç maliyetlerini okuyamamalı");

            // zararına kapanan satış = özel matrah uygulanmaz
            var zarar = Gk.KdvHesapla(app, "ozel_matrah", "binek", 700000m, 750000m, 0);
            // Sale price 700,000 is below the purchase price of 750,000, so the margin is negative
            // and the expected VAT is exactly zero.
            app.Dogrula(zarar.Kdv == 0m, "Zararına satışta özel matrah KDV'si 0 olmalı");
        });

        // ============================================================================== MEVZUAT KİLİDİ

        // 6 ay / 6.000 km kısıtı
        d.Test("Mevzuat kilidi: 6 ay / 6.000 km kısıtı ve satış öncesi ekspertiz satışı durdurur", app =>
        {
            // Enables the sector restriction before the sale attempt. The setting is not switched
            // back at the end of this test.
            app.AyarYaz("sektor_kisit_aktif", 1);
            // Model year is the current year, first registration is 60 days ago and km is 2,500,
            // so the car is inside both the 6-month and the 6,000 km limits.
            long yeni = AracAc(app, new CY.Veri.Kayit
            {
                ["model_yili"] = CY.Veri.Saat.Bugun.Year,
                ["ilk_tescil_tarihi"] = Gk.GunEkle(Gk.Bugun(), -60),      // ilk tesciline 2 ay
                ["km_alis"] = 2500
            }, 1500000m);
            // The car gets a valid inspection report, so the only rule left to stop the sale is
            // the 6-month / 6,000 km restriction.
            EkspertizEkle(app, yeni);
            void YeniAraciSat() => app.Kaydet("satis", new CY.Veri.Kayit
            {
                ["arac_id"] = yeni, ["alici_id"] = Musteri(app), ["satis_tarihi"] = Gk.Bugun(),
                ["teslim_km"] = 2600, ["satis_bedeli"] = 1600000, ["durum"] = "tamamlandi"
            }, odeme: Kalem(new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 1600000, ["hesap"] = "kasa" }));
            // A local function is passed to Engel so that the save runs inside its try block.
            string? em = Engel(YeniAraciSat) ?? "";
            app.Dogrula(em.Contains("kısıtı"), "İlk tescilden 2 ay sonra, 2.600 km'de satış 6 ay / 6.000 km kısıtına takılmalı. Mesaj: " + em);
            // The blocked sale must leave the car in the state that AracAc produced.
            app.Dogrula(app.Bul("arac", yeni).Metin("durum") == "hazirlikta", "Engellenen satışta araç durumu değişmemeli");

            // ekspertiz: 8 yaş / 160.000 km altındaki araç satış öncesi raporsuz satılamaz
            long eski = AracAc(app, null, 700000m);
            // EskiAraciSat is a local function declared just below. C# allows calling it here, and
            // it captures eski, which is already assigned at this point.
            em = Engel(EskiAraciSat) ?? "";
            app.Dogrula(em.Contains("ekspertiz"), "8 yaş / 160.000 km altındaki araç satış öncesi ekspertizsiz satılamamalı. Mesaj: " + em);

            // Uses the default AracAc fields (2019 model, 90,000 km) and adds no inspection
            // report, so the sale should hit the inspection rule.
            void EskiAraciSat() => app.Kaydet("satis", EskiAracSatisi(), odeme: Kalem(new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 780000, ["hesap"] = "kasa" }));
            CY.Veri.Kayit EskiAracSatisi() => new CY.Veri.Kayit
            {
                ["arac_id"] = eski, ["alici_id"] = Musteri(app), ["satis_tarihi"] = Gk.Bugun(),
                ["teslim_km"] = 91000, ["satis_bedeli"] = 780000, ["durum"] = "tamamlandi"
            };

            // taslak satış mevzuat kilidine takılmadan kaydedilir
            var taslak = EskiAracSatisi();
            // Builds the identical sale payload again and changes only the state, to show that a
            // draft bypasses the rule check that blocked the completed sale.
            taslak["durum"] = "taslak";
            // The draft is saved with an empty payment list. Its id is reused later when the
            // administrator completes the same sale.
            long tId = app.Kaydet("satis", taslak, odeme: Kalem());
            app.Dogrula(app.Bul("satis", tId).Metin("durum") == "taslak", "Taslak satış mevzuat kilidine takılmadan kaydedilmeli");

            // geçerlilik süresi geçmiş rapor da engeller
            EkspertizEkle(app, eski, 4);
            // The rule is looked up by its display name. FirstOrDefault yields null when no rule
            // has that name, and the null check below turns that case into a test failure.
            var kural = Gk.MevzuatKontrol(app, app.Bul("arac", eski), EskiAracSatisi()).FirstOrDefault(k => k.Ad == "Satış öncesi ekspertiz");
            app.Dogrula(kural is not null && kural.Durum == "kaldi", "4 gün önceki satış öncesi rapor geçerlilik süresini (3 gün) aşmalı");

            // gerekçeli geçiş: yönetici vazgeçebilir, gerekçe yazılır
            if (app.Kimlik.Yonetici)
            {
                // Passing tId updates the earlier draft instead of creating a new sale. It adds a
                // justification text, the completed state and a full 780,000 cash payment.
                long sid = app.Kaydet("satis", new CY.Veri.Kayit
                {
                    ["kural_gecis_gerekcesi"] = "Rapor yenileniyor; müşteri yazılı onay verdi.", ["durum"] = "tamamlandi"
                }, tId, Kalem(new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 780000, ["hesap"] = "kasa" }));
                app.Dogrula(Gk.Kesin.Contains(app.Bul("satis", sid).Metin("durum")), "Yönetici gerekçe yazarak ekspertiz kuralını geçebilmeli");
            }
        });

        // ================================================================================ FİYATLAMA

        d.Test("Fiyatlama: en fazla alış (alım sihirbazı), takas değerleme, kredi sınırı, taksit, toplu fiyat", app =>
        {
            // özel matrah: 1.000.000 - (60.000 + 20.000) × 1,20 = 904.000
            app.Dogrula(System.Math.Abs(Gk.MaxAlis(1000000m, 60000m, 20000m, "kdvsiz_bireysel", 20m) - 904000m) < 0.01m,
                "Özel matrahta en fazla alış 1.000.000 − 80.000 × 1,20 = 904.000 olmalı");
            app.Dogrula(System.Math.Abs(Gk.MaxAlis(1200000m, 50000m, 10000m, "kdvli_faturali", 20m) - 940000m) < 0.01m,
                "Genel rejimde en fazla alış 1.200.000 / 1,20 − 60.000 = 940.000 olmalı");

            // Reuses whichever car with the lowest id is in the hazirlikta or satista state, so
            // the test depends on such a row already existing.
            long id = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `durum` IN ('hazirlikta','satista') ORDER BY `id` ASC LIMIT 1");
            // BSMV and KKDF are both set to 15%, which raises the 3% monthly rate to 3 × 1.30 =
            // 3.9%, used below.
            app.AyarYaz("sektor_bsmv_orani", 15); app.AyarYaz("sektor_kkdf_orani", 15);
            // Trade-in figures: suggested value = 700,000 − (15,000 + 35,000) × 1.20 = 640,000.
            // The 660,000 actually given exceeds that figure, and the credit is 1,000,000 −
            // 660,000 = 340,000, which is 34% of the price.
            long tId = app.Kaydet("teklif", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["musteri_id"] = Musteri(app), ["satis_fiyati"] = 1000000, ["indirim"] = 0,
                ["takas_var"] = 1, ["takas_marka"] = "Opel", ["takas_model"] = "Astra", ["takas_model_yili"] = 2015,
                ["takas_tahmini_satis"] = 700000, ["takas_hazirlik_masrafi"] = 15000, ["takas_hedef_kar"] = 35000,
                ["takas_kdv_orani"] = 20, ["verilen_takas_bedeli"] = 660000,
                ["pesinat"] = 0, ["aylik_faiz"] = 3, ["vade_ay"] = 12, ["tahsis_ucreti"] = 1000, ["durum"] = "hazirlandi"
            });
            var t = app.Bul("teklif", tId);
            app.Dogrula(System.Math.Abs(t.Ondalik("onerilen_takas_bedeli") - 640000m) < 0.01m,
                "Önerilen takas bedeli 700.000 − 50.000 × 1,20 = 640.000 olmalı, bulunan: " + t.Metin("onerilen_takas_bedeli"));
            app.Dogrula(System.Math.Abs(t.Ondalik("kredi_tutari") - 340000m) < 0.01m,
                "Kredi 1.000.000 − 660.000 = 340.000 olmalı, bulunan: " + t.Metin("kredi_tutari"));
            app.Dogrula(t.Metin("kredi_limit_uyarisi").Contains("Takastan zarar"),
                "Verilen takas bedeli önerileni aşınca \"takastan zarar\" uyarısı yazılmalı");
            app.Dogrula(t.Metin("kredi_limit_uyarisi").Contains("Kredi oranı"),
                "1.000.000 ₺ araçta %34 kredi, %30 sınırını aştığı için uyarı vermeli: " + t.Metin("kredi_limit_uyarisi"));

            // aylık taksit: BSMV + KKDF dahil faiz + tahsis ücreti; toplam geri ödeme
            double oran = 0.039, bilesik = System.Math.Pow(1 + oran, 12);
            // Standard annuity payment: P·r·(1+r)^n / ((1+r)^n − 1) with P = 340,000, r = 0.039
            // and n = 12. It is computed in double, and the 0.01 tolerance absorbs any
            // floating-point difference.
            decimal taksit = Gk.Yuvarla((decimal)(340000.0 * oran * bilesik / (bilesik - 1.0)), 2);
            app.Dogrula(System.Math.Abs(t.Ondalik("aylik_taksit") - taksit) < 0.01m,
                "BSMV + KKDF dahil aylık taksit " + taksit.ToString(Inv) + " olmalı, bulunan: " + t.Metin("aylik_taksit"));
            // Total repayment is twelve instalments plus the 1,000 allocation fee from the offer.
            app.Dogrula(System.Math.Abs(t.Ondalik("toplam_geri_odeme") - Gk.Yuvarla(taksit * 12 + 1000, 2)) < 0.01m,
                "Toplam geri ödeme taksit × vade + tahsis ücreti olmalı");

            // müşteriye giden çıktı maliyet / kâr içermez
            string metin = Gk.TeklifMetni(app, t);
            // Checks the customer-facing text for the lowercase words "maliyet" and "kâr".
            app.Dogrula(!metin.Contains("maliyet") && !metin.Contains("kâr"), "Müşteriye giden teklif metni maliyet / kâr içermemeli");

            // -------------------------------------------------- alım sihirbazı
            if (!app.Kimlik.RolIzinli(new[] { "muhasebe" })) return;
            long ortak = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'ortak' ORDER BY `id` ASC LIMIT 1");
            long satici = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'satici' ORDER BY `id` ASC LIMIT 1");
            // Every value is a string because the wizard page takes form input. odeme2_tutar is
            // empty, so only the 850,000 bank payment counts: 900,000 − 850,000 leaves the 50,000
            // expected outstanding.
            var giris = new System.Collections.Generic.Dictionary<string, string>
            {
                ["plaka"] = "34 SHB 461", ["sasi_no"] = "VF1RJA00068123456", ["marka"] = "Renault", ["model"] = "Megane 1.3 TCe",
                ["model_yili"] = "2021", ["arac_sinifi"] = "binek", ["km"] = "61000", ["ilk_tescil_tarihi"] = "2021-04-01",
                ["satici_id"] = satici.ToString(Inv), ["alis_tarihi"] = Gk.Bugun(), ["alis_turu"] = "bireysel",
                ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = "900000", ["noter_ucreti"] = "3000",
                ["beklenen_satis"] = "1000000", ["tahmini_masraf"] = "20000", ["hedef_kar"] = "50000",
                ["borc_sorgu_yapildi"] = "1", ["borclar_kimde"] = "borc_yok", ["rehin_haciz"] = "yok",
                ["odeme1_tur"] = "havale_eft", ["odeme1_tutar"] = "850000", ["odeme1_hesap"] = "banka_1",
                ["odeme2_tur"] = "nakit", ["odeme2_tutar"] = "", ["odeme2_hesap"] = "kasa",
                ["ortak1_id"] = ortak.ToString(Inv), ["ortak1_pay"] = "40", ["ortak1_sermaye"] = "360000"
            };
            // The "hesapla" action only computes. The expected 912,400 equals 1,000,000 − (20,000
            // + 50,000 + 3,000) × 1.20, so the notary fee is counted alongside the expenses and
            // the target profit.
            var son = AlimSihirbaziSayfasi.Isle(app, giris, "hesapla");
            app.Dogrula(son.MaxAlis is { } m && System.Math.Abs(m - 912400m) < 0.01m,
                "Sihirbaz en fazla alış fiyatını 912.400 göstermeli");
            // The same input is then saved with "kaydet". A positive AracId and an empty error
            // list mean the save succeeded.
            var kayit = AlimSihirbaziSayfasi.Isle(app, giris, "kaydet");
            app.Dogrula(kayit.AracId > 0 && kayit.Hatalar.Count == 0, "Sihirbaz kaydı başarılı olup araç kartına yönlendirmeli: " +
                        string.Join(" ", kayit.Hatalar.Select(h => h.Mesaj)));

            // The new car is looked up by its chassis number, which is unique to this input.
            var arac = app.Db.Satir("SELECT * FROM `arac` WHERE `sasi_no` = 'VF1RJA00068123456'");
            app.Dogrula(arac is not null && arac.Metin("durum") == "hazirlikta" && arac.Metin("mulkiyet") == "ortak",
                "Sihirbazdan açılan ortaklı araç \"Hazırlıkta\" olmalı");
            var alis = app.Db.Satir("SELECT * FROM `arac_alis` WHERE `arac_id` = ?", arac!.Id);
            app.Dogrula(alis is not null && alis.Metin("durum") == "odeme_bekliyor"
                        && System.Math.Abs(alis.Ondalik("kalan") - 50000m) < 0.01m,
                "Eksik ödemeli alış \"Ödeme bekliyor\" ve 50.000 kalanla açılmalı");
            // The partner was given 40%, so the expected 100% total means the dealership's own 60%
            // row was added automatically.
            decimal toplam = app.Db.DegerOndalik("SELECT SUM(`pay_yuzde`) FROM `arac_ortak` WHERE `arac_id` = ?", arac!.Id);
            app.Dogrula(System.Math.Abs(toplam - 100m) < 0.01m, "Galerinin payı eklenerek paylar %100 olmalı, bulunan: " + toplam.ToString(Inv));
            // Expected cost: 900,000 purchase plus 3,000 notary fee.
            app.Dogrula(System.Math.Abs(Gk.Arac(app, arac.Id).Ondalik("toplam_maliyet") - 903000m) < 0.01m,
                "Maliyet alış + noter = 903.000 olmalı");

            // mükerrer plaka
            var tekrar = AlimSihirbaziSayfasi.Isle(app, giris, "kaydet");
            // Resubmitting the exact same input must be rejected as a duplicate and must not
            // create a car.
            app.Dogrula(tekrar.AracId == 0 && tekrar.Hatalar.Any(h => h.Mesaj.Contains("mükerrer")),
                "Aynı plaka ikinci kez girilince mükerrer uyarısı verilmeli");

            // satılmış aracın geri alımı: plaka gibi şasi de engellemez
            var satilan = app.Db.Satir("SELECT `plaka`, `sasi_no` FROM `arac` WHERE `durum` = 'satildi' AND `sasi_no` IS NOT NULL ORDER BY `id` ASC LIMIT 1");
            // A copy of the input is made with a sold car's plate and chassis number. Only
            // "hesapla" runs, so nothing is saved; the check is simply that no duplicate error is
            // raised. The ! operator means the test assumes such a sold car exists.
            var geriAlim = AlimSihirbaziSayfasi.Isle(app, new System.Collections.Generic.Dictionary<string, string>(giris)
                { ["plaka"] = satilan!.Metin("plaka"), ["sasi_no"] = satilan.Metin("sasi_no") }, "hesapla");
            app.Dogrula(geriAlim.Hatalar.Count == 0, "Satılmış aracın geri alımı hata vermemeli: " + string.Join(" ", geriAlim.Hatalar.Select(h => h.Mesaj)));

            // -------------------------------------------------- stok panosu toplu işlemi
            app.Kaydet("arac", new CY.Veri.Kayit { ["ilan_fiyati"] = 1000000 }, arac.Id);
            // Applies a 5% ("yuzde") reduction to the listing price: 1,000,000 × 0.95 = 950,000.
            StokPanosuSayfasi.TopluIslem(app, new[] { arac.Id }, "fiyat", "yuzde", 5m, "");
            app.Dogrula(System.Math.Abs(app.Bul("arac", arac.Id).Ondalik("ilan_fiyati") - 950000m) < 0.01m,
                "Toplu fiyat düşürme ilan fiyatını 950.000 yapmalı");
        });

        // ======================================================================= TAKAS / SENET / KAPORA

        // Takaslı satış: takas aracı "Hazırlıkta" araç kartına girer + "takas" türünde alış kaydı açılır; senet planı
        // = 200.000 × (1+0,02×3) = 212.000; tahsilatların 'takas' ve 'kapora_mahsup'u kasaya hareket üretmez.
        d.Test("Takaslı ve senetli satış: takas araç kartı, senet planı, kapora mahsubu; iptal geri alır", app =>
        {
            // Worked payment check: 10,000 deposit offset + 250,000 trade-in + 200,000 promissory
            // notes + 240,000 cash = 700,000, exactly the sale price, so the sale counts as fully
            // paid.
            Sifirla(app);
            long id = AracAc(app, null, 600000m);
            EkspertizEkle(app, id);
            long musteri = Musteri(app);
            // Taking a deposit moves the car into the kaporali state, and kapId links this deposit
            // to the sale below.
            long kapId = app.Kaydet("kapora", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["musteri_id"] = musteri, ["tutar"] = 10000, ["tarih"] = Gk.Bugun(),
                ["odeme_turu"] = "nakit", ["hesap"] = "kasa", ["durum"] = "aktif"
            });
            app.Dogrula(app.Bul("arac", id).Metin("durum") == "kaporali", "Kapora alınan araç \"Kaporalı\" olmalı");

            long sid = app.Kaydet("satis", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["alici_id"] = musteri, ["kapora_id"] = kapId, ["satis_tarihi"] = Gk.Bugun(),
                ["teslim_km"] = 91000, ["satis_bedeli"] = 700000, ["durum"] = "tamamlandi",
                ["takas_plaka"] = "34 TKS 77", ["takas_marka"] = "Fiat", ["takas_model"] = "Linea 1.3 Multijet",
                ["takas_model_yili"] = 2013, ["takas_km"] = 210000
            }, odeme: Kalem(new CY.Veri.Kayit
            {
                ["odeme_turu"] = "kapora_mahsup", ["tutar"] = 10000
            }, new CY.Veri.Kayit
            {
                ["odeme_turu"] = "takas", ["tutar"] = 250000
            }, new CY.Veri.Kayit
            {
                ["odeme_turu"] = "senet", ["tutar"] = 200000, ["taksit_sayisi"] = 3,
                ["ilk_vade"] = Gk.AyEkle(Gk.Bugun(), 1), ["aylik_vade_farki"] = 2
            }, new CY.Veri.Kayit
            {
                ["odeme_turu"] = "nakit", ["tutar"] = 240000, ["hesap"] = "kasa"
            }));
            var satis = app.Bul("satis", sid);
            app.Dogrula(satis.Metin("durum") == "tamamlandi", "Ödemesi tam satış tamamlanmalı, bulunan: " + satis.Metin("durum"));

            // takas aracı
            long tId = satis.Tam("takas_arac_id");
            // A takas_arac_id of 0 means no trade-in car was created; that case becomes null so
            // the assertion fails instead of looking up id 0.
            var takas = tId != 0 ? Gk.Arac(app, tId) : null;
            app.Dogrula(takas is not null && takas.Metin("durum") == "hazirlikta"
                        && System.Math.Abs(takas.Ondalik("alis_bedeli") - 250000m) < 0.01m,
                "Takas aracı 250.000 alış bedeliyle \"Hazırlıkta\" araç kartına dönüşmeli");
            string turu = app.Db.DegerMetin("SELECT `alis_turu` FROM `arac_alis` WHERE `arac_id` = ?", tId);
            app.Dogrula(turu == "takas", "Takas aracı için \"takas\" türünde alış kaydı açılmalı");

            // senet planı
            var taksitler = app.Listele("senet_taksit", new CY.Veri.Kosul { ["satis_id"] = sid }, "vade_tarihi ASC");
            // The instalments are summed before rounding, so the check sees the combined figure
            // rather than each rounded note separately.
            decimal toplam = Gk.Yuvarla(taksitler.Sum(n => n.Ondalik("tutar")), 2);
            app.Dogrula(taksitler.Count == 3, "3 senet oluşmalı, bulunan: " + taksitler.Count);
            app.Dogrula(System.Math.Abs(toplam - 212000m) < 0.01m,
                "Senet toplamı 200.000 × (1 + 0,02 × 3) = 212.000 olmalı, bulunan: " + toplam.ToString(Inv));

            // kapora: satışa mahsup
            app.Dogrula(app.Bul("kapora", kapId).Metin("durum") == "satisa_mahsup", "Kapora \"Satışa mahsup\" olmalı");

            // kasa: yalnız peşin tahsilat (nakit 240.000); takas, kapora mahsubu ve senet kasa hareketi üretmez
            decimal kasa = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`giris`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'satis_tahsilat' AND `kaynak_id` = ?", sid);
            // Only the 240,000 cash line may produce an inflow; the deposit offset, the trade-in
            // and the notes must not.
            app.Dogrula(System.Math.Abs(kasa - 240000m) < 0.01m,
                "Yalnız nakit 240.000 kasaya girmeli (takas ve kapora mahsubu kasa hareketi üretmez), bulunan: " + kasa.ToString(Inv));

            // satış iptali: satılan geri açılır (kapora bağı vardı), takas aracı iade edilir, senetler ve tahsilat silinir
            app.Kaydet("satis", new CY.Veri.Kayit { ["durum"] = "iptal" }, sid);
            // The car returns to kaporali rather than to hazirlikta because the deposit was linked
            // to this sale.
            app.Dogrula(app.Bul("arac", id).Metin("durum") == "kaporali", "İptal edilen satışta kapora geri açılıp araç \"Kaporalı\" dönmeli, bulunan: " + app.Bul("arac", id).Metin("durum"));
            app.Dogrula(app.Bul("arac", tId).Metin("durum") == "sahibine_iade", "İptalde takas aracı \"Sahibine iade\" olmalı");
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `senet_taksit` WHERE `satis_id` = ?", sid) == 0,
                "İptalde tahsil edilmemiş senetler silinmeli");
            app.Dogrula(app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`giris`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'satis_tahsilat' AND `kaynak_id` = ?", sid) == 0,
                "İptalde satış tahsilatı kasadan geri alınmalı");
        });

        // ================================================================================ ORTAKLI ARAÇ

        // 60/40 ortaklı araç: kâr payı dağıtımı; paylar %100 olmadan satılamaz; ortak hesaplaşması
        d.Test("Ortaklı araç: paylar %100, kâr payı dağıtımı ve hesaplaşma", app =>
        {
            Sifirla(app);
            long id = AracAc(app, null, 500000m);
            long ortak1 = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `tur` = 'ortak' ORDER BY `id` ASC LIMIT 1");
            // First partner takes 60% with 300,000 of capital. oId is kept so the profit share and
            // settlement can be read back from this row.
            long oId = app.Kaydet("arac_ortak", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["ortak_id"] = ortak1, ["pay_yuzde"] = 60, ["sermaye_katkisi"] = 300000, ["sermaye_kasaya"] = 0
            });
            // FazlaPayEkle is declared further down and adds another 50%. Together with the 60%
            // that makes 110%, so the save must be rejected.
            string? pay = Engel(FazlaPayEkle);
            app.Dogrula(pay is not null, "Paylar toplamı %100'ü aşınca kayıt reddedilmeli");
            app.Dogrula(app.Bul("arac", id).Metin("mulkiyet") == "ortak", "Ortak payı girilen araç \"Ortaklı\" olmalı");

            EkspertizEkle(app, id);
            // At this point the shares total only 60%, so the sale must fail with a partnership
            // message even though the inspection report is in place.
            string? em = Engel(Sat);
            app.Dogrula(em is not null && em.Contains("Ortaklık"), "Paylar %100 olmadan ortaklı araç satılamamalı. Mesaj: " + em);

            // galerinin kalan %40 payı eklenir; satış tamam
            app.Kaydet("arac_ortak", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["pay_yuzde"] = 40, ["sermaye_katkisi"] = 200000, ["sermaye_kasaya"] = 0
            });
            // The sale payload is built by a local function so the failed attempt and the real
            // sale can use identical, freshly created records.
            CY.Veri.Kayit SatisKaydi() => new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["alici_id"] = Musteri(app), ["satis_tarihi"] = Gk.Bugun(),
                ["teslim_km"] = 90500, ["satis_bedeli"] = 600000, ["durum"] = "tamamlandi"
            };
            void FazlaPayEkle() => app.Kaydet("arac_ortak", new CY.Veri.Kayit
            {
                ["arac_id"] = id, ["pay_yuzde"] = 50, ["sermaye_katkisi"] = 250000, ["sermaye_kasaya"] = 0
            });
            void Sat() => app.Kaydet("satis", SatisKaydi(), odeme: Kalem(new CY.Veri.Kayit
            {
                ["odeme_turu"] = "havale_eft", ["tutar"] = 600000, ["hesap"] = "banka_1"
            }));
            // The same payload succeeds now because the dealership's 40% row brings the shares to
            // 100%.
            long sid = app.Kaydet("satis", SatisKaydi(), odeme: Kalem(new CY.Veri.Kayit
            {
                ["odeme_turu"] = "havale_eft", ["tutar"] = 600000, ["hesap"] = "banka_1"
            }));
            // (600.000 − 500.000) / 1,20 = 83.333,33; ortak %60 → kâr payı 50.000
            decimal kar = app.Bul("satis", sid).Ondalik("net_kar");
            app.Dogrula(System.Math.Abs(kar - 83333.33m) < 0.01m, "Net kâr (600.000 − 500.000) / 1,20 = 83.333,33 olmalı, bulunan: " + kar.ToString(Inv));

            var ortakSatiri = app.Bul("arac_ortak", oId);
            // Profit share = 83,333.33 × 60% ≈ 50,000, which falls within the 0.01 tolerance.
            app.Dogrula(System.Math.Abs(ortakSatiri.Ondalik("kar_payi") - 50000m) < 0.01m,
                "%60 ortağın kâr payı 50.000 olmalı, bulunan: " + ortakSatiri.Metin("kar_payi"));
            // Expected balance is the 300,000 capital plus the 50,000 profit share.
            app.Dogrula(System.Math.Abs(ortakSatiri.Ondalik("bakiye") - 350000m) < 0.01m,
                "Ortak bakiyesi sermaye + kâr payı = 350.000 olmalı, bulunan: " + ortakSatiri.Metin("bakiye"));

            // ortak hesaplaşması: kalanı ödenir, satır kapanır
            decimal odendi = Gk.OrtakHesaplas(app, oId, "banka_1", Gk.Bugun());
            ortakSatiri = app.Bul("arac_ortak", oId);
            app.Dogrula(System.Math.Abs(odendi - 350000m) < 0.01m && ortakSatiri.Metin("hesaplasma_durumu") == "hesaplasildi"
                        && System.Math.Abs(ortakSatiri.Ondalik("bakiye")) < 0.01m, "Hesaplaşmada 350.000 ödenmeli, satır kapanmalı");
            // Sums the outflows recorded against this partner row to confirm that the settlement
            // produced a matching 350,000 payment movement.
            decimal odeme = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`cikis`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'ortak_odeme' AND `kaynak_id` = ?", oId);
            app.Dogrula(System.Math.Abs(odeme - 350000m) < 0.01m, "Hesaplaşma ödemesi kasadan / bankadan çıkmalı");
        });
    }
}
