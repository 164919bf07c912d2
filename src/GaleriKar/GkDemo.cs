/*
 * Seeds a demo dataset for a used-car dealership through one entry point, Yukle. It writes
 * settings and users, then accounts (cari), vehicles with their purchases, expenses, inspections,
 * sales, leads, offers, deposits and cash movements. Each helper method builds a record of default
 * fields, merges them under the caller's fields with Ek, and saves one row through app.Kaydet
 * using the options held in a Baglam struct passed by ref. Order matters throughout: ids returned
 * by earlier saves feed later rows, and the Baglam id fields must be assigned before the first
 * helper that reads them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GaleriKar;

/// <summary>
/// Demo tohum verisi: cariler, araçlar, alışlar, masraflar, ekspertizler, satışlar,
/// talepler, teklifler, kaporalar ve kasa hareketleri.
/// </summary>
public static class GkDemo
{
    /// <summary>
    /// Turns a day offset into the value stored in every date field here by passing Bugun(), gun
    /// and the unit "day" to TarihEkle. Callers pass negative offsets for past events such as
    /// purchases, sales and payments, and positive offsets for upcoming expiries such as
    /// muayene_bitis, so every date stays relative to the day the data is loaded.
    /// </summary>
    static string G(int gun)
    {
        return CY.Veri.Tr.TarihEkle(CY.Veri.Tr.Bugun(), gun, "day");
    }

    // Kayıtta olmayan alanlar varsayılanlardan tamamlanır.
    static CY.Veri.Kayit Ek(CY.Veri.Kayit v, CY.Veri.Kayit varsayilan)
    {
        // A default is copied only for a key absent from v. A key that is present with a null
        // value counts as present and stays null. The caller's fields therefore always win over
        // the defaults, including fields that look like core ones, such as arac_id.
        foreach (var c in varsayilan)
        {
            if (!v.ContainsKey(c.Key))
            {
                v[c.Key] = c.Value;
            }
        }
        // Returns the same instance it mutated, so the caller's Kayit also ends up holding the
        // defaults. Note that every helper builds its whole defaults record before calling Ek, so
        // random draws inside it happen even when the caller's value replaces them.
        return v;
    }

    // 17 karakterlik şasi numarası; I/O/Q kullanılmaz.
    static string Vin(string wmi)
    {
        // Starts from the given prefix and appends one random character per pass until the length
        // reaches 17. For example, a three-character prefix such as those passed by AracKaydet
        // gets 14 characters appended. A prefix of 17 or more characters skips the loop and is
        // returned unchanged.
        var s = wmi;
        while (s.Length < 17)
        {
            // The alphabet has 33 symbols (23 letters plus 10 digits), so the index passed to Sayi
            // runs from 0 to hane.Length - 1, that is 0 to 32.
            const string hane = "ABCDEFGHJKLMNPRSTUVWXYZ0123456789";
            s += hane[(int)CY.Veri.Demo.Sayi(0, hane.Length - 1)];
        }
        return s;
    }

    /// <summary>
    /// Builds the whole dataset in one pass. Because later rows use ids returned by earlier saves
    /// (customers, sellers, partners, vehicles, leads, offers), the blocks below can't be reordered
    /// freely.
    /// </summary>
    public static void Yukle(CY.Veri.Uygulama app)
    {
        // Local helper turning a payment array into the List that AracKaydet and the sale saves
        // take as their payment-list argument. Passing null instead lets AracKaydet build its own
        // default payment.
        List<CY.Veri.Kayit> Odeme(CY.Veri.Kayit[] kalemler) => kalemler.ToList();

        // Baglam starts zeroed, so each of its id fields holds 0 until it is assigned below. The
        // helpers read these fields through the ref, so each one must be set before the first call
        // that uses it.
        Baglam ctx = default;
        ctx.app = app;
        // Called with a fixed argument before any other Demo generator in this method. Every
        // random name, number, plate and chassis character below is drawn after this call.
        CY.Veri.Demo.Tohum(42);
        // The same options value is passed to every Kaydet call in this file, both directly and
        // through the helpers.
        ctx.secenek = CY.Veri.KaydetSecenek.SessizSecenek;
        ctx.app.AyarYaz("firma_adi", "Kervan Otomotiv İkinci El Araç Tic. Ltd. Şti.");
        ctx.app.AyarYaz("sektor_yetki_belge_no", "16-2024-004872");

        // The sales user's id goes into ctx because sales, leads and offers store it as danisman.
        // The preparation user's id is saved at the next step and becomes each purchased vehicle's
        // default sorumlu.
        ctx.uSatis = ctx.app.KullaniciOlustur("Mert Kaya", "satis@demo.local", "Demo1234", "satis_danismani", null, null);
        // This user's id isn't needed later, so the return value is dropped.
        ctx.app.KullaniciOlustur("Elif Arslan", "muhasebe@demo.local", "Demo1234", "muhasebe", null, null);
        ctx.uHazirlik = ctx.app.KullaniciOlustur("Serkan Demir", "hazirlik@demo.local", "Demo1234", "hazirlik", null, null);
        // Kept only to link the investor partner's account below through kullanici_hesabi.
        var uOrtak = ctx.app.KullaniciOlustur("Hakan Öztürk", "ortak@demo.local", "Demo1234", "ortak", null, null);

        // --- Cariler: müşteriler ---
        var musteriler = new List<long>();
        // Nine customers. Later code addresses them as musteriler[0] through musteriler[8], so
        // lowering the count would make those List indexers throw ArgumentOutOfRangeException.
        for (var i = 1; i <= 9; i++)
        {
            // Each customer gets il, kvkk_onay and a consent date added by CariKaydet. The lead
            // source is picked at random from the keys of Gk.KaynakSecenek.
            musteriler.Add(CariKaydet(new CY.Veri.Kayit
            {
                ["unvan"] = CY.Veri.Demo.AdSoyad(),
                ["tur"] = "musteri",
                ["tckn_vkn"] = CY.Veri.Demo.Tckn(),
                ["telefon"] = CY.Veri.Demo.Telefon(),
                ["ilce"] = CY.Veri.Demo.Ilce("Bursa"),
                ["adres"] = CY.Veri.Demo.Adres("Bursa"),
                ["kaynak"] = CY.Veri.Demo.Sec(Gk.KaynakSecenek.Keys.ToList()),
            }, ref ctx));
        }

        // --- Cariler: satıcılar, galeri, filo, ortaklar ---
        var saticilar = new List<long>();
        // Seven sellers, indexed 0 to 6 by the purchases below. saticilar[0] to saticilar[4] each
        // supply two vehicles, while [5] and [6] supply one each.
        for (var i = 1; i <= 7; i++)
        {
            // Unlike customers, sellers carry an IBAN, and their source is chosen from a fixed
            // list of four values.
            saticilar.Add(CariKaydet(new CY.Veri.Kayit
            {
                ["unvan"] = CY.Veri.Demo.AdSoyad(),
                ["tur"] = "satici",
                ["tckn_vkn"] = CY.Veri.Demo.Tckn(),
                ["telefon"] = CY.Veri.Demo.Telefon(),
                ["ilce"] = CY.Veri.Demo.Ilce("Bursa"),
                ["iban"] = CY.Veri.Demo.Iban(),
                ["kaynak"] = CY.Veri.Demo.Sec(new[] { "sahibinden", "arabam", "referans", "telefon" }),
            }, ref ctx));
        }
        // Dealer-type account with a VKN and tax office. Its id is used only as the seller of the
        // purchase made under the ozel_matrahli_galeriden VAT regime.
        var bayi = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Gürsu Otomotiv Ltd. Şti.",
            ["tur"] = "galeri",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["vergi_dairesi"] = "Yıldırım",
            ["telefon"] = CY.Veri.Demo.SabitTelefon("224"),
            ["ilce"] = "Gürsu",
        }, ref ctx);
        // Corporate seller, tagged satici like the individual sellers but given a VKN and a tax
        // office. It is the seller of the invoiced purchase whose fatura_kdv raises the default
        // payment.
        var filo = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Marmara Filo Kiralama A.Ş.",
            ["tur"] = "satici",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["vergi_dairesi"] = "Nilüfer",
            ["telefon"] = CY.Veri.Demo.SabitTelefon("224"),
            ["ilce"] = "Nilüfer",
        }, ref ctx);
        // Partner account tied to the uOrtak login through kullanici_hesabi. It takes a 50% share
        // of one vehicle and a 30% share of another below, and it pays one maintenance expense
        // itself.
        var yatirimciOrtak = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Hakan Öztürk",
            ["tur"] = "ortak",
            ["tckn_vkn"] = CY.Veri.Demo.Tckn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Osmangazi",
            ["iban"] = CY.Veri.Demo.Iban(),
            ["kullanici_hesabi"] = uOrtak,
            ["notlar"] = "Yatırımcı ortak; araç bazında pay alır.",
        }, ref ctx);
        // Second partner, with no login link. It holds the 40% share row whose id is later passed
        // to Gk.OrtakHesaplas after that vehicle's sale.
        var ortak2 = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Murat Şahin",
            ["tur"] = "ortak",
            ["tckn_vkn"] = CY.Veri.Demo.Tckn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Nilüfer",
            ["iban"] = CY.Veri.Demo.Iban(),
        }, ref ctx);

        // --- Cariler: hizmet tedarikçileri ---
        var boyaci = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Recep Usta Boya Kaporta",
            ["tur"] = "tedarikci",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Yıldırım",
        }, ref ctx);
        // Like the other service suppliers, this account's id is only used as tedarikci_id on
        // expense rows created by MasrafEkle.
        var kuafor = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Parlak Oto Kuaför",
            ["tur"] = "tedarikci",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Nilüfer",
        }, ref ctx);
        var lastikci = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Kardeşler Lastik ve Rot Balans",
            ["tur"] = "tedarikci",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Osmangazi",
        }, ref ctx);
        var servis = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Ustam Oto Servis",
            ["tur"] = "tedarikci",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Nilüfer",
        }, ref ctx);
        // The inspection firm's id is stored in ctx rather than in a local, because EkspertizEkle
        // reads it from Baglam as firma_id. It must be assigned before the first EkspertizEkle
        // call, or those reports would get firma_id 0.
        ctx.eksper = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Güven Oto Ekspertiz",
            ["tur"] = "ekspertiz_firmasi",
            ["tckn_vkn"] = CY.Veri.Demo.Vkn(),
            ["telefon"] = CY.Veri.Demo.SabitTelefon("224"),
            ["ilce"] = "Nilüfer",
        }, ref ctx);

        // Konsinye sahibi
        var konsinyeSahibi = CariKaydet(new CY.Veri.Kayit
        {
            ["unvan"] = "Selin Aydın",
            ["tur"] = "konsinye_sahibi",
            ["tckn_vkn"] = CY.Veri.Demo.Tckn(),
            ["telefon"] = CY.Veri.Demo.Telefon(),
            ["ilce"] = "Mudanya",
            ["iban"] = CY.Veri.Demo.Iban(),
        }, ref ctx);

        // Current year, used where a model year or registration date must stay relative to the
        // load date. For example, yil - 8 always gives an eight-year-old car whatever year the
        // data is loaded.
        var yil = CY.Veri.Saat.Bugun.Year;

        // --- Renault Clio: pasta cila + lastik, satışta ---
        var aracClio = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "VF1", ["marka"] = "Renault", ["model"] = "Clio 1.5 dCi", ["paket"] = "Joy", ["model_yili"] = 2019,
            ["kasa_tipi"] = "hatchback", ["yakit"] = "dizel", ["vites"] = "manuel", ["motor_hacmi"] = 1461, ["renk"] = "Beyaz",
            ["km_alis"] = 98400, ["ilk_tescil_tarihi"] = "2019-04-12",
            ["boyali_parcalar"] = "sol_on_camurluk,on_tampon", ["tramer_tutari"] = 4250,
            ["muayene_bitis"] = G(18), ["trafik_sigorta_bitis"] = G(140),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[0], ["alis_tarihi"] = G(-112), ["alis_bedeli"] = 760000 }, null, ref ctx);
        // Both expenses are dated after the purchase offset of -112. Their supplier ids tie them
        // to the detailer and the tyre shop.
        MasrafEkle(aracClio, "pasta_cila", 6000m, -108, kuafor, null, ref ctx);
        MasrafEkle(aracClio, "lastik", 14400m, -105, lastikci, null, ref ctx);
        // The pre-purchase inspection is dated -113, one day before the purchase. It repeats the
        // painted parts and damage amount already stored on the vehicle.
        EkspertizEkle(aracClio, "alis_oncesi", -113, 98400,
            new CY.Veri.Kayit { ["boyali_parcalar"] = "sol_on_camurluk,on_tampon", ["tramer_tutari"] = 4250 }, ref ctx);
        // Sets durum to satista with a listing price of 849000 and a floor of 815000. This is
        // called after the expenses, so the vehicle becomes listed only at the end of its block.
        FiyatKilidi(aracClio, 849000, 815000, ref ctx);

        // --- Fiat Egea: iki ödemeyle alındı, boya + temizlik, satışta ---
        var aracEgea = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "NM4", ["marka"] = "Fiat", ["model"] = "Egea 1.4 Fire", ["paket"] = "Easy", ["model_yili"] = 2021,
            ["kasa_tipi"] = "sedan", ["yakit"] = "benzin", ["vites"] = "manuel", ["motor_hacmi"] = 1368, ["renk"] = "Gri",
            ["km_alis"] = 64200, ["ilk_tescil_tarihi"] = "2021-02-03",
            ["boyali_parcalar"] = "kaput", ["servis_bakimli"] = 1,
            ["muayene_bitis"] = G(240), ["trafik_sigorta_bitis"] = G(25),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[1], ["alis_tarihi"] = G(-75), ["alis_bedeli"] = 735000 }, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 35000, ["tarih"] = G(-75), ["hesap"] = "kasa" },
            new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 700000, ["tarih"] = G(-75), ["hesap"] = "banka_1" },
        }), ref ctx);
        // The two purchase payments passed above, 35000 cash and 700000 transfer, add up to the
        // 735000 price, so AracKaydet skips its default single payment.
        MasrafEkle(aracEgea, "boya", 18000m, -72, boyaci, null, ref ctx);
        MasrafEkle(aracEgea, "kuafor_temizlik", 3500m, -70, kuafor, null, ref ctx);
        FiyatKilidi(aracEgea, 815000, 790000, ref ctx);
        // The pre-sale inspection at offset -1 records 64350 km, which is 150 more than the 64200
        // km at purchase.
        EkspertizEkle(aracEgea, "satis_oncesi", -1, 64350, new CY.Veri.Kayit { ["boyali_parcalar"] = "kaput" }, ref ctx);

        // --- Toyota Corolla: yatırımcı ortakla %50/%50 ---
        var aracCorolla = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "NMT", ["marka"] = "Toyota", ["model"] = "Corolla 1.5", ["paket"] = "Vision", ["model_yili"] = 2020,
            ["kasa_tipi"] = "sedan", ["yakit"] = "benzin", ["vites"] = "otomatik", ["motor_hacmi"] = 1490, ["renk"] = "Gümüş",
            ["km_alis"] = 71800, ["ilk_tescil_tarihi"] = "2020-06-22", ["servis_bakimli"] = 1,
            ["muayene_bitis"] = G(400), ["trafik_sigorta_bitis"] = G(200),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[2], ["alis_tarihi"] = G(-40), ["alis_bedeli"] = 1090000 }, null, ref ctx);
        // Two share rows split this vehicle 50/50. Each sermaye_katkisi of 545000 is half of the
        // 1090000 purchase price, and only the partner's row has sermaye_kasaya set to 1.
        ctx.app.Kaydet("arac_ortak", new CY.Veri.Kayit
        {
            ["arac_id"] = aracCorolla, ["ortak_id"] = yatirimciOrtak, ["pay_yuzde"] = 50, ["sermaye_katkisi"] = 545000, ["sermaye_kasaya"] = 1,
        }, null, null, ctx.secenek);
        // ortak_id null marks the dealership's own share, as the not field says.
        ctx.app.Kaydet("arac_ortak", new CY.Veri.Kayit
        {
            ["arac_id"] = aracCorolla, ["ortak_id"] = null, ["pay_yuzde"] = 50, ["sermaye_katkisi"] = 545000, ["sermaye_kasaya"] = 0,
            ["not"] = "Galerinin payı",
        }, null, null, ctx.secenek);
        // The ek record replaces Ek's default odeyen value galeri with ortak and adds
        // odeyen_ortak_id. All other expense defaults, such as hesap kasa and maliyete_dahil 1,
        // still apply.
        MasrafEkle(aracCorolla, "bakim_yag", 9600m, -37, servis, new CY.Veri.Kayit
        {
            ["odeyen"] = "ortak", ["odeyen_ortak_id"] = yatirimciOrtak, ["aciklama"] = "Periyodik bakım — ortak ödedi",
        }, ref ctx);
        MasrafEkle(aracCorolla, "kuafor_temizlik", 4000m, -36, kuafor, null, ref ctx);
        FiyatKilidi(aracCorolla, 1195000, 1160000, ref ctx);

        // --- Volkswagen Golf: değişen tampon, bakım, satışta ---
        var aracGolf = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "WVW", ["marka"] = "Volkswagen", ["model"] = "Golf 1.0 TSI", ["paket"] = "Comfortline DSG", ["model_yili"] = 2019,
            ["kasa_tipi"] = "hatchback", ["yakit"] = "benzin", ["vites"] = "otomatik", ["motor_hacmi"] = 999, ["renk"] = "Lacivert",
            ["km_alis"] = 88500, ["ilk_tescil_tarihi"] = "2019-09-05",
            ["degisen_parcalar"] = "on_tampon", ["tramer_tutari"] = 11800,
            ["muayene_bitis"] = G(120), ["trafik_sigorta_bitis"] = G(9),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[3], ["alis_tarihi"] = G(-22), ["alis_bedeli"] = 1020000 }, null, ref ctx);
        // Inspected at offset -23, one day before the -22 purchase, with the same replaced part
        // and damage amount as the vehicle record.
        EkspertizEkle(aracGolf, "alis_oncesi", -23, 88500,
            new CY.Veri.Kayit { ["degisen_parcalar"] = "on_tampon", ["tramer_tutari"] = 11800 }, ref ctx);
        MasrafEkle(aracGolf, "bakim_yag", 7800m, -20, servis, null, ref ctx);
        MasrafEkle(aracGolf, "kuafor_temizlik", 3500m, -19, kuafor, null, ref ctx);
        FiyatKilidi(aracGolf, 1125000, 1090000, ref ctx);
        // ucreti_odeyen alici in ek overrides the default galeri for this report only.
        EkspertizEkle(aracGolf, "satis_oncesi", -1, 88620,
            new CY.Veri.Kayit { ["degisen_parcalar"] = "on_tampon", ["tramer_tutari"] = 11800, ["ucreti_odeyen"] = "alici" }, ref ctx);

        // --- Hyundai i20: yeni alındı, veresiye boya, kuaförde ---
        var aracI20 = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "NLH", ["marka"] = "Hyundai", ["model"] = "i20 1.4 MPI", ["paket"] = "Jump", ["model_yili"] = 2022,
            ["kasa_tipi"] = "hatchback", ["yakit"] = "benzin", ["vites"] = "otomatik", ["motor_hacmi"] = 1368, ["renk"] = "Kırmızı",
            ["km_alis"] = 41300, ["ilk_tescil_tarihi"] = "2022-03-17",
            ["boyali_parcalar"] = "sag_arka_kapi,sag_arka_camurluk", ["tramer_tutari"] = 9600,
            ["muayene_bitis"] = G(150), ["trafik_sigorta_bitis"] = G(60),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[4], ["alis_tarihi"] = G(-12), ["alis_bedeli"] = 880000 }, null, ref ctx);
        // odeme_durumu veresiye in ek replaces the default odendi. hesap kasa is still filled in
        // from MasrafEkle's defaults.
        MasrafEkle(aracI20, "boya", 12000m, -8, boyaci,
            new CY.Veri.Kayit { ["odeme_durumu"] = "veresiye", ["aciklama"] = "Sağ arka kapı ve çamurluk boyası — ay sonu ödenecek" }, ref ctx);
        // Writes prices and konum kuafor to the saved vehicle by id. Unlike FiyatKilidi, this
        // update leaves durum at whatever the earlier saves set.
        ctx.app.Kaydet("arac", new CY.Veri.Kayit { ["ilan_fiyati"] = 965000, ["taban_fiyat"] = 940000, ["konum"] = "kuafor" }, aracI20, null, ctx.secenek);

        // --- Dacia Duster: kurumsal filodan faturalı alış ---
        var aracDuster = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "UU1", ["marka"] = "Dacia", ["model"] = "Duster 1.5 Blue dCi", ["paket"] = "Prestige", ["model_yili"] = 2021,
            ["arac_sinifi"] = "arazi_suv", ["kasa_tipi"] = "suv", ["yakit"] = "dizel", ["vites"] = "manuel", ["motor_hacmi"] = 1461,
            ["renk"] = "Beyaz", ["km_alis"] = 79000, ["ilk_tescil_tarihi"] = "2021-05-10", ["servis_bakimli"] = 1,
            ["muayene_bitis"] = G(210), ["trafik_sigorta_bitis"] = G(95),
        }, new CY.Veri.Kayit
        {
            ["satici_id"] = filo, ["alis_tarihi"] = G(-55),
            ["alis_turu"] = "kurumsal_filo", ["kdv_rejimi"] = "kdvli_faturali", ["alis_bedeli"] = 860000,
            ["fatura_no"] = "MFK2026000" + CY.Veri.Demo.Sayi(100, 999),
            ["fatura_kdv"] = 172000, ["kdv_indirilebilir"] = 1,
        }, null, ref ctx);
        // This purchase was given no payment list, so AracKaydet created one transfer of
        // alis_bedeli plus fatura_kdv: 860000 + 172000 = 1032000.
        MasrafEkle(aracDuster, "lastik", 16800m, -50, lastikci, null, ref ctx);
        FiyatKilidi(aracDuster, 1095000, 1060000, ref ctx);

        // --- Peugeot 3008: konsinye, sözleşme 5 gün içinde bitiyor ---
        var aracPeugeot = ctx.app.Kaydet("arac", new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["sasi_no"] = Vin("VF3"),
            ["marka"] = "Peugeot", ["model"] = "3008 1.5 BlueHDi", ["paket"] = "Allure EAT8", ["model_yili"] = 2021,
            ["arac_sinifi"] = "arazi_suv", ["kasa_tipi"] = "suv", ["yakit"] = "dizel", ["vites"] = "otomatik", ["motor_hacmi"] = 1499, ["renk"] = "Füme",
            ["km_alis"] = 68500, ["ilk_tescil_tarihi"] = "2021-07-01", ["servis_bakimli"] = 1, ["anahtar_sayisi"] = 2,
            ["rehin_haciz"] = "yok", ["mulkiyet"] = "konsinye", ["durum"] = "satista", ["konum"] = "galeri",
            ["alis_tarihi"] = G(-30), ["ilan_fiyati"] = 1745000, ["taban_fiyat"] = 1710000,
            ["konsinye_sahibi_id"] = konsinyeSahibi, ["konsinye_model"] = "net_fiyat",
            ["sahibe_net_bedel"] = 1650000, ["asgari_satis_fiyati"] = 1700000, ["masraf_kime"] = "paylasimli",
            ["konsinye_bitis"] = G(5), ["eids_yetki_bitis"] = G(5),
            ["muayene_bitis"] = G(300), ["trafik_sigorta_bitis"] = G(180),
        }, null, null, ctx.secenek);
        // The consigned vehicle above is saved with Kaydet directly rather than AracKaydet, so it
        // has no purchase row and calls Vin itself for sasi_no. Its sahibe_net_bedel is 1650000
        // against a 1745000 listing and a 1700000 asgari_satis_fiyati. konsinye_bitis and
        // eids_yetki_bitis both fall five days ahead.
        MasrafEkle(aracPeugeot, "kuafor_temizlik", 4800m, -28, kuafor, null, ref ctx);

        // --- Togg T10X: galeriden özel matrahlı alış ---
        var aracTogg = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "NL1", ["marka"] = "Togg", ["model"] = "T10X V1 RWD", ["paket"] = "Standart menzil", ["model_yili"] = yil,
            ["arac_sinifi"] = "arazi_suv", ["kasa_tipi"] = "suv", ["yakit"] = "elektrik", ["vites"] = "otomatik", ["renk"] = "Beyaz",
            ["km_alis"] = 3200, ["ilk_tescil_tarihi"] = G(-120),
            ["muayene_bitis"] = G(965), ["trafik_sigorta_bitis"] = G(245),
        }, new CY.Veri.Kayit
        {
            ["satici_id"] = bayi, ["alis_tarihi"] = G(-15),
            ["alis_turu"] = "galeriden", ["kdv_rejimi"] = "ozel_matrahli_galeriden", ["fatura_no"] = "GRS2026000" + CY.Veri.Demo.Sayi(100, 999),
            ["alis_bedeli"] = 1620000, ["noter_ucreti"] = 0,
        }, null, ref ctx);
        // This purchase passes noter_ucreti 0, which Ek keeps instead of AracKaydet's 2850
        // default. The vehicle's model year is yil and its registration date is G(-120), so both
        // stay relative to the load date.
        FiyatKilidi(aracTogg, 1749000, 1715000, ref ctx);

        // --- Fiat Doblo: muayenesi geçmiş, mekanik onarım ---
        var aracDoblo = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "NM4", ["marka"] = "Fiat", ["model"] = "Doblo 1.6 Multijet",
            ["paket"] = "Safeline", ["model_yili"] = 2020,
            ["arac_sinifi"] = "hafif_ticari", ["kasa_tipi"] = "panelvan", ["yakit"] = "dizel", ["vites"] = "manuel", ["motor_hacmi"] = 1598,
            ["renk"] = "Beyaz", ["km_alis"] = 132000, ["ilk_tescil_tarihi"] = "2020-01-14",
            ["tramer_tutari"] = 0,
            ["muayene_bitis"] = G(-6), ["trafik_sigorta_bitis"] = G(110),
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[5], ["alis_tarihi"] = G(-18), ["alis_bedeli"] = 690000 }, null, ref ctx);
        // This vehicle's muayene_bitis is G(-6), which is already in the past when the data is
        // loaded.
        MasrafEkle(aracDoblo, "mekanik_onarim", 11500m, -15, servis, null, ref ctx);
        FiyatKilidi(aracDoblo, 765000, 740000, ref ctx);

        // --- Honda Civic: MTV borcunu galeri üstlendi, serviste ---
        var aracCivic = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "NLA", ["marka"] = "Honda", ["model"] = "Civic 1.6 i-VTEC", ["paket"] = "Eco Elegance", ["model_yili"] = 2021,
            ["kasa_tipi"] = "sedan", ["yakit"] = "lpg_benzin", ["vites"] = "otomatik", ["motor_hacmi"] = 1597, ["renk"] = "Siyah",
            ["km_alis"] = 58000, ["ilk_tescil_tarihi"] = "2021-03-29",
            ["muayene_bitis"] = G(170), ["trafik_sigorta_bitis"] = G(40),
        }, new CY.Veri.Kayit
        {
            ["satici_id"] = saticilar[6], ["alis_tarihi"] = G(-4), ["alis_bedeli"] = 1180000,
            ["mtv_borcu"] = 6850, ["borclar_kimde"] = "galeri_ustlendi",
        }, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 1000000, ["tarih"] = G(-4), ["hesap"] = "banka_1" },
        }), ref ctx);
        // The single transfer of 1000000 covers part of the 1180000 price. The update then writes
        // prices and konum serviste by id without touching durum.
        ctx.app.Kaydet("arac", new CY.Veri.Kayit { ["ilan_fiyati"] = 1290000, ["taban_fiyat"] = 1255000, ["konum"] = "serviste" }, aracCivic, null, ctx.secenek);

        // --- Renault Megane: satıldı ---
        var aracMegane = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"),
            ["wmi"] = "VF1", ["marka"] = "Renault", ["model"] = "Megane 1.5 dCi", ["paket"] = "Touch EDC", ["model_yili"] = 2020,
            ["kasa_tipi"] = "sedan", ["yakit"] = "dizel", ["vites"] = "otomatik", ["motor_hacmi"] = 1461, ["renk"] = "Gri",
            ["km_alis"] = 87400, ["ilk_tescil_tarihi"] = "2020-02-20",
            ["boyali_parcalar"] = "bagaj",
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[0], ["alis_tarihi"] = G(-150), ["alis_bedeli"] = 905000 }, null, ref ctx);
        MasrafEkle(aracMegane, "boya", 9000m, -146, boyaci, null, ref ctx);
        MasrafEkle(aracMegane, "kuafor_temizlik", 3500m, -145, kuafor, null, ref ctx);
        FiyatKilidi(aracMegane, 1019000, 990000, ref ctx);
        // The pre-sale inspection at -96 comes one day before the -95 sale below, and it records
        // 87850 km against the 87900 delivery km.
        EkspertizEkle(aracMegane, "satis_oncesi", -96, 87850, new CY.Veri.Kayit { ["boyali_parcalar"] = "bagaj" }, ref ctx);

        // The two payments, 115000 cash and 900000 transfer, total the 1015000 satis_bedeli. No id
        // is kept because nothing below refers to this sale.
        ctx.app.Kaydet("satis", new CY.Veri.Kayit
        {
            ["arac_id"] = aracMegane,
            ["alici_id"] = musteriler[0],
            ["satis_tarihi"] = G(-95), ["teslim_tarihi"] = G(-95), ["teslim_km"] = 87900,
            ["satis_bedeli"] = 1015000, ["danisman"] = ctx.uSatis,
            ["durum"] = "tamamlandi",
            ["noter_adi"] = "Bursa 7. Noterliği", ["noter_yevmiye_no"] = "48211", ["noter_tarihi"] = G(-95),
            ["fatura_no"] = "GKR2026000000" + CY.Veri.Demo.Sayi(10, 99),
            ["fatura_durumu"] = "kesildi",
        }, null, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 115000, ["tarih"] = G(-95), ["hesap"] = "kasa" },
            new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 900000, ["tarih"] = G(-95), ["hesap"] = "banka_1" },
        }), ctx.secenek);

        // --- Ford Focus: senetli satış, ilk taksit ödendi, satış sonrası garanti onarımı ---
        var aracFocus = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "WF0", ["marka"] = "Ford", ["model"] = "Focus 1.5 TDCi", ["paket"] = "Trend X", ["model_yili"] = 2019,
            ["kasa_tipi"] = "hatchback", ["yakit"] = "dizel", ["vites"] = "manuel", ["motor_hacmi"] = 1499, ["renk"] = "Mavi",
            ["km_alis"] = 104000, ["ilk_tescil_tarihi"] = "2019-05-08",
            ["degisen_parcalar"] = "on_tampon,kaput", ["tramer_tutari"] = 18400,
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[1], ["alis_tarihi"] = G(-120), ["alis_bedeli"] = 860000 }, null, ref ctx);
        // The body-work expense at -116 follows the -120 purchase.
        MasrafEkle(aracFocus, "kaporta", 15000m, -116, boyaci, null, ref ctx);
        FiyatKilidi(aracFocus, 975000, 950000, ref ctx);
        EkspertizEkle(aracFocus, "satis_oncesi", -71, 104500,
            new CY.Veri.Kayit { ["degisen_parcalar"] = "on_tampon,kaput", ["tramer_tutari"] = 18400 }, ref ctx);
        // The payments, 565000 transfer and a 400000 senet, equal the 965000 price. The senet
        // payment carries taksit_sayisi 4, ilk_vade G(-40) and aylik_vade_farki 2.5, and the sale
        // id is kept to read its installment rows back.
        var satisFocus = ctx.app.Kaydet("satis", new CY.Veri.Kayit
        {
            ["arac_id"] = aracFocus,
            ["alici_id"] = musteriler[1],
            ["satis_tarihi"] = G(-70), ["teslim_tarihi"] = G(-70), ["teslim_km"] = 104550,
            ["satis_bedeli"] = 965000, ["danisman"] = ctx.uSatis,
            ["durum"] = "tamamlandi",
            ["noter_adi"] = "Bursa 12. Noterliği", ["noter_yevmiye_no"] = "30577", ["noter_tarihi"] = G(-70),
            ["fatura_durumu"] = "kesildi",
            ["fatura_no"] = "GKR2026000000" + CY.Veri.Demo.Sayi(10, 99),
        }, null, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 565000, ["tarih"] = G(-70), ["hesap"] = "banka_1" },
            new CY.Veri.Kayit { ["odeme_turu"] = "senet", ["tutar"] = 400000, ["tarih"] = G(-70), ["taksit_sayisi"] = 4, ["ilk_vade"] = G(-40), ["aylik_vade_farki"] = 2.5m },
        }), ctx.secenek);
        // Takes the earliest-due installment of this sale by ordering on vade_tarihi. A result of
        // 0 is treated as no installment found, and the update is skipped.
        var ilkTaksit = ctx.app.Db.DegerTam("SELECT `id` FROM `senet_taksit` WHERE `satis_id` = ? ORDER BY `vade_tarihi` ASC LIMIT 1", satisFocus);
        if (ilkTaksit != 0)
        {
            // Records 110000 paid on that installment at -39, one day after its -40 first due
            // offset, paid into kasa, and adds guarantor details.
            ctx.app.Kaydet("senet_taksit", new CY.Veri.Kayit
            {
                ["odenen"] = 110000, ["son_odeme_tarihi"] = G(-39), ["odeme_hesap"] = "kasa",
                ["kefil_ad"] = CY.Veri.Demo.AdSoyad(), ["kefil_telefon"] = CY.Veri.Demo.Telefon(),
            }, ilkTaksit, null, ctx.secenek);
        }
        // Dated -30, after the -70 sale, and flagged satis_sonrasi through ek along with its
        // description.
        MasrafEkle(aracFocus, "garanti_onarimi", 8500m, -30, servis,
            new CY.Veri.Kayit { ["satis_sonrasi"] = 1, ["aciklama"] = "Garanti kapsamında elektrik arızası (marş motoru)" }, ref ctx);

        // --- Skoda Octavia: iki ortak + galeri, noter güvenli ödemeyle satıldı, ortak hesaplaşıldı ---
        var aracOctavia = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "TMB", ["marka"] = "Skoda", ["model"] = "Octavia 1.6 TDI", ["paket"] = "Elite DSG", ["model_yili"] = 2019,
            ["kasa_tipi"] = "sedan", ["yakit"] = "dizel", ["vites"] = "otomatik", ["motor_hacmi"] = 1598, ["renk"] = "Siyah",
            ["km_alis"] = 118000, ["ilk_tescil_tarihi"] = "2019-10-02", ["servis_bakimli"] = 1,
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[2], ["alis_tarihi"] = G(-90), ["alis_bedeli"] = 1080000 }, null, ref ctx);
        // Only the first share row's id is kept, for Gk.OrtakHesaplas after the sale. The three
        // rows split 40/30/30, and their contributions of 432000 + 324000 + 324000 add up to the
        // 1080000 purchase price.
        var ortakSatiri = ctx.app.Kaydet("arac_ortak", new CY.Veri.Kayit
        {
            ["arac_id"] = aracOctavia, ["ortak_id"] = ortak2, ["pay_yuzde"] = 40, ["sermaye_katkisi"] = 432000, ["sermaye_kasaya"] = 1,
        }, null, null, ctx.secenek);
        ctx.app.Kaydet("arac_ortak", new CY.Veri.Kayit
        {
            ["arac_id"] = aracOctavia, ["ortak_id"] = yatirimciOrtak, ["pay_yuzde"] = 30, ["sermaye_katkisi"] = 324000, ["sermaye_kasaya"] = 1,
        }, null, null, ctx.secenek);
        ctx.app.Kaydet("arac_ortak", new CY.Veri.Kayit
        {
            ["arac_id"] = aracOctavia, ["ortak_id"] = null, ["pay_yuzde"] = 30, ["sermaye_katkisi"] = 324000, ["sermaye_kasaya"] = 0,
            ["not"] = "Galerinin payı",
        }, null, null, ctx.secenek);
        // The 40% partner pays this maintenance expense through the odeyen override.
        MasrafEkle(aracOctavia, "bakim_yag", 8400m, -86, servis,
            new CY.Veri.Kayit { ["odeyen"] = "ortak", ["odeyen_ortak_id"] = ortak2 }, ref ctx);
        MasrafEkle(aracOctavia, "kuafor_temizlik", 3800m, -85, kuafor, null, ref ctx);
        FiyatKilidi(aracOctavia, 1249000, 1215000, ref ctx);
        // Inspected at -36, one day before the -35 sale, with the fee paid by the buyer.
        EkspertizEkle(aracOctavia, "satis_oncesi", -36, 118400, new CY.Veri.Kayit { ["ucreti_odeyen"] = "alici" }, ref ctx);
        // A single noter_guvenli_odeme payment equal to the full 1235000 price, matching
        // guvenli_odeme 1 on the sale.
        ctx.app.Kaydet("satis", new CY.Veri.Kayit
        {
            ["arac_id"] = aracOctavia,
            ["alici_id"] = musteriler[2],
            ["satis_tarihi"] = G(-35), ["teslim_tarihi"] = G(-35), ["teslim_km"] = 118450,
            ["satis_bedeli"] = 1235000, ["danisman"] = ctx.uSatis,
            ["durum"] = "tamamlandi",
            ["noter_adi"] = "Bursa 3. Noterliği", ["noter_yevmiye_no"] = "61902", ["noter_tarihi"] = G(-35),
            ["guvenli_odeme"] = 1,
            ["fatura_durumu"] = "entegratore_aktarildi",
        }, null, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "noter_guvenli_odeme", ["tutar"] = 1235000, ["tarih"] = G(-35), ["hesap"] = "banka_1" },
        }), ctx.secenek);
        // Called only after the sale is saved, with the 40% share row's id, banka_1, and a date
        // five days after the sale.
        Gk.OrtakHesaplas(ctx.app, ortakSatiri, "banka_1", G(-30));

        // --- Citroën C-Elysée: kaporalı, takaslı satış; takas araç stoğa alınır ---
        var aracElysee = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "VF7", ["marka"] = "Citroën", ["model"] = "C-Elysée 1.6 HDi", ["paket"] = "Feel", ["model_yili"] = yil - 8,
            ["kasa_tipi"] = "sedan", ["yakit"] = "dizel", ["vites"] = "manuel", ["motor_hacmi"] = 1560, ["renk"] = "Beyaz",
            ["km_alis"] = 141500, ["ilk_tescil_tarihi"] = (yil - 8).ToString(Inv) + "-03-15",
            ["boyali_parcalar"] = "sol_on_kapi,sol_arka_kapi", ["tramer_tutari"] = 7300,
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[3], ["alis_tarihi"] = G(-60), ["alis_bedeli"] = 585000 }, null, ref ctx);
        MasrafEkle(aracElysee, "boya", 7500m, -57, boyaci, null, ref ctx);
        FiyatKilidi(aracElysee, 659000, 640000, ref ctx);
        // A 20000 deposit at -25 with anlasilan_fiyat 655000. Its id is stored on the sale below,
        // whose kapora_mahsup payment uses the same 20000.
        var kaporaElysee = ctx.app.Kaydet("kapora", new CY.Veri.Kayit
        {
            ["arac_id"] = aracElysee, ["musteri_id"] = musteriler[3],
            ["tarih"] = G(-25), ["tutar"] = 20000, ["odeme_turu"] = "nakit", ["hesap"] = "kasa",
            ["anlasilan_fiyat"] = 655000, ["gecerlilik_tarihi"] = G(-18),
            ["iade_kosulu"] = "iade_edilir", ["durum"] = "aktif",
        }, null, null, ctx.secenek);
        EkspertizEkle(aracElysee, "satis_oncesi", -21, 141900,
            new CY.Veri.Kayit { ["boyali_parcalar"] = "sol_on_kapi,sol_arka_kapi", ["tramer_tutari"] = 7300 }, ref ctx);
        // The payments, 20000 deposit offset + 330000 trade-in + 305000 cash, total the 655000
        // agreed price. The takas_* fields describe the vehicle taken in part-exchange.
        ctx.app.Kaydet("satis", new CY.Veri.Kayit
        {
            ["arac_id"] = aracElysee,
            ["alici_id"] = musteriler[3],
            ["kapora_id"] = kaporaElysee,
            ["satis_tarihi"] = G(-20), ["teslim_tarihi"] = G(-20), ["teslim_km"] = 142000,
            ["satis_bedeli"] = 655000, ["danisman"] = ctx.uSatis,
            ["durum"] = "tamamlandi",
            ["takas_plaka"] = CY.Veri.Demo.Plaka("16"), ["takas_marka"] = "Opel", ["takas_model"] = "Corsa 1.4 Enjoy",
            ["takas_model_yili"] = 2014, ["takas_km"] = 168000,
            ["noter_adi"] = "Bursa 7. Noterliği", ["noter_yevmiye_no"] = "50218", ["noter_tarihi"] = G(-20),
        }, null, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "kapora_mahsup", ["tutar"] = 20000, ["tarih"] = G(-20) },
            new CY.Veri.Kayit { ["odeme_turu"] = "takas", ["tutar"] = 330000, ["tarih"] = G(-20) },
            new CY.Veri.Kayit { ["odeme_turu"] = "nakit", ["tutar"] = 305000, ["tarih"] = G(-20), ["hesap"] = "kasa" },
        }), ctx.secenek);
        // Reads back the takas_arac_id stored on this vehicle's sale row. A result of 0 is treated
        // as no trade-in vehicle, and the whole block is skipped.
        var takasArac = ctx.app.Db.DegerTam("SELECT `takas_arac_id` FROM `satis` WHERE `arac_id` = ?", aracElysee);
        if (takasArac != 0)
        {
            // Fills in the trade-in vehicle's remaining details and prices by id. This update
            // doesn't set durum.
            ctx.app.Kaydet("arac", new CY.Veri.Kayit { ["yakit"] = "benzin", ["vites"] = "manuel", ["renk"] = "Kırmızı", ["ilk_tescil_tarihi"] = "2014-06-11",
                ["kasa_tipi"] = "hatchback", ["ilan_fiyati"] = 389000, ["taban_fiyat"] = 375000,
                ["boyali_parcalar"] = "arka_tampon", ["tramer_tutari"] = 3100 }, takasArac, null, ctx.secenek);
            MasrafEkle(takasArac, "kuafor_temizlik", 3000m, -17, kuafor, null, ref ctx);
            // A fee with no supplier. ek sets kdv_orani to 0 and kdv_indirilebilir to 0, replacing
            // the 20 and 1 defaults.
            MasrafEkle(takasArac, "muayene", 1950m, -16, null, new CY.Veri.Kayit { ["kdv_indirilebilir"] = 0, ["kdv_orani"] = 0 }, ref ctx);
            // After the -16 muayene fee, the vehicle's muayene_bitis moves 714 days ahead.
            ctx.app.Kaydet("arac", new CY.Veri.Kayit { ["muayene_bitis"] = G(714) }, takasArac, null, ctx.secenek);
        }

        // --- BMW 3.20i: krediyle ve aracı komisyonlu satış ---
        var aracBmw = AracKaydet(new CY.Veri.Kayit
        {
            ["plaka"] = CY.Veri.Demo.Plaka("16"), ["wmi"] = "WBA", ["marka"] = "BMW", ["model"] = "3.20i ED", ["paket"] = "Sport Line", ["model_yili"] = yil - 9,
            ["kasa_tipi"] = "sedan", ["yakit"] = "benzin", ["vites"] = "otomatik", ["motor_hacmi"] = 1597, ["renk"] = "Beyaz",
            ["km_alis"] = 120500, ["ilk_tescil_tarihi"] = (yil - 9).ToString(Inv) + "-08-21",
            ["servis_bakimli"] = 1,
        }, new CY.Veri.Kayit { ["satici_id"] = saticilar[4], ["alis_tarihi"] = G(-45), ["alis_bedeli"] = 1480000 }, null, ref ctx);
        MasrafEkle(aracBmw, "bakim_yag", 14500m, -42, servis, null, ref ctx);
        // Listing fee with a null tedarikci_id, since no supplier account is involved.
        MasrafEkle(aracBmw, "ilan_ucreti", 2400m, -40, null, null, ref ctx);
        FiyatKilidi(aracBmw, 1665000, 1630000, ref ctx);
        // The payments, 600000 bank loan + 1045000 transfer, total the 1645000 satis_bedeli. The
        // loan goes to banka_2, the only use of that account in this file, and araci_komisyonu
        // records 10000.
        ctx.app.Kaydet("satis", new CY.Veri.Kayit
        {
            ["arac_id"] = aracBmw,
            ["alici_id"] = musteriler[4],
            ["satis_tarihi"] = G(-8), ["teslim_tarihi"] = G(-7), ["teslim_km"] = 121000,
            ["satis_bedeli"] = 1645000, ["araci_komisyonu"] = 10000, ["danisman"] = ctx.uSatis,
            ["durum"] = "tamamlandi",
            ["noter_adi"] = "Bursa 12. Noterliği", ["noter_yevmiye_no"] = "31840", ["noter_tarihi"] = G(-7),
        }, null, Odeme(new[]
        {
            new CY.Veri.Kayit { ["odeme_turu"] = "banka_kredisi", ["tutar"] = 600000, ["tarih"] = G(-7), ["hesap"] = "banka_2", ["aciklama"] = "Garanti BBVA taşıt kredisi" },
            new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = 1045000, ["tarih"] = G(-8), ["hesap"] = "banka_1" },
        }), ctx.secenek);

        // --- Talepler ---
        var talep1 = TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[5],
            ["kaynak"] = "sahibinden", ["marka"] = "Volkswagen", ["model"] = "Golf", ["min_model_yili"] = 2018, ["max_km"] = 120000, ["vites"] = "otomatik",
            ["butce_min"] = 1000000, ["butce_max"] = 1150000, ["takas_var"] = 1, ["kredi_istiyor"] = 1,
            ["takas_arac_bilgisi"] = "2014 Hyundai Accent Blue 1.6 CRDi, 152.000 km",
            ["durum"] = "yeni", ["sonraki_arama"] = G(0), ["notlar"] = "Hafta sonu eşiyle gelip test sürüşü yapmak istiyor.",
        }, ref ctx);
        // talep1, talep2 and talep3 keep their ids because offers below refer to them through
        // talep_id. The other leads are saved without keeping an id.
        var talep2 = TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[6],
            ["kaynak"] = "telefon", ["marka"] = "Renault", ["yakit"] = "dizel",
            ["butce_min"] = 750000, ["butce_max"] = 900000, ["kredi_istiyor"] = 1,
            ["durum"] = "arandi", ["sonraki_arama"] = G(1),
        }, ref ctx);
        // sonraki_arama G(-2) puts this lead's next call two days in the past.
        TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[7],
            ["kaynak"] = "instagram", ["vites"] = "otomatik", ["min_model_yili"] = 2020,
            ["butce_min"] = 1000000, ["butce_max"] = 1250000,
            ["durum"] = "beklemede", ["sonraki_arama"] = G(-2), ["notlar"] = "SUV ya da sedan, otomatik şart.",
        }, ref ctx);
        // A lost lead with a kayip_nedeni and no sonraki_arama.
        TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[8],
            ["kaynak"] = "vitrin", ["marka"] = "Fiat", ["model"] = "Egea",
            ["butce_min"] = 700000, ["butce_max"] = 850000, ["kredi_istiyor"] = 1,
            ["durum"] = "kaybedildi", ["kayip_nedeni"] = "kredi_cikmadi",
        }, ref ctx);
        // Same customer as the second sale, with durum satisa_dondu.
        TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[1], ["kaynak"] = "arabam", ["marka"] = "Ford", ["model"] = "Focus",
            ["butce_max"] = 1000000,
            ["durum"] = "satisa_dondu",
        }, ref ctx);
        var talep3 = TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[0],
            ["kaynak"] = "referans", ["marka"] = "Toyota", ["model"] = "Corolla", ["vites"] = "otomatik",
            ["butce_min"] = 1100000, ["butce_max"] = 1250000, ["kredi_istiyor"] = 1,
            ["durum"] = "yeni", ["sonraki_arama"] = G(0),
        }, ref ctx);
        // The defaults add danisman and a random tarih between 1 and 20 days back to every lead.
        TalepKaydet(new CY.Veri.Kayit
        {
            ["musteri_id"] = musteriler[2],
            ["kaynak"] = "web_sitesi", ["marka"] = "Hyundai", ["model"] = "i20",
            ["butce_min"] = 850000, ["butce_max"] = 1000000,
            ["durum"] = "arandi", ["sonraki_arama"] = G(3),
        }, ref ctx);

        // --- Teklifler ---
        var teklif1 = TeklifKaydet(new CY.Veri.Kayit
        {
            ["arac_id"] = aracGolf, ["musteri_id"] = musteriler[5], ["talep_id"] = talep1,
            ["tarih"] = G(-3), ["gecerlilik_tarihi"] = G(0),
            ["satis_fiyati"] = 1125000, ["indirim"] = 25000, ["takas_var"] = 1,
            ["takas_plaka"] = CY.Veri.Demo.Plaka("16"), ["takas_marka"] = "Hyundai", ["takas_model"] = "Accent Blue 1.6 CRDi",
            ["takas_model_yili"] = 2014, ["takas_km"] = 152000,
            ["takas_tahmini_satis"] = 520000, ["takas_hazirlik_masrafi"] = 15000, ["takas_hedef_kar"] = 30000,
            ["verilen_takas_bedeli"] = 480000, ["pesinat"] = 200000,
            ["banka"] = "Garanti BBVA", ["aylik_faiz"] = 3.49m, ["vade_ay"] = 24, ["tahsis_ucreti"] = 5000,
            ["durum"] = "kabul",
        }, ref ctx);
        // The satis_fiyati of 849000 minus the indirim of 9000 gives 840000. This offer is linked
        // to talep2.
        TeklifKaydet(new CY.Veri.Kayit
        {
            ["arac_id"] = aracClio, ["musteri_id"] = musteriler[6], ["talep_id"] = talep2,
            ["tarih"] = G(-1), ["gecerlilik_tarihi"] = G(1),
            ["satis_fiyati"] = 849000, ["indirim"] = 9000, ["pesinat"] = 600000,
            ["banka"] = "Ziraat Bankası", ["aylik_faiz"] = 3.29m, ["vade_ay"] = 24, ["tahsis_ucreti"] = 2500,
            ["durum"] = "gonderildi",
        }, ref ctx);
        // A cash offer whose pesinat of 1075000 equals the 1095000 price minus the 20000 discount.
        TeklifKaydet(new CY.Veri.Kayit
        {
            ["arac_id"] = aracDuster, ["musteri_id"] = musteriler[7],
            ["tarih"] = G(0), ["gecerlilik_tarihi"] = G(2),
            ["satis_fiyati"] = 1095000, ["indirim"] = 20000, ["pesinat"] = 1075000,
            ["durum"] = "hazirlandi", ["aciklama"] = "Nakit alım; teslim öncesi yeni ekspertiz.",
        }, ref ctx);
        // A rejected offer whose validity ended at -29. The same customer's deposit on this
        // vehicle follows at -30.
        TeklifKaydet(new CY.Veri.Kayit
        {
            ["arac_id"] = aracEgea, ["musteri_id"] = musteriler[8],
            ["tarih"] = G(-32), ["gecerlilik_tarihi"] = G(-29),
            ["satis_fiyati"] = 815000, ["indirim"] = 15000, ["pesinat"] = 300000,
            ["banka"] = "VakıfBank", ["aylik_faiz"] = 3.39m, ["vade_ay"] = 36,
            ["durum"] = "red",
        }, ref ctx);
        // No indirim is given here, so TeklifKaydet's default of 0 fills it. This offer is linked
        // to talep3.
        TeklifKaydet(new CY.Veri.Kayit
        {
            ["arac_id"] = aracCorolla, ["musteri_id"] = musteriler[0], ["talep_id"] = talep3,
            ["tarih"] = G(0), ["gecerlilik_tarihi"] = G(3),
            ["satis_fiyati"] = 1195000, ["pesinat"] = 800000, ["banka"] = "İş Bankası",
            ["aylik_faiz"] = 3.45m, ["vade_ay"] = 24, ["tahsis_ucreti"] = 4000,
            ["durum"] = "hazirlandi",
        }, ref ctx);

        // --- Kaporalar: biri yarısı iade edildi, biri kredi onayı bekliyor ---
        var kapora2 = ctx.app.Kaydet("kapora", new CY.Veri.Kayit
        {
            ["arac_id"] = aracEgea, ["musteri_id"] = musteriler[8],
            ["tarih"] = G(-30), ["tutar"] = 15000, ["odeme_turu"] = "nakit", ["hesap"] = "kasa",
            ["anlasilan_fiyat"] = 800000, ["gecerlilik_tarihi"] = G(-23),
            ["iade_kosulu"] = "yarisi_iade", ["durum"] = "aktif",
        }, null, null, ctx.secenek);
        // The deposit is first saved as aktif, and this second save updates it by id to
        // iade_edildi with an explanatory note.
        ctx.app.Kaydet("kapora", new CY.Veri.Kayit { ["durum"] = "iade_edildi", ["not"] = "Kredi çıkmadı; sözleşme gereği yarısı iade edildi." }, kapora2, null, ctx.secenek);
        // A deposit tied to teklif1. Its anlasilan_fiyat of 1100000 equals that offer's 1125000
        // price minus its 25000 discount.
        ctx.app.Kaydet("kapora", new CY.Veri.Kayit
        {
            ["arac_id"] = aracGolf, ["musteri_id"] = musteriler[5], ["teklif_id"] = teklif1,
            ["tarih"] = G(-1), ["tutar"] = 30000, ["odeme_turu"] = "havale_eft", ["hesap"] = "banka_1",
            ["anlasilan_fiyat"] = 1100000, ["gecerlilik_tarihi"] = G(4), ["iade_kosulu"] = "iade_edilir", ["durum"] = "aktif",
            ["not"] = "Kredi onayı bekleniyor.",
        }, null, null, ctx.secenek);

        // --- Kasa: dönem başı devirler ve genel giderler ---
        KasaHareketi(new CY.Veri.Kayit
        {
            ["tarih"] = G(-160), ["yon"] = "giris", ["kaynak_tur"] = "diger_gelir", ["tutar"] = 11500000,
            ["aciklama"] = "Dönem başı banka devir bakiyesi",
        }, ref ctx);
        // The first two movements override KasaHareketi's defaults to giris with kaynak_tur
        // diger_gelir. The first keeps the default hesap banka_1, while this one goes to kasa.
        KasaHareketi(new CY.Veri.Kayit
        {
            ["tarih"] = G(-160), ["yon"] = "giris", ["kaynak_tur"] = "diger_gelir", ["hesap"] = "kasa", ["tutar"] = 150000,
            ["aciklama"] = "Dönem başı kasa devri",
        }, ref ctx);
        // Five monthly cycles, 30 days apart. Each pass writes rent on day gun, salaries on gun +
        // 1 and utilities on gun + 3 (for example -125, -124 and -122 on the first pass), giving
        // 15 outgoing rows in all.
        foreach (var gun in new[] { -125, -95, -65, -35, -5 })
        {
            KasaHareketi(new CY.Veri.Kayit { ["tarih"] = G(gun), ["tutar"] = 45000, ["gider_kategorisi"] = "kira", ["aciklama"] = "Galeri kirası" }, ref ctx);
            KasaHareketi(new CY.Veri.Kayit { ["tarih"] = G(gun + 1), ["tutar"] = 76000, ["gider_kategorisi"] = "personel", ["aciklama"] = "Personel maaşları" }, ref ctx);
            // The utilities amount is drawn between 3800 and 5200 on each pass.
            KasaHareketi(new CY.Veri.Kayit { ["tarih"] = G(gun + 3), ["tutar"] = CY.Veri.Demo.Sayi(3800, 5200), ["gider_kategorisi"] = "elektrik_su", ["aciklama"] = "Elektrik ve su" }, ref ctx);
        }
        KasaHareketi(new CY.Veri.Kayit { ["tarih"] = G(-20), ["tutar"] = 12500, ["gider_kategorisi"] = "reklam", ["aciklama"] = "İlan sitesi kurumsal mağaza paketi" }, ref ctx);
        // Paid from kasa through the override, unlike the other general expenses, which use the
        // default banka_1.
        KasaHareketi(new CY.Veri.Kayit { ["tarih"] = G(-10), ["tutar"] = 2400, ["gider_kategorisi"] = "yemek", ["hesap"] = "kasa", ["aciklama"] = "Müşteri ikramı (çay, kahve)" }, ref ctx);
    }

    /// <summary>
    /// Invariant culture for converting numbers to strings, so years and notary numbers get no
    /// culture-specific formatting. As a static readonly field, it is initialized before first use
    /// even though it is declared after Yukle.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Adds il, kvkk_onay and a random consent date 5 to 200 days back to any account record
    /// lacking them, then saves it to cari and returns the new id. The random draw happens even
    /// when the caller set kvkk_onay_tarihi, because the defaults record is built before Ek runs.
    /// </summary>
    static long CariKaydet(CY.Veri.Kayit v, ref Baglam b)
    {
        var kayit = Ek(v, new CY.Veri.Kayit
        {
            ["il"] = "Bursa",
            ["kvkk_onay"] = 1,
            ["kvkk_onay_tarihi"] = G(-(int)CY.Veri.Demo.Sayi(5, 200)),
        });
        return b.app.Kaydet("cari", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// Saves a vehicle and then its purchase row with payments, returning the vehicle id. The alis
    /// record must contain alis_tarihi, which is copied into the vehicle, the default payment and
    /// noter_tarihi.
    /// </summary>
    static long AracKaydet(CY.Veri.Kayit arac, CY.Veri.Kayit alis, List<CY.Veri.Kayit> odemeler, ref Baglam b)
    {
        // wmi is only a chassis-number prefix. It falls back to NM0 when missing and is removed so
        // that it isn't saved as a vehicle field.
        var wmi = arac.MetinVeyaNull("wmi") ?? "NM0";
        arac.Remove("wmi");
        // The default durum is alim_asamasinda, and sorumlu is the preparation user. sasi_no is
        // generated, and its random characters are drawn, even when the caller already supplied a
        // value.
        var aracKaydi = Ek(arac, new CY.Veri.Kayit
        {
            ["durum"] = "alim_asamasinda",
            ["konum"] = "galeri",
            ["anahtar_sayisi"] = 2,
            ["rehin_haciz"] = "yok",
            ["sasi_no"] = Vin(wmi),
            ["sorumlu"] = b.uHazirlik,
            ["alis_tarihi"] = alis["alis_tarihi"],
        });
        // The vehicle is saved first because the purchase row needs its id as arac_id.
        var id = b.app.Kaydet("arac", aracKaydi, null, null, b.secenek);
        // For example, 860000 + 172000 = 1032000 for the invoiced purchase. This total is used
        // only when the caller passes no payment list.
        var toplam = alis.Ondalik("alis_bedeli") + alis.Ondalik("fatura_kdv");
        if (odemeler == null)
        {
            odemeler = new List<CY.Veri.Kayit>
            {
                new CY.Veri.Kayit { ["odeme_turu"] = "havale_eft", ["tutar"] = toplam, ["tarih"] = alis["alis_tarihi"], ["hesap"] = "banka_1" },
            };
        }
        // The defaults make a purchase bireysel and kdvsiz_bireysel with no debts. The notary name
        // and yevmiye number are random, and noter_ucreti defaults to 2850.
        var alisKaydi = Ek(alis, new CY.Veri.Kayit
        {
            ["arac_id"] = id,
            ["alis_turu"] = "bireysel",
            ["kdv_rejimi"] = "kdvsiz_bireysel",
            ["durum"] = "tamamlandi",
            ["borc_sorgu_yapildi"] = 1,
            ["borclar_kimde"] = "borc_yok",
            ["noter_adi"] = "Bursa " + CY.Veri.Demo.Sayi(1, 24) + ". Noterliği",
            ["noter_yevmiye_no"] = CY.Veri.Demo.Sayi(10000, 99999).ToString(Inv),
            ["noter_tarihi"] = alis["alis_tarihi"],
            ["noter_ucreti"] = 2850,
        });
        // The payment list goes in Kaydet's fourth argument, alongside the purchase row.
        b.app.Kaydet("arac_alis", alisKaydi, null, odemeler, b.secenek);
        return id;
    }

    /// <summary>
    /// Saves one expense row for a vehicle, dated gun days from today, and returns its id. Because
    /// the arguments are merged as defaults, fields in ek override even arac_id, masraf_turu, tutar
    /// and tarih. A null tedarikci is stored as null.
    /// </summary>
    static long MasrafEkle(long arac, string tur, decimal tutar, int gun, long? tedarikci, CY.Veri.Kayit ek, ref Baglam b)
    {
        var kayit = Ek(ek ?? new CY.Veri.Kayit(), new CY.Veri.Kayit
        {
            ["arac_id"] = arac,
            ["masraf_turu"] = tur,
            ["tutar"] = tutar,
            ["tarih"] = G(gun),
            ["tedarikci_id"] = tedarikci,
            ["kdv_orani"] = 20,
            ["kdv_indirilebilir"] = 1,
            ["maliyete_dahil"] = 1,
            ["odeyen"] = "galeri",
            ["odeme_durumu"] = "odendi",
            ["hesap"] = "kasa",
        });
        return b.app.Kaydet("arac_masraf", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// Saves an inspection report linked to b.eksper, with a rapor_no made of GE- and a random
    /// number between 10000 and 99999. The fee is a fixed 3750 paid by galeri, and the airbag and
    /// engine conditions are fixed, unless ek overrides them.
    /// </summary>
    static long EkspertizEkle(long arac, string tur, int gun, long km, CY.Veri.Kayit ek, ref Baglam b)
    {
        var kayit = Ek(ek ?? new CY.Veri.Kayit(), new CY.Veri.Kayit
        {
            ["arac_id"] = arac,
            ["tur"] = tur,
            ["rapor_no"] = "GE-" + CY.Veri.Demo.Sayi(10000, 99999),
            ["firma_id"] = b.eksper,
            ["tse_belgeli"] = 1,
            ["rapor_tarihi"] = G(gun),
            ["km"] = km,
            ["ucret"] = 3750,
            ["ucreti_odeyen"] = "galeri",
            ["airbag_durumu"] = "saglam",
            ["motor_durumu"] = "iyi",
        });
        return b.app.Kaydet("ekspertiz", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// Updates an existing vehicle by id, setting durum to satista along with the listing and floor
    /// prices. Nothing is returned, since the caller already holds the id.
    /// </summary>
    static void FiyatKilidi(long id, decimal ilan, decimal taban, ref Baglam b)
    {
        b.app.Kaydet("arac", new CY.Veri.Kayit { ["durum"] = "satista", ["ilan_fiyati"] = ilan, ["taban_fiyat"] = taban }, id, null, b.secenek);
    }

    /// <summary>
    /// Leads default to the sales user as danisman and a random tarih between 1 and 20 days back.
    /// The saved id is returned so that offers can reference it.
    /// </summary>
    static long TalepKaydet(CY.Veri.Kayit v, ref Baglam b)
    {
        var kayit = Ek(v, new CY.Veri.Kayit
        {
            ["danisman"] = b.uSatis,
            ["tarih"] = G(-(int)CY.Veri.Demo.Sayi(1, 20)),
        });
        return b.app.Kaydet("talep", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// Offers default to the sales user, a zero discount, zero down payment and zero trade-in
    /// value, with takas_kdv_orani 20. Fields the caller set, such as a nonzero indirim, are kept.
    /// </summary>
    static long TeklifKaydet(CY.Veri.Kayit v, ref Baglam b)
    {
        var kayit = Ek(v, new CY.Veri.Kayit
        {
            ["danisman"] = b.uSatis,
            ["indirim"] = 0,
            ["pesinat"] = 0,
            ["verilen_takas_bedeli"] = 0,
            ["takas_kdv_orani"] = 20,
        });
        return b.app.Kaydet("teklif", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// The defaults make a movement an outgoing general expense from banka_1, and callers pass yon,
    /// kaynak_tur or hesap to change that. The saved id isn't returned.
    /// </summary>
    static void KasaHareketi(CY.Veri.Kayit v, ref Baglam b)
    {
        var kayit = Ek(v, new CY.Veri.Kayit
        {
            ["yon"] = "cikis",
            ["kaynak_tur"] = "genel_gider",
            ["hesap"] = "banka_1",
        });
        b.app.Kaydet("kasa_hareket", kayit, null, null, b.secenek);
    }

    /// <summary>
    /// A mutable struct passed by ref, so the helpers read the fields Yukle set without copying. It
    /// holds the app, the shared save options and three ids, each of which is 0 until assigned.
    /// </summary>
    struct Baglam
    {
        public CY.Veri.Uygulama app;
        public CY.Veri.KaydetSecenek secenek;
        public long uHazirlik;
        /// <summary>
        /// The inspection firm's cari id, read by EkspertizEkle as firma_id.
        /// </summary>
        public long eksper;
        public long uSatis;
    }
}
