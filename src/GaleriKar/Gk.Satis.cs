using System.Globalization;
using CY.Veri;

namespace GaleriKar;

// Satış: rejime göre KDV, net kâr, mevzuat kilitleri, tahsilat, senet, takas, kapora mahsubu, iptal.
public static partial class Gk
{
    // Satış KDV rejimleri (SatisRejim tablosunun kodları).
    private const string RejimOzel = "ozel_matrah";
    private const string RejimTam = "tam_bedel";
    private const string RejimTamIndirimli = "tam_bedel_indirimli";
    private const string RejimKonsinye = "konsinye_komisyon";

    // Satış kaydında değişince mevzuat kurallarının yeniden sorulduğu alanlar.
    private static readonly string[] KuralAlanlari = { "arac_id", "satis_tarihi", "teslim_km", "satis_bedeli", "satis_turu" };

    /// <summary>KDV hesabının sonucu: matrah, oran (%), KDV ve KDV hariç tutar.</summary>
    public sealed record KdvSonucu(decimal Matrah, decimal Oran, decimal Kdv, decimal KdvHaric);

    // ================================================================ rejim ve KDV

    /// <summary>Alış rejiminden satış rejimi: bireyselden → özel matrah; KDV'li faturalı → tam bedel genel oran;
    /// galeriden özel matrahlı → tam bedel indirimli oran; konsinye → komisyon üzerinden.</summary>
    public static string RejimSat(string alisRejimi) => alisRejimi switch
    {
        "kdvli_faturali" => RejimTam,
        "ozel_matrahli_galeriden" => RejimTamIndirimli,
        "konsinye" => RejimKonsinye,
        _ => RejimOzel,
    };

    /// <summary>
    /// A value that is already a SatisRejim key is kept as it is. Anything else is treated as a
    /// purchase regime and mapped through RejimSat. Null is looked up as "" and falls to the
    /// default arm of RejimSat, so it ends up as ozel_matrah.
    /// </summary>
    private static string SatisRejimKodu(string rejim) => SatisRejim.ContainsKey(rejim ?? "") ? rejim : RejimSat(rejim);

    /// <summary>Rejimin KDV oranı (%), sektör ayarlarından. Alış rejimi verilirse satış rejimine çevrilir.</summary>
    public static decimal RejimOrani(Uygulama app, string rejim, string sinif)
    {
        // An empty class reads the "ozel_matrah_orani_binek" setting.
        if (string.IsNullOrEmpty(sinif)) sinif = "binek";
        return SatisRejimKodu(rejim) switch
        {
            RejimOzel => AyarSayi(app, "ozel_matrah_orani_" + sinif, 20),
            RejimTamIndirimli => AyarSayi(app, "indirimli_kdv_orani", 1),
            _ => AyarSayi(app, "genel_kdv_orani", 20),
        };
    }

    /// <summary>
    /// Satışın KDV'si. Özel matrah: (satış − alış) / (1 + oran), zararına satışta matrah yok; tam bedel: satış / (1 + oran);
    /// konsinye: galerinin KDV dahil komisyonu üzerinden.
    /// </summary>
    public static KdvSonucu KdvHesapla(Uygulama app, string satisRejimi, string sinif, decimal satis, decimal alis, decimal komisyon)
    {
        decimal oran = RejimOrani(app, satisRejimi, sinif);
        decimal k = 1m + oran / 100m;
        if (satisRejimi == RejimOzel)
        {
            // Only the margin carries VAT. Example at 20%: sale 1,000,000 and purchase 880,000
            // give 120,000 / 1.2 = 100,000 matrah, 20,000 KDV and KdvHaric 980,000. A loss sale
            // has matrah 0 and KDV 0, so KdvHaric equals the sale price.
            decimal matrah = Yuvarla(System.Math.Max(0m, satis - alis) / k, 2);
            decimal kdv = Yuvarla(matrah * oran / 100m, 2);
            return new KdvSonucu(matrah, oran, kdv, satis - kdv);
        }
        if (satisRejimi == RejimKonsinye)
        {
            // The commission is VAT-inclusive, and KDV is taken as the remainder so matrah + KDV
            // equals the commission exactly. Example at 20%: 12,000 gives 10,000 + 2,000. KdvHaric
            // is the commission itself, not the sale price.
            decimal matrah = Yuvarla(komisyon / k, 2);
            return new KdvSonucu(matrah, oran, komisyon - matrah, matrah);
        }
        // Example at 20%: 1,200,000 gives 1,000,000 + 200,000. At 1%: 1,188,118.81 + 11,881.19.
        decimal haric = Yuvarla(satis / k, 2);
        return new KdvSonucu(haric, oran, satis - haric, haric);
    }

    // ================================================================ kâr hesabı

    /// <summary>
    /// Satışın rakamları: rejim, oran, matrah, KDV, KDV hariç satış, maliyet, stok günü, sermaye maliyeti, danışman primi,
    /// aracı komisyonu, satış sonrası masraf, net kâr ve kâr yüzdesi; konsinyede galeri geliri, komisyon KDV'si ve sahibine
    /// ödenecek. Net kâr = KDV hariç satış − maliyet − komisyon − prim − sermaye maliyeti − satış sonrası masraf.
    /// Araç kaydı arac_maliyet alanlarını taşır (Arac / AracBirlestir).
    /// </summary>
    public static Kayit SatisHesapla(Uygulama app, Kayit satis, Kayit a)
    {
        decimal bedel = satis.Ondalik("satis_bedeli");
        var kdv = AracKdv(app, a, bedel);
        string rejim = RejimSat(AracRejimi(a));
        bool konsinye = rejim == RejimKonsinye;

        decimal maliyet = a.Ondalik("toplam_maliyet");
        // Stock days run from alis_tarihi to the sale date, or today for drafts. Negative values
        // clamp to 0.
        int gun = System.Math.Max(0, GunFark(a["alis_tarihi"], satis.MetinVeyaNull("satis_tarihi") ?? Bugun()));
        decimal sermaye = Yuvarla(GunlukSermaye(app, maliyet) * gun, 2);
        decimal araci = satis.Ondalik("araci_komisyonu");
        decimal brut = kdv.KdvHaric - maliyet - araci;
        // The premium applies only with a consultant and a positive gross. Example: gross 50,000
        // at the default 10% gives 5,000.
        decimal prim = satis.Tam("danisman") != 0 && brut > 0m
            ? Yuvarla(brut * AyarSayi(app, "danisman_prim_orani", 10) / 100m, 2) : 0m;
        var (haric, ikdv) = Masraflar(app, a.Id, true);   // satış sonrası masraf, KDV'si indirilebiliyorsa KDV hariç
        decimal sonrasi = Yuvarla(haric + ikdv, 2);
        decimal net = Yuvarla(brut - prim - sermaye - sonrasi, 2);
        // With no recorded cost, as in consignment, the percentage is taken on KDV-exclusive
        // income. Example: net 20,000 on cost 800,000 gives 2.50.
        decimal taban = maliyet > 0m ? maliyet : kdv.KdvHaric;

        return new Kayit
        {
            ["kdv_rejimi"] = rejim,
            ["kdv_orani"] = kdv.Oran,
            ["ozel_matrah"] = kdv.Matrah,
            ["kdv_tutari"] = kdv.Kdv,
            ["satis_kdv_haric"] = kdv.KdvHaric,
            ["toplam_maliyet"] = maliyet,
            ["stok_gun"] = gun,
            ["sermaye_maliyeti"] = sermaye,
            ["danisman_primi"] = prim,
            ["araci_komisyonu"] = araci,
            ["satis_sonrasi_masraf"] = sonrasi,
            ["net_kar"] = net,
            ["kar_yuzde"] = taban > 0m ? Yuvarla(net / taban * 100m, 2) : 0m,
            ["galeri_geliri"] = konsinye ? kdv.KdvHaric + kdv.Kdv : null,
            ["komisyon_kdv"] = konsinye ? kdv.Kdv : null,
            ["sahibe_odenecek"] = konsinye ? bedel - kdv.KdvHaric - kdv.Kdv : null,
        };
    }

    /// <summary>Bir satışın rakamlarını yeniden yazar (satış sonrası masraf değişince) ve ortak paylarını yeniler.</summary>
    internal static void SatisYenile(Uygulama app, Kayit s)
    {
        long aracId = s.Tam("arac_id");
        var h = SatisHesapla(app, s, Arac(app, aracId));
        var alanlar = h.Keys.ToList();
        // Values stay in key order, and id goes last to fill the WHERE placeholder. Column names
        // come only from the keys SatisHesapla returns.
        var degerler = alanlar.Select(k => h[k] is decimal d ? (object)(double)d : h[k]).ToList();
        degerler.Add(s.Id);
        app.Db.Calistir("UPDATE `satis` SET " + string.Join(", ", alanlar.Select(k => "`" + k + "` = ?"))
                        + " WHERE `id` = ?", degerler.ToArray());
        // Runs after the UPDATE, so it works on the rewritten row.
        OrtakYenile(app, aracId);
    }

    // ================================================================ mevzuat

    // İlk tescilden (yoksa model yılından) satış tarihine aracın tamamlanmış yaşı.
    private static int AracYasi(Kayit arac, string tarih)
    {
        var t = TarihAl(tarih) ?? Saat.Bugun;
        var tescil = TarihAl(arac["ilk_tescil_tarihi"]);
        if (tescil is { } d)
        {
            // Completed years: tescil 2020-09-15 and sale 2024-03-01 give 4 − 1 = 3, since the
            // anniversary has not come yet.
            int y = t.Year - d.Year;
            if (t < d.AddYears(y)) y--;
            return System.Math.Max(0, y);
        }
        long model = arac.Tam("model_yili");
        // Model year counts calendar years only. With neither tescil nor model year the age is 0.
        return model > 0 ? System.Math.Max(0, t.Year - (int)model) : 0;
    }

    // Satış öncesi ekspertiz zorunluluğu ve yasal garanti: 8 yaş ve 160.000 km altındaki araçlar.
    private static bool GarantiYasi(int yas, long km) => yas < 8 && km < 160000;

    /// <summary>
    /// A teslim_km of 0 or less falls back to km_guncel.
    /// </summary>
    private static long TeslimKm(Kayit arac, Kayit satis) =>
        satis.Tam("teslim_km") > 0 ? satis.Tam("teslim_km") : arac.Tam("km_guncel");

    /// <summary>Satışın dayandığı satış öncesi ekspertiz raporu: satış tarihinde ya da öncesinde en son düzenlenen.</summary>
    public static Kayit SatisEkspertizi(Uygulama app, Kayit arac, Kayit satis)
    {
        if (arac == null || arac.Id == 0) return null;
        string tarih = satis?.MetinVeyaNull("satis_tarihi") ?? Bugun();
        // Reports dated after the sale are ignored. Same-day reports resolve to the latest id.
        return app.Db.Satir(
            "SELECT * FROM `ekspertiz` WHERE `arac_id` = ? AND `tur` = 'satis_oncesi' AND `rapor_tarihi` <= ? " +
            "ORDER BY `rapor_tarihi` DESC, `id` DESC LIMIT 1", arac.Id, tarih);
    }

    /// <summary>
    /// Satışın mevzuat kuralları: 6 ay / 6.000 km kısıtı, satış öncesi ekspertiz, ortaklık payları, rehin / haciz,
    /// muayene, konsinye sözleşmesi, asgari fiyat ve ilan yetkisi; yasal garanti bilgi olarak. Aracın tutmadığı veri
    /// (tarih yok, konsinye değil) kuralı engellemez.
    /// </summary>
    public static List<Kural> MevzuatKontrol(Uygulama app, Kayit arac, Kayit satis)
    {
        var liste = new List<Kural>();
        string tarih = satis.MetinVeyaNull("satis_tarihi") ?? Bugun();
        // An unreadable sale date is checked as of today.
        var gun = TarihAl(tarih) ?? Saat.Bugun;
        long km = TeslimKm(arac, satis);
        int yas = AracYasi(arac, tarih);
        string Km(long x) => Tr.SayiBicim(x, 0) + " km";

        // 6 ay / 6.000 km: ilk tescilden 6 ay dolmadan ve 6.000 km'ye ulaşmadan satış yapılamaz.
        var kisit = new Kural { Ad = "6 ay / 6.000 km kısıtı", Gecilemez = true };
        var tescil = TarihAl(arac["ilk_tescil_tarihi"]);
        // A missing tescil date leaves Durum at its default, so the restriction does not block.
        if (AyarTam(app, "kisit_aktif", 1) == 0)
        { kisit.Durum = "muaf"; kisit.Mesaj = "Kısıt ayarlarda kapalı."; }
        else if (tescil == null)
            kisit.Mesaj = "İlk tescil tarihi girilmemiş; kısıt denetlenemedi.";
        else if (tescil.Value.AddMonths(6) > gun && km < 6000)
        {
            // The sale is blocked only while both hold: under 6 months and under 6,000 km.
            // Reaching either one lifts the restriction.
            kisit.Durum = "kaldi";
            kisit.Mesaj = "İlk tescil " + Tr.TarihBicim(tescil.Value.ToString("yyyy-MM-dd", Inv)) + ", " + Km(km)
                          + ": 6 ay / 6.000 km kısıtı dolmadan araç satılamaz (en erken "
                          + Tr.TarihBicim(tescil.Value.AddMonths(6).ToString("yyyy-MM-dd", Inv)) + " ya da 6.000 km).";
        }
        else kisit.Mesaj = "İlk tescilden 6 ay ya da 6.000 km dolmuş.";
        liste.Add(kisit);

        // Satış öncesi ekspertiz: 8 yaş ve 160.000 km altında, satış tarihinde en çok 3 günlük rapor.
        var eks = new Kural { Ad = "Satış öncesi ekspertiz" };
        if (!GarantiYasi(yas, km))
        { eks.Durum = "muaf"; eks.Mesaj = yas + " yaşında, " + Km(km) + ": 8 yaş / 160.000 km üstü araçta rapor zorunlu değil."; }
        else
        {
            var rapor = SatisEkspertizi(app, arac, satis);
            // A missing report gets int.MaxValue only to fill fark. The query excludes reports
            // dated after the sale, so fark is never negative.
            int fark = rapor == null ? int.MaxValue : GunFark(rapor["rapor_tarihi"], tarih);
            // A report 3 days old still passes. At 4 days it fails.
            if (rapor == null)
            { eks.Durum = "kaldi"; eks.Mesaj = "Satış öncesi ekspertiz raporu yok: 8 yaş / 160.000 km altındaki araç raporsuz satılamaz."; }
            else if (fark > 3)
            {
                eks.Durum = "kaldi";
                eks.Mesaj = "Satış öncesi ekspertiz raporu " + Tr.TarihBicim(rapor["rapor_tarihi"]) + " tarihli, " + fark
                            + " gün önce: rapor en çok 3 gün geçerli; yeni rapor alın.";
            }
            else eks.Mesaj = "Rapor " + Tr.TarihBicim(rapor["rapor_tarihi"]) + " tarihli, geçerli.";
        }
        liste.Add(eks);

        // Ortaklık payları %100 olmadan satılamaz.
        long ortakSatir = app.Db.DegerTam("SELECT COUNT(*) FROM `arac_ortak` WHERE `arac_id` = ?", arac.Id);
        // Ownership marked ortak with no partner rows sums to 0 and fails.
        if (ortakSatir > 0 || arac.Metin("mulkiyet") == "ortak")
        {
            decimal pay = Yuvarla(app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`pay_yuzde`),0) FROM `arac_ortak` WHERE `arac_id` = ?", arac.Id), 2);
            // A tolerance of 0.01 lets rounded shares such as 33.33 × 3 count as 100.
            bool tam = System.Math.Abs(pay - 100m) <= 0.01m;
            liste.Add(new Kural
            {
                Ad = "Ortaklık payları", Gecilemez = true, Durum = tam ? "gecti" : "kaldi",
                Mesaj = tam ? "Ortaklık payları toplamı %100."
                    : "Ortaklık paylarının toplamı %" + Tr.SayiKisa(pay, 2) + "; satıştan önce %100 olmalı (galerinin payı da bir satırdır).",
            });
        }

        // Rehin / haciz kapanmadan devir yapılamaz.
        string rehin = arac.Metin("rehin_haciz");
        // Only rehinli and hacizli block. kapatildi and an empty value pass.
        bool rehinli = rehin is "rehinli" or "hacizli";
        liste.Add(new Kural
        {
            Ad = "Rehin / haciz", Gecilemez = true, Durum = rehinli ? "kaldi" : "gecti",
            Mesaj = rehinli ? "Araçta " + (rehin == "rehinli" ? "rehin" : "haciz") + " var: kapatılmadan satılamaz; kapatılınca araç kartında \"Kapatıldı\" seçin."
                : rehin == "kapatildi" ? "Rehin / haciz kapatıldı." : "Rehin / haciz kaydı yok.",
        });

        // Periyodik muayene: devir günü geçerli olmalı.
        var muayene = TarihAl(arac["muayene_bitis"]);
        // Inspection expiring on the sale day itself still passes. The rule is geçilebilir.
        liste.Add(muayene is { } mb && mb < gun
            ? new Kural { Ad = "Muayene", Durum = "kaldi", Mesaj = "Periyodik muayene " + Tr.TarihBicim(arac["muayene_bitis"]) + " tarihinde bitmiş: noter devrinden önce muayene yaptırın." }
            : new Kural { Ad = "Muayene", Mesaj = muayene == null ? "Muayene bitiş tarihi girilmemiş." : "Muayene " + Tr.TarihBicim(arac["muayene_bitis"]) + " tarihine kadar geçerli." });

        // Konsinye: sahibinin asgari fiyatı, sözleşme ve ilan yetkisi süresi.
        if (arac.Metin("mulkiyet") == "konsinye")
        {
            decimal asgari = arac.Ondalik("asgari_satis_fiyati");
            decimal bedel = satis.Ondalik("satis_bedeli");
            // With no asgari fiyat (0) there is no check. A price below it gives "kaldi" without
            // Gecilemez, so an administrator's gerekçe passes it.
            liste.Add(asgari > 0m && bedel < asgari
                ? new Kural { Ad = "Konsinye asgari fiyat", Durum = "kaldi", Mesaj = "Satış bedeli " + Tr.ParaBicim(bedel, "₺") + ", araç sahibinin asgari fiyatı " + Tr.ParaBicim(asgari, "₺") + " altında: sahibinin yazılı onayı gerekir." }
                : new Kural { Ad = "Konsinye asgari fiyat", Mesaj = asgari > 0m ? "Asgari fiyat " + Tr.ParaBicim(asgari, "₺") + "." : "Asgari fiyat girilmemiş." });
            liste.Add(SureKurali("Konsinye sözleşmesi", arac["konsinye_bitis"], gun, "Konsinye sözleşmesi"));
            liste.Add(SureKurali("İlan yetkisi (EİDS)", arac["eids_yetki_bitis"], gun, "EİDS ilan yetkisi"));
        }

        // Yasal garanti (bilgi): 8 yaş / 160.000 km altı, galeriye toptan satış dışında.
        long garantiAy = AyarTam(app, "garanti_ay", 3), garantiKm = AyarTam(app, "garanti_km", 5000);
        liste.Add(new Kural
        {
            Ad = "Yasal garanti", Durum = "bilgi",
            Mesaj = satis.Metin("satis_turu") == "galeriye_toptan" ? "Galeriye toptan satışta yasal garanti verilmez."
                : GarantiYasi(yas, km) ? garantiAy + " ay / " + Tr.SayiBicim(garantiKm, 0) + " km garanti verilir (hangisi önce dolarsa)."
                : "Araç " + yas + " yaşında, " + Km(km) + ": yasal garanti kapsamı dışında.",
        });
        return liste;
    }

    // Bitiş tarihli konsinye kuralı: geçmişse engel, 7 gün içinde bitiyorsa bilgi.
    private static Kural SureKurali(string ad, object bitis, DateTime gun, string ne)
    {
        var b = TarihAl(bitis);
        if (b == null) return new Kural { Ad = ad, Mesaj = ne + " bitiş tarihi girilmemiş." };
        // kalan 0 means the contract ends on the sale day. It is still valid and shown as bilgi.
        int kalan = (b.Value - gun).Days;
        if (kalan < 0) return new Kural { Ad = ad, Durum = "kaldi", Mesaj = ne + " " + Tr.TarihBicim(bitis) + " tarihinde bitmiş: yenilenmeden satılamaz." };
        return new Kural { Ad = ad, Durum = kalan <= 7 ? "bilgi" : "gecti", Mesaj = ne + " " + Tr.TarihBicim(bitis) + " tarihine kadar geçerli" + (kalan <= 7 ? " (" + kalan + " gün kaldı)." : ".") };
    }

    // ================================================================ satış kaydı

    /// <summary>Aracın kesinleşmiş (ödeme bekleyen ya da tamamlanan) son satışı; yoksa null.</summary>
    public static Kayit KesinSatis(Uygulama app, long aracId) =>
        aracId == 0 ? null : app.Listele("satis", new Kosul { ["arac_id"] = aracId, ["durum"] = Kesin },
            orderBy: "satis_tarihi DESC, id DESC", limit: 1).FirstOrDefault();

    /// <summary>
    /// Satış kaydı öncesi: kesin satışta mevzuat kilidi (geçilebilir kuralı yalnız yönetici gerekçe yazarak geçer; taslak
    /// kilitlenmez), rakamlar, ödenen / kalan ve durum (kalemler bedeli karşılamadıkça "ödeme bekliyor"), araç yaşı,
    /// ekspertiz muafiyeti, yasal garanti ve fatura durumu.
    /// </summary>
    public static void SatisOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        kalemler ??= new List<Kayit>();
        string durum = s.MetinVeyaNull("durum") ?? "taslak";
        s["durum"] = durum;
        string eskiDurum = eski?.Metin("durum") ?? "";
        // Once a sale is iptal, only saving it again as iptal passes.
        if (eskiDurum == "iptal")
        {
            app.Dogrula(durum == "iptal", "İptal edilmiş satış yeniden açılamaz; yeni satış kaydı açın.");
            return;
        }
        // An existing record moving to iptal skips all recalculation, so its figures are frozen as
        // they were.
        if (durum == "iptal" && eski != null) return;   // geri alma SatisSonra'da; rakamlar olduğu gibi kalır

        long aracId = s.Tam("arac_id");
        // eski is read only when eskiDurum is a kesin state, which needs eski to be non-null.
        app.Dogrula(!Kesin.Contains(eskiDurum) || eski.Tam("arac_id") == aracId,
            "Kesinleşmiş satışın aracı değiştirilemez; satışı iptal edip yeni kayıt açın.");
        var arac = Arac(app, aracId);
        app.Dogrula(arac != null, "Araç bulunamadı.");
        // Filling teslim_km here lets the rules, the age checks and the warranty km all use the
        // same figure.
        if (s.Tam("teslim_km") <= 0 && arac.Tam("km_guncel") > 0) s["teslim_km"] = arac.Tam("km_guncel");

        decimal bedel = s.Ondalik("satis_bedeli");
        decimal odenen = Yuvarla(kalemler.Sum(k => k.Ondalik("tutar")), 2);
        s["odenen"] = odenen;
        // Overpayment clamps kalan at 0.
        s["kalan"] = System.Math.Max(0m, Yuvarla(bedel - odenen, 2));
        if (kalemler.Any(k => k.Metin("odeme_turu") == "noter_guvenli_odeme"))
            s["guvenli_odeme"] = 1;

        if (Kesin.Contains(durum))
        {
            app.Dogrula(bedel > 0m, "Satış bedelini girin.");
            // The requested kesin state is replaced by one derived from payment. The 0.009
            // tolerance absorbs sub-kuruş rounding.
            durum = s.Ondalik("kalan") > 0.009m ? "odeme_bekliyor" : "tamamlandi";
            s["durum"] = durum;
            var diger = KesinSatis(app, aracId);
            app.Dogrula(diger == null || diger.Id == s.Id, "Bu araç zaten satıldı: " + diger?.Metin("satis_no") + ".");
            // diger is non-null only when it is this same sale, which is already kesin and whose
            // car is already sold. So the car-state check applies only on the first kesinleşme.
            app.Dogrula(diger != null || Satilabilir.Contains(arac.Metin("durum")),
                "Araç satışa uygun değil (durum: " + Ad(AracDurum, arac["durum"]) + ").");
            // Rules are asked again only when the sale first becomes kesin or when one of
            // KuralAlanlari changed. Other edits to a kesin sale are not locked by rules that
            // later turn "kaldi".
            bool sor = !Kesin.Contains(eskiDurum) || KuralAlanlari.Any(a => Degisti(s[a], eski[a]));
            if (sor) KuralKilidi(app, arac, s);
            KalemDenetle(app, s, kalemler, aracId);
            if (Cevir.Bos(s["fatura_durumu"])) s["fatura_durumu"] = "kesilecek";
        }

        // This also runs for taslak, so drafts show their figures.
        foreach (var kv in SatisHesapla(app, s, arac)) s[kv.Key] = kv.Value;

        string tarih = s.Metin("satis_tarihi");
        long km = TeslimKm(arac, s);
        int yas = AracYasi(arac, tarih);
        s["arac_yasi"] = yas;
        // ekspertiz_muaf is the inverse of GarantiYasi. Wholesale to a gallery affects only the
        // warranty.
        s["ekspertiz_muaf"] = GarantiYasi(yas, km) ? 0 : 1;
        bool garanti = GarantiYasi(yas, km) && s.Metin("satis_turu") != "galeriye_toptan";
        s["garanti_kapsaminda"] = garanti ? 1 : 0;
        s["garanti_bitis_tarihi"] = garanti
            ? AyEkle(s.MetinVeyaNull("teslim_tarihi") ?? tarih, (int)AyarTam(app, "garanti_ay", 3)) : null;
        s["garanti_bitis_km"] = garanti ? km + AyarTam(app, "garanti_km", 5000) : null;
    }

    // İki alan değeri farklı mı (920000 ile 920000.0 aynı sayılır).
    private static bool Degisti(object a, object b)
    {
        // Text is compared first. If the texts differ, both are parsed with invariant culture and
        // equal numbers count as unchanged. Non-numeric text that differs counts as changed.
        string x = Cevir.Metin(a), y = Cevir.Metin(b);
        if (x == y) return false;
        return !(decimal.TryParse(x, NumberStyles.Number, Inv, out var dx)
                 && decimal.TryParse(y, NumberStyles.Number, Inv, out var dy) && dx == dy);
    }

    // Kaldı durumundaki kurallar: geçilemez olan her zaman, geçilebilir olan yönetici gerekçesi yoksa satışı durdurur.
    private static void KuralKilidi(Uygulama app, Kayit arac, Kayit s)
    {
        var kalan = MevzuatKontrol(app, arac, s).Where(k => k.Durum == "kaldi").ToList();
        if (kalan.Count == 0) return;
        string Mesaj(IEnumerable<Kural> l) => string.Join(" ", l.Select(k => k.Ad + ": " + k.Mesaj));
        var gecilemez = kalan.Where(k => k.Gecilemez).ToList();
        // An ungeçilebilir rule stops the sale even for an administrator.
        if (gecilemez.Count > 0) throw new Hata(Mesaj(gecilemez));
        // A geçilebilir rule passes only when an administrator saves with a non-empty gerekçe. The
        // messages list every failing rule.
        if (app.Kimlik.Yonetici && !Cevir.Bos(s["kural_gecis_gerekcesi"])) return;
        throw new Hata(Mesaj(kalan) + " Bu kuralı yalnız yönetici, satış kaydına gerekçe yazarak geçebilir.");
    }

    // Takas ve kapora mahsubu kalemlerinin dayandığı bilgiler.
    private static void KalemDenetle(Uygulama app, Kayit s, List<Kayit> kalemler, long aracId)
    {
        if (kalemler.Any(k => k.Metin("odeme_turu") == "takas"))
            app.Dogrula(!Cevir.Bos(s["takas_plaka"]), "Takas kalemi için takas aracının plakasını yazın.");
        decimal mahsup = kalemler.Where(k => k.Metin("odeme_turu") == "kapora_mahsup").Sum(k => k.Ondalik("tutar"));
        if (mahsup <= 0m) return;
        // An explicit kapora_id wins. Otherwise the first active kapora of this car is used.
        var kapora = s.Tam("kapora_id") != 0 ? app.Bul("kapora", s.Tam("kapora_id"))
            : app.Listele("kapora", new Kosul { ["arac_id"] = aracId, ["durum"] = "aktif" }, limit: 1).FirstOrDefault();
        app.Dogrula(kapora != null && kapora.Tam("arac_id") == aracId, "Kapora mahsubu için bu araca alınmış kaporayı seçin.");
        bool baskaSatista = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `satis` WHERE `kapora_id` = ? AND `id` <> ? AND `durum` <> 'iptal'", kapora.Id, s.Id) > 0;
        // A kapora already in satisa_mahsup is accepted only when no other non-cancelled sale
        // holds it, which is the case when this sale is saved again.
        app.Dogrula(kapora.Metin("durum") == "aktif" || (kapora.Metin("durum") == "satisa_mahsup" && !baskaSatista),
            "Kapora mahsup edilemez (durum: " + app.Goster("kapora", "durum", kapora["durum"]) + ").");
        // The mahsup kalemleri are totalled, and the total may not exceed the kapora amount.
        app.Dogrula(mahsup <= kapora.Ondalik("tutar") + 0.009m, "Kapora mahsubu kapora tutarını (" + Tr.ParaBicim(kapora["tutar"], "₺") + ") aşamaz.");
        // The chosen kapora is stored so SatisUygula and SatisGeriAl act on the same one.
        s["kapora_id"] = kapora.Id;
    }

    /// <summary>
    /// Satış kaydı sonrası: kesin satışta araç "satıldı", nakit benzeri kalemler kasaya / bankaya, senet planı, takas aracı,
    /// kapora mahsubu ve ortak payları; güncellemede yeniden yazılır, çoğalmaz. Kesinken iptal ya da taslağa dönen satış
    /// bunları geri alır.
    /// </summary>
    public static void SatisSonra(Kayit s, Kayit eski, Uygulama app)
    {
        string durum = s.Metin("durum");
        if (Kesin.Contains(durum)) SatisUygula(app, s, app.Kalemler("satis", s.Id));
        else if (eski != null && Kesin.Contains(eski.Metin("durum"))) SatisGeriAl(app, s);
    }

    private static void SatisUygula(Uygulama app, Kayit s, List<Kayit> kalemler)
    {
        long id = s.Id, aracId = s.Tam("arac_id");
        var sessiz = KaydetSecenek.SessizSecenek;
        var arac = app.Bul("arac", aracId);
        var aracDegisim = new Kayit();
        if (arac.Metin("durum") != "satildi") aracDegisim["durum"] = "satildi";
        // km_guncel only ever increases.
        if (s.Tam("teslim_km") > arac.Tam("km_guncel")) aracDegisim["km_guncel"] = s.Tam("teslim_km");
        if (aracDegisim.Count > 0) app.Kaydet("arac", aracDegisim, aracId, null, sessiz);

        string ad = "Satış " + s.Metin("satis_no") + " · " + app.GorunumAdi("arac", aracId);
        string tarih = s.Metin("satis_tarihi");

        // Tahsilat: nakit benzeri kalemler kasaya / bankaya girer.
        KasaSil(app, "satis_tahsilat", id);
        // The rows were just deleted, so each save rewrites every tahsilat from the current
        // kalemler instead of adding to them. A kalem without its own date uses the sale date.
        foreach (var k in kalemler.Where(k => KasayaGirer(k.Metin("odeme_turu"))))
            KasaYaz(app, "satis_tahsilat", id, KalemHesabi(k), k.Ondalik("tutar"), k.MetinVeyaNull("tarih") ?? tarih,
                ad + " · " + Ad(SatisOdeme, k["odeme_turu"]));

        SenetPlani(app, s, kalemler);
        TakasAraci(app, s, kalemler);

        // Kapora mahsubu: bağlı kapora satışa mahsup edilir.
        long kaporaId = s.Tam("kapora_id");
        bool mahsup = kalemler.Any(k => k.Metin("odeme_turu") == "kapora_mahsup");
        var kapora = kaporaId != 0 ? app.Bul("kapora", kaporaId) : null;
        // Kapora status follows the presence of a mahsup kalem in both directions.
        if (kapora != null && mahsup && kapora.Metin("durum") == "aktif")
            app.Kaydet("kapora", new Kayit { ["durum"] = "satisa_mahsup" }, kaporaId, null, sessiz);
        else if (kapora != null && !mahsup && kapora.Metin("durum") == "satisa_mahsup")
            app.Kaydet("kapora", new Kayit { ["durum"] = "aktif" }, kaporaId, null, sessiz);

        OrtakYenile(app, aracId);
    }

    // Senet kalemleri → taksitler: toplam = tutar × (1 + aylık vade farkı × taksit sayısı), aylık vadeler, borçlu alıcı.
    // Plan değişmediyse dokunulmaz; değiştiyse tahsil edilmemiş plan yeniden yazılır.
    private static void SenetPlani(Uygulama app, Kayit s, List<Kayit> kalemler)
    {
        long id = s.Id;
        var plan = new List<(string Vade, decimal Tutar)>();
        // Several senet kalemleri are concatenated in kalem order, and sira_no runs on across
        // them.
        foreach (var k in kalemler.Where(k => k.Metin("odeme_turu") == "senet" && k.Ondalik("tutar") > 0m))
        {
            // A taksit_sayisi of zero or less counts as one instalment.
            int n = (int)System.Math.Max(1, k.Tam("taksit_sayisi"));
            // The first due date defaults to one month after the sale date.
            string ilk = Alan.TarihCoz(k.Metin("ilk_vade")) ?? AyEkle(s.Metin("satis_tarihi"), 1);
            // The vade farkı is simple, not compounded. Example: 100,000 at 2% a month over 6
            // instalments is 112,000 in total and 18,666.67 per instalment. The last one is
            // 112,000 − 5 × 18,666.67 = 18,666.65, so the plan always sums to the total.
            decimal toplam = Yuvarla(k.Ondalik("tutar") * (1m + k.Ondalik("aylik_vade_farki") / 100m * n), 2);
            decimal taksit = Yuvarla(toplam / n, 2);
            for (int i = 0; i < n; i++)
                plan.Add((AyEkle(ilk, i), i == n - 1 ? toplam - taksit * (n - 1) : taksit));
        }
        var mevcut = app.Listele("senet_taksit", new Kosul { ["satis_id"] = id }, orderBy: "sira_no ASC, id ASC");
        // Existing rows are compared in sira_no order against the new plan, date for date and
        // amount within half a kuruş.
        bool ayni = mevcut.Count == plan.Count && mevcut.Zip(plan).All(x =>
            x.First.Metin("vade_tarihi") == x.Second.Vade && System.Math.Abs(x.First.Ondalik("tutar") - x.Second.Tutar) < 0.005m);
        if (ayni)
        {
            // An unchanged plan only follows a change of buyer, so collected amounts stay
            // untouched.
            app.Db.Calistir("UPDATE `senet_taksit` SET `borclu_id` = ? WHERE `satis_id` = ?", s.Tam("alici_id"), id);
            return;
        }
        // The plan is rewritten only when no instalment has a collection.
        app.Dogrula(mevcut.All(n => n.Ondalik("odenen") <= 0.009m),
            "Tahsilatı yapılmış senetler var: senet planı değiştirilemez. Önce tahsilatları geri alın.");
        foreach (var n in mevcut) app.Sil("senet_taksit", n.Id);
        for (int i = 0; i < plan.Count; i++)
            app.Kaydet("senet_taksit", new Kayit
            {
                ["satis_id"] = id, ["borclu_id"] = s.Tam("alici_id"), ["sira_no"] = i + 1,
                ["vade_tarihi"] = plan[i].Vade, ["tutar"] = plan[i].Tutar, ["odenen"] = 0,
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    // Takas kalemi → yeni araç kartı ve takas türünde alış kaydı (alış aracı "Hazırlıkta"ya alır; bedeli satıştan mahsup,
    // kasaya dokunmaz).
    private static void TakasAraci(Uygulama app, Kayit s, List<Kayit> kalemler)
    {
        var sessiz = KaydetSecenek.SessizSecenek;
        decimal takas = kalemler.Where(k => k.Metin("odeme_turu") == "takas").Sum(k => k.Ondalik("tutar"));
        long takasId = s.Tam("takas_arac_id");
        var mevcut = takasId != 0 ? app.Bul("arac", takasId) : null;
        // If the takas kalem is gone, a car created on an earlier save is returned to its owner.
        if (takas <= 0m)
        {
            if (mevcut != null) TakasIade(app, mevcut);
            return;
        }
        string tarih = s.Metin("satis_tarihi");
        if (mevcut != null)
        {
            // Güncellemede bedel izlenir; taslağa dönüp yeniden kesinleşen satışta iade edilen araç geri gelir.
            var alis = app.Listele("arac_alis", new Kosul { ["arac_id"] = takasId, ["alis_turu"] = "takas" }, limit: 1).FirstOrDefault();
            // The purchase is rewritten when the amount changed or when it had been cancelled by
            // TakasIade.
            if (alis != null && (System.Math.Abs(alis.Ondalik("alis_bedeli") - takas) > 0.009m || alis.Metin("durum") == "iptal"))
                app.Kaydet("arac_alis", new Kayit { ["alis_bedeli"] = takas, ["durum"] = "tamamlandi" }, alis.Id, null, sessiz);
            if (mevcut.Metin("durum") == "sahibine_iade")
                app.Kaydet("arac", new Kayit { ["durum"] = "hazirlikta" }, takasId, null, sessiz);
            return;
        }
        takasId = app.Kaydet("arac", new Kayit
        {
            ["plaka"] = s.Metin("takas_plaka"), ["marka"] = s.MetinVeyaNull("takas_marka") ?? "—",
            ["model"] = s.MetinVeyaNull("takas_model") ?? "—", ["model_yili"] = s["takas_model_yili"],
            ["km_alis"] = s["takas_km"], ["arac_sinifi"] = "binek", ["mulkiyet"] = "galeri",
            ["durum"] = "alim_asamasinda", ["alis_tarihi"] = tarih,
        }, null, null, sessiz);
        app.Kaydet("arac_alis", new Kayit
        {
            ["arac_id"] = takasId, ["satici_id"] = s["alici_id"], ["alis_tarihi"] = tarih, ["alis_turu"] = "takas",
            ["kdv_rejimi"] = "kdvsiz_bireysel", ["alis_bedeli"] = takas, ["fatura_kdv"] = 0, ["noter_ucreti"] = 0,
            ["durum"] = "tamamlandi",
        }, null, null, sessiz);   // ödeme kalemi yok: bedel satışın takas tahsilatına mahsup (AlisOnce ödenmiş sayar)
        // Storing the id on the row and in s lets the next save find the car as mevcut instead of
        // creating a second one.
        app.Db.Calistir("UPDATE `satis` SET `takas_arac_id` = ? WHERE `id` = ?", takasId, s.Id);
        s["takas_arac_id"] = takasId;
    }

    // Satış geri alınınca takas aracı sahibine döner, takas alışı iptal olur; satılmışsa önce onun satışı iptal edilmeli.
    private static void TakasIade(Uygulama app, Kayit takas)
    {
        // Calling this again on a returned car does nothing.
        if (takas.Metin("durum") == "sahibine_iade") return;
        // A takas car that is sold, or has a kesin sale, cannot be returned.
        app.Dogrula(takas.Metin("durum") != "satildi" && KesinSatis(app, takas.Id) == null,
            "Takas aracı " + app.GorunumAdi("arac", takas) + " satılmış: önce onun satışını iptal edin.");
        app.Kaydet("arac", new Kayit { ["durum"] = "sahibine_iade" }, takas.Id, null, KaydetSecenek.SessizSecenek);
        foreach (var alis in app.Listele("arac_alis", new Kosul { ["arac_id"] = takas.Id, ["alis_turu"] = "takas", ["durum !="] = "iptal" }))
            app.Kaydet("arac_alis", new Kayit { ["durum"] = "iptal" }, alis.Id, null, KaydetSecenek.SessizSecenek);
    }

    // İptal (ya da taslağa dönüş): tahsilat satırları, tahsil edilmemiş senetler silinir; takas aracı sahibine iade,
    // araç yeniden satışta, bağlı kapora yeniden aktif (araç kaporalı).
    private static void SatisGeriAl(Uygulama app, Kayit s)
    {
        long id = s.Id, aracId = s.Tam("arac_id");
        var sessiz = KaydetSecenek.SessizSecenek;
        KasaSil(app, "satis_tahsilat", id);
        foreach (var n in app.Listele("senet_taksit", new Kosul { ["satis_id"] = id }))
            if (n.Ondalik("odenen") <= 0.009m) app.Sil("senet_taksit", n.Id);
        var takas = s.Tam("takas_arac_id") != 0 ? app.Bul("arac", s.Tam("takas_arac_id")) : null;
        if (takas != null) TakasIade(app, takas);
        var arac = app.Bul("arac", aracId);
        // The car goes back to satista only when no other kesin sale remains.
        if (arac != null && arac.Metin("durum") == "satildi" && KesinSatis(app, aracId) == null)
            app.Kaydet("arac", new Kayit { ["durum"] = "satista" }, aracId, null, sessiz);
        var kapora = s.Tam("kapora_id") != 0 ? app.Bul("kapora", s.Tam("kapora_id")) : null;
        if (kapora != null && kapora.Metin("durum") == "satisa_mahsup")
            app.Kaydet("kapora", new Kayit { ["durum"] = "aktif" }, kapora.Id, null, sessiz);
        // This runs after the kapora is set back to aktif.
        KaporaAracDurumu(app, aracId);
        OrtakYenile(app, aracId);
    }

    /// <summary>Yalnız taslak ya da iptal edilmiş satış silinir; tahsil edilmiş senedi kalan satış silinmez.</summary>
    public static void SatisSil(Kayit s, Uygulama app)
    {
        app.Dogrula(s.Metin("durum") is "taslak" or "iptal",
            "Kesinleşmiş satış silinmez; önce durumunu \"İptal\" yapın.");
        // Any instalment row blocks deletion. Uncollected ones are removed when a sale is
        // reverted, so for iptal only collected ones remain here.
        app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `senet_taksit` WHERE `satis_id` = ?", s.Id) == 0,
            "Bu satışın tahsilatı yapılmış senetleri var; satış silinemez.");
    }

    /// <summary>Carinin açık alacağı: ödenmemiş senetler + ödemesi eksik kesin satışların kalanı.</summary>
    public static decimal CariAlacak(Uygulama app, long cariId)
    {
        // Senet kalemleri already count in the sale's odenen, so the sale's kalan excludes them.
        // Senet debt enters only through senet_taksit.
        decimal senet = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`kalan`),0) FROM `senet_taksit` WHERE `borclu_id` = ? AND `kalan` > 0", cariId);
        decimal satis = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`kalan`),0) FROM `satis` WHERE `alici_id` = ? AND `durum` = 'odeme_bekliyor'", cariId);
        return Yuvarla(senet + satis, 2);
    }

    // ================================================================ senet tahsilatı

    /// <summary>Senet kaydı öncesi: tahsil edilen, kalan ve durum (kalmayınca "ödendi").</summary>
    public static void SenetOnce(Kayit n, Kayit eski, Uygulama app)
    {
        decimal odenen = n.Ondalik("odenen");
        decimal kalan = System.Math.Max(0m, Yuvarla(n.Ondalik("tutar") - odenen, 2));
        n["kalan"] = kalan;
        // Today's date is set only when odenen rose and no new date was typed.
        if (odenen > (eski?.Ondalik("odenen") ?? 0m)
            && (Cevir.Bos(n["son_odeme_tarihi"]) || n.Metin("son_odeme_tarihi") == eski?.Metin("son_odeme_tarihi"))) n["son_odeme_tarihi"] = Bugun();
        string durum = n.Metin("durum");
        // Any status becomes odendi once nothing is left. Statuses outside the list are kept while
        // a balance remains.
        if (kalan <= 0.009m) n["durum"] = "odendi";
        else if (durum is "" or "acik" or "kismi" or "odendi") n["durum"] = odenen > 0m ? "kismi" : "acik";
    }

    /// <summary>Senet tahsilatı kasaya / bankaya "senet_tahsilat" olarak girer; değişen tahsilat farkı kadar yazılır.</summary>
    public static void SenetSonra(Kayit n, Kayit eski, Uygulama app)
    {
        decimal yazili = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`giris`) - SUM(`cikis`),0) FROM `kasa_hareket` WHERE `kaynak_tur` = 'senet_tahsilat' AND `kaynak_id` = ?", n.Id);
        // Only the difference is written. Example: odenen 30,000 with 20,000 already booked writes
        // 10,000. A reduction gives a negative amount.
        KasaYaz(app, "senet_tahsilat", n.Id, n.Metin("odeme_hesap"), Yuvarla(n.Ondalik("odenen") - yazili, 2), n.MetinVeyaNull("son_odeme_tarihi"),
            "Senet tahsilatı " + n.Metin("senet_no") + " · " + app.GorunumAdi("cari", n.Tam("borclu_id")));
    }

    /// <summary>Tahsilatı yapılmış senet silinmez.</summary>
    public static void SenetSilOnce(Kayit n, Uygulama app)
    {
        app.Dogrula(n.Ondalik("odenen") <= 0.009m, "Tahsilatı yapılmış senet silinemez.");
        // Booked kasa rows go with the senet.
        KasaSil(app, "senet_tahsilat", n.Id);
    }
}
