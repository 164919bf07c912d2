using System.Globalization;
using CY.Veri;

namespace GaleriKar;

/// <summary>
/// Galeri kuralları: seçim tabloları, yardımcılar, araç maliyet zinciri (alış, masraf,
/// ekspertiz) ve kasa/banka hareketleri. Satış (Gk.Satis.cs), ortaklar (Gk.Ortak.cs) ve
/// teklif/kapora (Gk.Teklif.cs) aynı sınıfın diğer parçalarıdır.
/// </summary>
public static partial class Gk
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ==================================================================== tablolar

    /// <summary>Stokta sayılan araç durumları.</summary>
    public static readonly string[] Stokta = { "alim_asamasinda", "hazirlikta", "satista", "kaporali" };

    /// <summary>Satışa konu olabilen durumlar (alım aşamasındaki kartın satışı yok).</summary>
    public static readonly string[] Satilabilir = { "hazirlikta", "satista", "kaporali" };

    /// <summary>Gerçekleşmiş satış durumları.</summary>
    public static readonly string[] Kesin = { "odeme_bekliyor", "tamamlandi" };

    /// <summary>Açık (takipteki) talep durumları.</summary>
    public static readonly string[] AcikTalep = { "yeni", "arandi", "beklemede" };

    public static readonly Dictionary<string, string> AracDurum = new()
    {
        ["alim_asamasinda"] = "Alım aşamasında",
        ["hazirlikta"] = "Hazırlıkta",
        ["satista"] = "Satışta",
        ["kaporali"] = "Kaporalı",
        ["satildi"] = "Satıldı",
        ["sahibine_iade"] = "Sahibine iade",
    };

    /// <summary>Alışın KDV rejimi.</summary>
    public static readonly Dictionary<string, string> AlisRejim = new()
    {
        ["kdvsiz_bireysel"] = "KDV'siz (bireyselden)",
        ["kdvli_faturali"] = "KDV'li faturalı",
        ["ozel_matrahli_galeriden"] = "Özel matrahlı (galeriden)",
        ["konsinye"] = "Konsinye",
    };

    /// <summary>Satışın KDV rejimi (RejimSat alış rejiminden bunu seçer).</summary>
    public static readonly Dictionary<string, string> SatisRejim = new()
    {
        ["ozel_matrah"] = "Özel matrah",
        ["tam_bedel"] = "Tam bedel (genel oran)",
        ["tam_bedel_indirimli"] = "Tam bedel (indirimli oran)",
        ["konsinye_komisyon"] = "Konsinye (komisyon üzerinden)",
    };

    public static readonly Dictionary<string, string> Yakit = new()
    {
        ["benzin"] = "Benzin",
        ["dizel"] = "Dizel",
        ["lpg_benzin"] = "LPG + benzin",
        ["hibrit"] = "Hibrit",
        ["elektrik"] = "Elektrik",
    };

    public static readonly Dictionary<string, string> Vites = new()
    {
        ["manuel"] = "Manuel",
        ["otomatik"] = "Otomatik",
        ["yari_otomatik"] = "Yarı otomatik",
    };

    /// <summary>Araç sınıfı (özel matrah oranı ayarı sınıfa göre: ozel_matrah_orani_&lt;sinif&gt;).</summary>
    public static readonly Dictionary<string, string> Sinif = new()
    {
        ["binek"] = "Binek otomobil",
        ["arazi_suv"] = "Arazi taşıtı / SUV",
        ["hafif_ticari"] = "Hafif ticari",
    };

    /// <summary>Para hesapları: kasa ve bankalar.</summary>
    public static readonly Dictionary<string, string> Hesaplar = new()
    {
        ["kasa"] = "Kasa",
        ["banka_1"] = "Banka 1",
        ["banka_2"] = "Banka 2",
    };

    /// <summary>Müşterinin geldiği kanal.</summary>
    public static readonly Dictionary<string, string> KaynakSecenek = new()
    {
        ["sahibinden"] = "sahibinden.com",
        ["arabam"] = "arabam.com",
        ["instagram"] = "Instagram",
        ["web_sitesi"] = "Web sitesi",
        ["telefon"] = "Telefon",
        ["vitrin"] = "Vitrin (galeriye gelen)",
        ["referans"] = "Referans",
    };

    /// <summary>Satış tahsilatının ödeme türleri.</summary>
    public static readonly Dictionary<string, string> SatisOdeme = new()
    {
        ["nakit"] = "Nakit",
        ["havale_eft"] = "Havale / EFT",
        ["kredi_karti"] = "Kredi kartı",
        ["banka_kredisi"] = "Banka kredisi",
        ["noter_guvenli_odeme"] = "Noter güvenli ödeme",
        ["senet"] = "Senet",
        ["takas"] = "Takas",
        ["kapora_mahsup"] = "Kapora mahsubu",
    };

    public static readonly string[] Markalar =
    {
        "Renault", "Fiat", "Volkswagen", "Toyota", "Ford", "Hyundai", "Opel", "Peugeot", "Dacia", "Honda",
        "Citroën", "Skoda", "BMW", "Mercedes-Benz", "Audi", "Nissan", "Kia", "Seat", "Volvo", "Togg",
    };

    /// <summary>Stok yaş dilimleri (StokDilimi bunlardan birini döndürür).</summary>
    public static readonly string[] StokDilimleri = { "0–30 gün", "31–60 gün", "61–90 gün", "90+ gün" };

    /// <summary>Kaporta parça kodlarının adları.</summary>
    static readonly Dictionary<string, string> Parcalar = new()
    {
        ["kaput"] = "Kaput",
        ["tavan"] = "Tavan",
        ["bagaj"] = "Bagaj kapağı",
        ["on_tampon"] = "Ön tampon",
        ["arka_tampon"] = "Arka tampon",
        ["sol_on_camurluk"] = "Sol ön çamurluk",
        ["sag_on_camurluk"] = "Sağ ön çamurluk",
        ["sol_arka_camurluk"] = "Sol arka çamurluk",
        ["sag_arka_camurluk"] = "Sağ arka çamurluk",
        ["sol_on_kapi"] = "Sol ön kapı",
        ["sag_on_kapi"] = "Sağ ön kapı",
        ["sol_arka_kapi"] = "Sol arka kapı",
        ["sag_arka_kapi"] = "Sağ arka kapı",
    };

    // ==================================================================== yardımcılar

    /// <summary>Koddan tablo etiketi; bilinmeyen ya da boş kodda varsayılan.</summary>
    public static string Ad(Dictionary<string, string> tablo, object kod, string varsayilan = "—")
    {
        string k = Metin(kod);
        return k.Length > 0 && tablo.TryGetValue(k, out var ad) ? ad : varsayilan;
    }

    /// <summary>Herhangi bir değeri metne çevirir (null → "", sayılar değişmez kültürle).</summary>
    public static string Metin(object deger) => deger switch
    {
        null or DBNull => "",
        string s => s.Trim(),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString()?.Trim() ?? "",
    };

    /// <summary>Form metnini ya da ham değeri sayıya çevirir; çözülemezse 0.
    /// "1.250.000,50" (Türkçe) ve "1250000.50" (değişmez) biçimlerini kabul eder.</summary>
    public static decimal Sayi(object deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0m;
            case decimal m: return m;
            case bool b: return b ? 1m : 0m;
            case double or float or int or long or short or byte:
                return Convert.ToDecimal(deger, Inv);
        }
        string s = Metin(deger).Replace("₺", "").Replace("TL", "").Replace(" ", "").Replace("\u00a0", "");
        if (s.Length == 0) return 0m;
        int nokta = s.LastIndexOf('.'), virgul = s.LastIndexOf(',');
        if (virgul >= 0 && (nokta < 0 || virgul > nokta))
            s = s.Replace(".", "").Replace(',', '.');                       // Türkçe: 1.250,50
        else if (virgul >= 0)
            s = s.Replace(",", "");                                         // 1,250.50
        else if (s.Count(c => c == '.') > 1)
            s = s.Replace(".", "");                                         // 1.250.000
        return decimal.TryParse(s, NumberStyles.Number, Inv, out var x) ? x : 0m;
    }

    /// <summary>Ondalık yuvarlama (yarım yukarı).</summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Bugün, yyyy-MM-dd.</summary>
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    static DateTime? TarihAl(object tarih)
    {
        string t = Alan.TarihCoz(Metin(tarih));
        return t == null ? null : DateTime.ParseExact(t, "yyyy-MM-dd", Inv);
    }

    /// <summary>Tarihe gün ekler (yyyy-MM-dd); tarih boşsa bugünden.</summary>
    public static string GunEkle(object tarih, int gun)
        => (TarihAl(tarih) ?? Saat.Bugun.Date).AddDays(gun).ToString("yyyy-MM-dd", Inv);

    /// <summary>Tarihe ay ekler (yyyy-MM-dd); tarih boşsa bugünden.</summary>
    public static string AyEkle(object tarih, int ay)
        => (TarihAl(tarih) ?? Saat.Bugun.Date).AddMonths(ay).ToString("yyyy-MM-dd", Inv);

    /// <summary>a'dan b'ye gün sayısı (b sonra ise pozitif); biri boşsa 0.</summary>
    public static int GunFark(object a, object b)
    {
        var x = TarihAl(a);
        var y = TarihAl(b);
        return x.HasValue && y.HasValue ? (int)(y.Value - x.Value).TotalDays : 0;
    }

    /// <summary>Sektör ayarı (sektor_ + ad) tam sayı olarak.</summary>
    public static long AyarTam(Uygulama app, string ad, long varsayilan)
    {
        object v = app.SektorAyar(ad, varsayilan);
        return Cevir.Bos(v) ? varsayilan : (long)Math.Round(Sayi(v));
    }

    /// <summary>Sektör ayarı (sektor_ + ad) ondalık olarak.</summary>
    public static decimal AyarSayi(Uygulama app, string ad, decimal varsayilan)
    {
        object v = app.SektorAyar(ad, varsayilan);
        return Cevir.Bos(v) ? varsayilan : Sayi(v);
    }

    static IEnumerable<string> ParcaKodlari(object liste)
        => Metin(liste).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Virgüllü parça listesinin parça sayısı.</summary>
    public static int ParcaSayisi(object liste) => ParcaKodlari(liste).Count();

    /// <summary>Virgüllü parça listesinin Türkçe adları; boşsa "Yok".</summary>
    public static string ParcaAdlari(object liste)
    {
        var adlar = ParcaKodlari(liste).Select(k => Ad(Parcalar, k, k)).ToList();
        return adlar.Count == 0 ? "Yok" : string.Join(", ", adlar);
    }

    /// <summary>Alış tarihinden bugüne stok günü.</summary>
    public static int StokGun(Kayit k) => Math.Max(0, GunFark(k["alis_tarihi"], Bugun()));

    /// <summary>Stok gününe göre renk: stok_uyari_gun (60) altı yeşil, stok_kritik_gun (90) dahil sarı, üstü kırmızı.</summary>
    public static string StokRenk(Uygulama app, int gun)
    {
        if (gun < AyarTam(app, "stok_uyari_gun", 60)) return "yesil";
        return gun <= AyarTam(app, "stok_kritik_gun", 90) ? "sari" : "kirmizi";
    }

    public static string StokDilimi(int gun)
        => gun <= 30 ? StokDilimleri[0] : gun <= 60 ? StokDilimleri[1] : gun <= 90 ? StokDilimleri[2] : StokDilimleri[3];

    /// <summary>Bağlı sermayenin günlük maliyeti: maliyet × yıllık finansman oranı / 100 / 365.</summary>
    public static decimal GunlukSermaye(Uygulama app, decimal maliyet)
    {
        decimal oran = AyarSayi(app, "yillik_finansman_orani", 0);
        return maliyet <= 0 || oran <= 0 ? 0m : Yuvarla(maliyet * oran / 100m / 365m, 2);
    }

    /// <summary>Maliyet, kâr ve hesaplaşma yetkisi: muhasebe ya da yönetici.</summary>
    public static bool Yetkili(Uygulama app) => app.Kimlik.RolIzinli(new[] { "muhasebe" });

    /// <summary>Kullanıcı araç maliyetlerini (arac_maliyet) okuyabilir mi.</summary>
    public static bool MaliyetGorur(Uygulama app) => app.Kimlik.Izin("arac_maliyet", "oku");

    // ==================================================================== kasa / banka

    /// <summary>Kasaya / bankaya para hareketi yaratan ödeme türleri (çek, senet, takas,
    /// kapora mahsubu vadesinde ya da başka kayıtla işler).</summary>
    internal static bool KasayaGirer(string odemeTuru) => odemeTuru is "nakit" or "havale_eft" or "kredi_karti"
        or "banka_kredisi" or "noter_guvenli_odeme" or "rehin_kapatma";

    /// <summary>Bir kaydın ürettiği kasa_hareket satırını yazar: tutar artıysa giriş, eksiyse çıkış (sıfırsa satır yok).
    /// Giriş/çıkış sütunları, boş hesap ve tarih KasaOnce'de dolar.</summary>
    internal static void KasaYaz(Uygulama app, string kaynakTur, long kaynakId, string hesap, decimal tutar, string tarih, string aciklama)
    {
        if (Math.Abs(tutar) >= 0.005m)
            app.Kaydet("kasa_hareket", new Kayit
            {
                ["tarih"] = tarih, ["yon"] = tutar > 0 ? "giris" : "cikis", ["tutar"] = Math.Abs(tutar), ["hesap"] = hesap,
                ["kaynak_tur"] = kaynakTur, ["kaynak_id"] = kaynakId, ["aciklama"] = aciklama,
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Ödeme kaleminin hesabı: seçilmemişse nakit kasaya, diğerleri Banka 1'e.</summary>
    static string KalemHesabi(Kayit k) => Hesaplar.ContainsKey(k.Metin("hesap")) ? k.Metin("hesap")
        : k.Metin("odeme_turu") == "nakit" ? "kasa" : "banka_1";

    /// <summary>Bir kaydın ürettiği kasa satırlarını siler (elle silme koruması sisteme işlemez).</summary>
    internal static void KasaSil(Uygulama app, string kaynakTur, long kaynakId)
        => app.Db.Calistir("DELETE FROM `kasa_hareket` WHERE `kaynak_tur` = ? AND `kaynak_id` = ?", kaynakTur, kaynakId);

    /// <summary>Elle girilen ya da üretilen kasa satırı: giriş/çıkış yön ve tutardan; hesap ve tarih boşsa doldurulur.</summary>
    public static void KasaOnce(Kayit k, Kayit eski, Uygulama app)
    {
        string yon = k.Metin("yon");
        decimal tutar = k.Ondalik("tutar");
        if (yon is not ("giris" or "cikis") || tutar <= 0) throw new Hata("Hareketin yönünü (giriş / çıkış) ve sıfırdan büyük tutarını girin.");
        k["giris"] = yon == "giris" ? tutar : 0m;
        k["cikis"] = yon == "cikis" ? tutar : 0m;
        if (!Hesaplar.ContainsKey(k.Metin("hesap"))) k["hesap"] = "kasa";
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Bugun();
        if (Cevir.Bos(k["kaynak_tur"])) k["kaynak_tur"] = yon == "giris" ? "diger_gelir" : "genel_gider";
    }

    /// <summary>Başka bir kaydın ürettiği kasa satırı elle silinmez: kaynağından düzeltilir.</summary>
    public static void KasaSilOnce(Kayit k)
    {
        if (k.Tam("kaynak_id") > 0)
            throw new Hata("Bu hareket bir kayıttan (" + k.Metin("kaynak_tur").Replace('_', ' ') + " #" + k.Tam("kaynak_id") +
                           ") otomatik oluştu; elle silinemez. Kaynağındaki kaydı düzeltin ya da silin.");
    }

    // ==================================================================== araç ve maliyet

    static readonly string[] MaliyetAlanlari =
        { "alis_bedeli", "alis_kdv_rejimi", "masraf_toplami", "indirilemeyen_kdv", "toplam_maliyet", "beklenen_kar" };

    /// <summary>Araç kartı, arac_maliyet alanlarıyla birlikte; araç yoksa null.</summary>
    public static Kayit Arac(Uygulama app, long id)
    {
        var a = id > 0 ? app.Bul("arac", id) : null;
        return a == null ? null : AracBirlestir(app, a);
    }

    /// <summary>Araç kaydına arac_maliyet alanlarını ekler (satır yoksa null değerlerle).</summary>
    public static Kayit AracBirlestir(Uygulama app, Kayit arac)
    {
        var v = new Kayit(arac);
        var m = arac.Id > 0
            ? app.Db.Satir("SELECT * FROM `arac_maliyet` WHERE `arac_id` = ? ORDER BY `id` DESC LIMIT 1", arac.Id)
            : null;
        foreach (var alan in MaliyetAlanlari) v[alan] = m?[alan];
        return v;
    }

    /// <summary>Yeni araç kartının varsayılanları; plaka büyük harf.</summary>
    public static void AracOnce(Kayit a, Kayit eski, Uygulama app)
    {
        a["plaka"] = a.Metin("plaka").ToUpperInvariant();
        if (eski != null) return;
        if (Cevir.Bos(a["durum"])) a["durum"] = "alim_asamasinda";
        if (Cevir.Bos(a["mulkiyet"])) a["mulkiyet"] = "galeri";
        if (Cevir.Bos(a["arac_sinifi"])) a["arac_sinifi"] = "binek";
        if (Cevir.Bos(a["rehin_haciz"])) a["rehin_haciz"] = "yok";
        if (a.Tam("km_guncel") < a.Tam("km_alis"))
            a["km_guncel"] = a.Tam("km_alis");
    }

    /// <summary>Aracın geçerli (iptal olmayan) son alış kaydı.</summary>
    static Kayit SonAlis(Uygulama app, long aracId) => app.Db.Satir(
        "SELECT * FROM `arac_alis` WHERE `arac_id` = ? AND COALESCE(`durum`, '') <> 'iptal' ORDER BY `id` DESC LIMIT 1", aracId);

    /// <summary>arac_maliyet satırını yeniden yazar: alış, masraf, indirilemeyen KDV, toplam maliyet, beklenen kâr.</summary>
    public static void AracYenile(Uygulama app, long id)
    {
        var arac = id > 0 ? app.Bul("arac", id) : null;
        if (arac == null) return;

        decimal alisBedeli = 0, indirilemeyen = 0, masraf = 0;
        string rejim = arac.Metin("mulkiyet") == "konsinye" ? "konsinye" : null;
        var alis = SonAlis(app, id);
        if (alis != null)
        {
            rejim = alis.MetinVeyaNull("kdv_rejimi") ?? "kdvsiz_bireysel";
            alisBedeli = alis.Ondalik("alis_bedeli");                       // faturada KDV hariç
            if (!alis.Bool("kdv_indirilebilir")) indirilemeyen += alis.Ondalik("fatura_kdv");
            masraf += alis.Ondalik("noter_ucreti");
            if (alis.Metin("borclar_kimde") == "galeri_ustlendi")
                masraf += alis.Ondalik("mtv_borcu") + alis.Ondalik("trafik_cezasi") + alis.Ondalik("hgs_borcu");
        }

        var (haric, kdv) = Masraflar(app, id, false);
        masraf += haric;
        indirilemeyen += kdv;
        masraf += app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`ucret`), 0) FROM `ekspertiz` WHERE `arac_id` = ? AND `ucreti_odeyen` = 'galeri'", id);

        masraf = Yuvarla(masraf, 2);
        indirilemeyen = Yuvarla(indirilemeyen, 2);
        decimal toplam = Yuvarla(alisBedeli + indirilemeyen + masraf, 2);

        var satir = new Kayit
        {
            ["arac_id"] = id,
            ["alis_bedeli"] = alisBedeli,
            ["alis_kdv_rejimi"] = rejim,
            ["masraf_toplami"] = masraf,
            ["indirilemeyen_kdv"] = indirilemeyen,
            ["toplam_maliyet"] = toplam,
        };
        decimal ilan = arac.Ondalik("ilan_fiyati");
        satir["beklenen_kar"] = ilan > 0 ? Yuvarla(AracKdv(app, new Kayit(arac) { ["alis_kdv_rejimi"] = rejim, ["alis_bedeli"] = alisBedeli },
            ilan).KdvHaric - toplam, 2) : null;
        long mevcut = app.Db.DegerTam("SELECT `id` FROM `arac_maliyet` WHERE `arac_id` = ? ORDER BY `id` DESC LIMIT 1", id);
        app.Kaydet("arac_maliyet", satir, mevcut > 0 ? mevcut : null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Aracın maliyete dahil masrafları (satış öncesi ya da sonrası): KDV hariç tutar ve indirilemeyen KDV'si.</summary>
    static (decimal Haric, decimal Kdv) Masraflar(Uygulama app, long aracId, bool sonrasi)
    {
        decimal haric = 0, kdv = 0;
        foreach (var m in app.Db.Satirlar("SELECT * FROM `arac_masraf` WHERE `arac_id` = ? AND `maliyete_dahil` = 1 AND COALESCE(`satis_sonrasi`, 0) = ?",
                     aracId, sonrasi ? 1 : 0))
        {
            decimal h = m.Ondalik("tutar") / (1 + m.Ondalik("kdv_orani") / 100m);
            haric += h;
            if (!m.Bool("kdv_indirilebilir")) kdv += m.Ondalik("tutar") - h;
        }
        return (haric, kdv);
    }

    /// <summary>Aracın verilen fiyattan satışının KDV'si (satış rejimi alış rejiminden); konsinyede galerinin
    /// komisyonu (fiyat − sahibine net bedel) üzerinden. Araç kaydı arac_maliyet alanlarını taşımalı.</summary>
    static KdvSonucu AracKdv(Uygulama app, Kayit a, decimal fiyat)
    {
        string rejim = AracRejimi(a);
        decimal alis = rejim == "konsinye" ? a.Ondalik("sahibe_net_bedel") : a.Ondalik("alis_bedeli");
        return KdvHesapla(app, RejimSat(rejim), a.MetinVeyaNull("arac_sinifi"), fiyat, alis, Math.Max(0, fiyat - alis));
    }

    /// <summary>Aracın alış rejimi; konsinye aracın rejimi konsinye.</summary>
    static string AracRejimi(Kayit a) => a.Metin("mulkiyet") == "konsinye" ? "konsinye" : a.MetinVeyaNull("alis_kdv_rejimi");

    /// <summary>Maliyet değişince: arac_maliyet ve (varsa) kesin satışın hesabı yenilenir.</summary>
    static void MaliyetDegisti(Uygulama app, long aracId)
    {
        AracYenile(app, aracId);
        var satis = KesinSatis(app, aracId);
        if (satis != null) SatisYenile(app, satis);
    }

    /// <summary>Alışı, satışı, kaporası ya da ortaklık payı olan araç silinmez; silinen aracın masraf, ekspertiz
    /// ve maliyet satırları ile masrafların kasa satırları da temizlenir.</summary>
    public static void AracSilOnce(Kayit a, Uygulama app)
    {
        long id = a.Id;
        var engel = new List<string>();
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `arac_alis` WHERE `arac_id` = ?", id) > 0) engel.Add("alış");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `satis` WHERE `arac_id` = ?", id) > 0) engel.Add("satış");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `kapora` WHERE `arac_id` = ?", id) > 0) engel.Add("kapora");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `arac_ortak` WHERE `arac_id` = ?", id) > 0) engel.Add("ortaklık");
        if (engel.Count > 0)
            throw new Hata("Bu aracın " + string.Join(", ", engel) + " kaydı var; araç silinemez. " +
                           "Önce bu kayıtları iptal edin ya da silin.");
        foreach (var m in app.Db.Satirlar("SELECT `id` FROM `arac_masraf` WHERE `arac_id` = ?", id))
            KasaSil(app, "arac_masraf", m.Id);
        app.Db.Calistir("DELETE FROM `arac_masraf` WHERE `arac_id` = ?", id);
        app.Db.Calistir("DELETE FROM `ekspertiz` WHERE `arac_id` = ?", id);
        app.Db.Calistir("DELETE FROM `arac_maliyet` WHERE `arac_id` = ?", id);
    }

    /// <summary>Aracın bir alt kaydı silindikten sonra: alışı kalmayan araç alım aşamasına döner,
    /// maliyet, kesin satış ve ortak satırları yenilenir.</summary>
    public static void AracDegisti(Uygulama app, long aracId)
    {
        var arac = aracId > 0 ? app.Bul("arac", aracId) : null;
        if (arac == null) return;
        if (arac.Metin("durum") == "hazirlikta" && arac.Metin("mulkiyet") != "konsinye" && SonAlis(app, aracId) == null)
            app.Kaydet("arac", new Kayit { ["durum"] = "alim_asamasinda" }, aracId, null, KaydetSecenek.SessizSecenek);
        MaliyetDegisti(app, aracId);
        OrtakYenile(app, aracId);
    }

    // ==================================================================== alış

    /// <summary>Alış: kalan = bedel + fatura KDV'si − ödeme kalemleri; kalanı olan "tamamlandı" ödeme bekler.</summary>
    public static void AlisOnce(Kayit a, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        decimal odenecek = a.Ondalik("alis_bedeli") + a.Ondalik("fatura_kdv");
        decimal odenen = kalemler.Sum(k => k.Ondalik("tutar"));
        // Takasla alınan aracın bedeli satışın "takas" tahsilatına mahsup edilir: ödenmiş sayılır.
        if (a.Metin("alis_turu") == "takas" && kalemler.Count == 0) odenen = odenecek;
        decimal kalan = Yuvarla(Math.Max(0, odenecek - odenen), 2);
        a["odenen"] = Yuvarla(odenen, 2);
        a["kalan"] = kalan;
        string durum = a.Metin("durum");
        if (durum is "" or "tamamlandi" or "odeme_bekliyor")
            a["durum"] = kalan > 0.009m ? "odeme_bekliyor" : "tamamlandi";
        if (Cevir.Bos(a["alis_tarihi"])) a["alis_tarihi"] = Bugun();
    }

    /// <summary>Alış sonrası: ödenen kalemler kasadan/bankadan çıkar (yeniden yazılır), araç hazırlığa geçer,
    /// maliyet yenilenir.</summary>
    public static void AlisSonra(Kayit a, Kayit eski, Uygulama app)
    {
        long aracId = a.Tam("arac_id");
        var arac = app.Bul("arac", aracId);
        KasaSil(app, "arac_alis", a.Id);
        bool iptal = a.Metin("durum") == "iptal";
        if (!iptal)
        {
            foreach (var k in app.Kalemler("arac_alis", a.Id).Where(k => KasayaGirer(k.Metin("odeme_turu"))))
                KasaYaz(app, "arac_alis", a.Id, KalemHesabi(k), -k.Ondalik("tutar"), k.MetinVeyaNull("tarih") ?? a.Metin("alis_tarihi"),
                    "Araç alışı " + arac?.Metin("plaka") + " · " + app.Goster("arac_alis", "odeme_turu", k["odeme_turu"]));
        }
        if (arac == null) return;
        if (!iptal)
        {
            var guncel = new Kayit();
            if (arac.Metin("durum") == "alim_asamasinda") guncel["durum"] = "hazirlikta";
            if (arac.Metin("alis_tarihi") != a.Metin("alis_tarihi"))
                guncel["alis_tarihi"] = a.Metin("alis_tarihi");
            if (guncel.Count > 0) app.Kaydet("arac", guncel, aracId, null, KaydetSecenek.SessizSecenek);
            MaliyetDegisti(app, aracId);
        }
        else
        {
            AracDegisti(app, aracId);
        }
    }

    /// <summary>Alış silinirken ürettiği kasa satırları da gider (araç, SilSonra'da AracDegisti ile).</summary>
    public static void AlisSil(Kayit a, Uygulama app) => KasaSil(app, "arac_alis", a.Id);

    // ==================================================================== masraf

    /// <summary>Masraf sonrası: galerinin ödediği masraf kasadan/bankadan çıkar (veresiye çıkmaz), ortak ödediyse
    /// ortağın satırı, satış sonrası masrafsa satışın hesabı, değilse aracın maliyeti yenilenir.</summary>
    public static void MasrafSonra(Kayit m, Kayit eski, Uygulama app)
    {
        long aracId = m.Tam("arac_id");
        KasaSil(app, "arac_masraf", m.Id);
        string odeyen = m.Metin("odeyen");
        if (odeyen is "" or "galeri" && m.Metin("odeme_durumu") != "veresiye")
            KasaYaz(app, "arac_masraf", m.Id, m.Metin("hesap"), -m.Ondalik("tutar"), m.MetinVeyaNull("tarih"), "Masraf " +
                app.Bul("arac", aracId)?.Metin("plaka") + " · " + (m.MetinVeyaNull("aciklama") ?? app.Goster("arac_masraf", "masraf_turu", m["masraf_turu"])));
        MaliyetDegisti(app, aracId);
        if (eski != null && eski.Tam("arac_id") != aracId && eski.Tam("arac_id") > 0)
            AracDegisti(app, eski.Tam("arac_id"));
        if (odeyen == "ortak" || eski?.Metin("odeyen") == "ortak")
            OrtakYenile(app, aracId);
    }

    /// <summary>Masraf silinirken ödemesinin kasa satırı da gider (araç, SilSonra'da AracDegisti ile).</summary>
    public static void MasrafSilOnce(Kayit m, Uygulama app) => KasaSil(app, "arac_masraf", m.Id);

    // ==================================================================== ekspertiz

    /// <summary>Rapordaki km aracın güncel km'sini yükseltir; galerinin ödediği ücret maliyete girer.</summary>
    public static void EkspertizSonra(Kayit e, Kayit eski, Uygulama app)
    {
        long aracId = e.Tam("arac_id");
        var arac = app.Bul("arac", aracId);
        if (arac == null) return;
        if (e.Tam("km") > arac.Tam("km_guncel") && arac.Metin("durum") != "satildi")
            app.Kaydet("arac", new Kayit { ["km_guncel"] = e.Tam("km") }, aracId, null, KaydetSecenek.SessizSecenek);
        MaliyetDegisti(app, aracId);
        if (eski != null && eski.Tam("arac_id") != aracId && eski.Tam("arac_id") > 0)
            AracDegisti(app, eski.Tam("arac_id"));
    }

    /// <summary>Kesinleşmiş bir satışın dayandığı satış öncesi rapor silinmez.</summary>
    public static void EkspertizSilOnce(Kayit e, Uygulama app)
    {
        var arac = app.Bul("arac", e.Tam("arac_id"));
        var s = KesinSatis(app, e.Tam("arac_id"));      // bir aracın tek kesin satışı olur
        if (s != null && SatisEkspertizi(app, arac, s)?.Id == e.Id)
            throw new Hata("Bu ekspertiz raporu " + s.Metin("satis_no") + " numaralı satışın dayandığı satış öncesi rapordur; silinemez.");
    }
}
