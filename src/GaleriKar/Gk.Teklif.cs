/*
 * Holds the record hooks and text builders for offers, deposits, lead matching and listing shares,
 * plus a reverse calculation of the highest purchase price. TeklifOnce and KaporaOnce fill
 * defaults, validate and derive fields on the record before it is saved. TeklifSonra and
 * KaporaSonra then update related records: the lead status, cash rows and the car's status.
 * KaporaSonra removes and rewrites a deposit's cash rows on every save, so repeated saves do not
 * pile up rows. Lead matching scores each candidate out of 100 and keeps those at or above a
 * threshold.
 */
using System.Globalization;
using System.Text;
using CY.Veri;

namespace GaleriKar;

// Teklif, kapora, talep eşleştirme, paylaşım metinleri ve en fazla alış geri hesabı.
public static partial class Gk
{
    // ---------------------------------------------------------------- en fazla alış

    /// <summary>
    /// Hedef kâr ve masraf korunarak verilebilecek en yüksek alış fiyatı. Özel matrah rejiminde
    /// beklenen − (kâr + masraf) × (1 + oran); faturalı / tam bedel rejimlerinde beklenen / (1 + oran) − kâr − masraf.
    /// </summary>
    public static decimal MaxAlis(decimal beklenen, decimal kar, decimal masraf, string alisRejimi, decimal oran)
    {
        // k turns a percentage into a multiplier, e.g. oran 20 gives 1.20. With beklenen 600000,
        // kar 30000, masraf 20000: the ozel_matrah branch gives 600000 − 50000 × 1.2 = 540000, and
        // the other branch gives 600000 / 1.2 − 50000 = 450000.
        decimal k = 1m + oran / 100m;
        return RejimSat(alisRejimi) == "ozel_matrah"
            ? Yuvarla(beklenen - (kar + masraf) * k, 2)
            : Yuvarla(beklenen / k - kar - masraf, 2);
    }

    // ---------------------------------------------------------------- teklif

    // Taşıt kredisi kredi / fiyat sınırları (BDDK bantları): fiyat üst sınırı → en çok oran.
    private static readonly (decimal Ust, decimal Oran)[] KrediBantlari =
    {
        (400000m, 70m), (800000m, 50m), (1200000m, 30m), (2000000m, 20m), (decimal.MaxValue, 0m),
    };

    /// <summary>
    /// Teklif kaydı öncesi: önerilen takas bedeli, kredi tutarı, takas zararı ve kredi oranı uyarıları,
    /// BSMV + KKDF dahil aylık taksit, toplam geri ödeme, tarih ve geçerlilik.
    /// </summary>
    public static void TeklifOnce(Kayit t, Kayit eski, Uygulama app)
    {
        // The date defaults first because the validity date on the next line counts its days from
        // it (3 days unless the setting says otherwise).
        if (string.IsNullOrEmpty(t.Metin("tarih"))) t["tarih"] = Bugun();
        if (string.IsNullOrEmpty(t.Metin("gecerlilik_tarihi")))
            t["gecerlilik_tarihi"] = GunEkle(t.Metin("tarih"), (int)AyarTam(app, "teklif_gecerlilik_gun", 3));
        if (string.IsNullOrEmpty(t.Metin("durum"))) t["durum"] = "hazirlandi";

        // Net offer price after discount; both the credit amount and the credit band lookup use
        // this value.
        decimal fiyat = t.Ondalik("satis_fiyati") - t.Ondalik("indirim");
        var uyarilar = new List<string>();

        bool takas = t.Bool("takas_var");
        // A trade-in value left on a record whose takas_var is off is ignored.
        decimal verilen = takas ? t.Ondalik("verilen_takas_bedeli") : 0m;
        decimal? onerilen = OnerilenTakas(t, app);
        // Stored even when null, so a suggestion from an earlier save is cleared once the trade-in
        // no longer qualifies.
        t["onerilen_takas_bedeli"] = onerilen;
        // The 0.009 margin keeps sub-kuruş rounding differences from raising a loss warning.
        if (onerilen is { } o && verilen > o + 0.009m)
            uyarilar.Add("Takastan zarar: verilen takas bedeli önerilen " + Tr.ParaBicim(o, "₺") + " değeri "
                         + Tr.ParaBicim(verilen - o, "₺") + " aşıyor.");

        // Credit is what remains after the trade-in and down payment, never below zero, e.g.
        // 900000 − 300000 − 100000 = 500000.
        decimal kredi = Yuvarla(System.Math.Max(0m, fiyat - verilen - t.Ondalik("pesinat")), 2);
        t["kredi_tutari"] = kredi;
        if (kredi > 0m)
        {
            // Bands are in ascending order, so First picks the lowest ceiling that covers the
            // price. The decimal.MaxValue entry makes sure one always matches. For a price of
            // 900000 this is (1200000, 30).
            var bant = KrediBantlari.First(b => fiyat <= b.Ust);
            // Continuing the example, 500000 / 900000 × 100 = 55.56, above 30, so the warning
            // reports a limit of 270000.
            decimal oran = Yuvarla(kredi / fiyat * 100m, 2);
            // A zero band means any credit at all is over the limit, so it gets a fixed message
            // instead of a percentage check.
            if (bant.Oran == 0m)
                uyarilar.Add("Kredi oranı: " + Tr.ParaBicim(2000000m, "₺") + " üzerindeki araçta taşıt kredisi kullandırılamaz.");
            else if (oran > bant.Oran + 0.001m)
                uyarilar.Add("Kredi oranı %" + Tr.SayiKisa(oran, 2) + ": bu fiyattaki araçta sınır %" + Tr.SayiKisa(bant.Oran, 2)
                             + " (en çok " + Tr.ParaBicim(Yuvarla(fiyat * bant.Oran / 100m, 2), "₺") + ").");
        }
        // All warnings go into one field; null when there are none, which clears an old warning.
        t["kredi_limit_uyarisi"] = uyarilar.Count > 0 ? string.Join(" ", uyarilar) : null;

        int vade = (int)t.Tam("vade_ay");
        if (kredi > 0m && vade > 0)
        {
            // Faize BSMV + KKDF eklenir: efektif aylık oran = faiz × (1 + (BSMV + KKDF) / 100).
            double vergi = (double)(AyarSayi(app, "bsmv_orani", 15) + AyarSayi(app, "kkdf_orani", 15)) / 100.0;
            // BSMV and KKDF are added on top of the rate, e.g. 3% interest with the default 15 +
            // 15 gives 0.03 × 1.30 = 0.039 a month.
            double r = (double)t.Ondalik("aylik_faiz") / 100.0 * (1.0 + vergi);
            double ana = (double)kredi;
            // Standard annuity formula; at zero or negative rate the principal is split evenly,
            // e.g. 120000 over 12 months is 10000.
            double taksit = r <= 0 ? ana / vade : ana * r * System.Math.Pow(1 + r, vade) / (System.Math.Pow(1 + r, vade) - 1.0);
            decimal aylik = Yuvarla((decimal)taksit, 2);
            t["aylik_taksit"] = aylik;
            // The total is the rounded instalment times the term plus the allocation fee; the down
            // payment is not included.
            t["toplam_geri_odeme"] = Yuvarla(aylik * vade + t.Ondalik("tahsis_ucreti"), 2);
        }
        else
        {
            // Cleared when there is no credit or no term, so figures from an earlier save do not
            // stay on the record.
            t["aylik_taksit"] = null;
            t["toplam_geri_odeme"] = null;
        }
    }

    // Takas aracının tahmini satışından hazırlık masrafı ve hedef kâr, KDV'siyle düşülür.
    private static decimal? OnerilenTakas(Kayit t, Uygulama app)
    {
        // Null means no suggestion. TeklifOnce then skips the loss warning, and TeklifKar counts
        // no trade-in loss.
        if (!t.Bool("takas_var") || t.Ondalik("takas_tahmini_satis") <= 0m) return null;
        // An explicit rate on the offer wins; otherwise the passenger-car special-base rate
        // setting is used, default 20.
        decimal oran = string.IsNullOrEmpty(t.Metin("takas_kdv_orani"))
            ? AyarSayi(app, "ozel_matrah_orani_binek", 20)
            : t.Ondalik("takas_kdv_orani");
        // Example: estimate 400000, preparation 10000, target profit 20000, rate 20 gives 400000 −
        // 30000 × 1.2 = 364000.
        return Yuvarla(t.Ondalik("takas_tahmini_satis")
                       - (t.Ondalik("takas_hazirlik_masrafi") + t.Ondalik("takas_hedef_kar")) * (1m + oran / 100m), 2);
    }

    /// <summary>Gönderilen ya da kabul edilen teklifin "yeni" talebi "arandı" olur: müşteriye ulaşılmıştır.</summary>
    public static void TeklifSonra(Kayit t, Kayit eski, Uygulama app)
    {
        long talepId = t.Tam("talep_id");
        // Acts only when a lead is linked and the offer has been sent or accepted.
        if (talepId == 0 || t.Metin("durum") is not ("gonderildi" or "kabul")) return;
        var talep = app.Bul("talep", talepId);
        // Only a lead still at "yeni" is moved, so leads already further along are never pulled
        // back.
        if (talep != null && talep.Metin("durum") == "yeni")
            app.Kaydet("talep", new Kayit { ["durum"] = "arandi" }, talepId, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Galerinin tahmini kârı: KDV hariç teklif fiyatı − aracın maliyeti − takas zararı; maliyet yoksa null.</summary>
    public static decimal? TeklifKar(Uygulama app, Kayit t)
    {
        // Arac is used rather than a plain lookup because AracKdv needs the merged arac_maliyet
        // fields.
        var a = Arac(app, t.Tam("arac_id"));
        // With no recorded cost a profit figure would be meaningless, so null is returned.
        if (a == null || a.Ondalik("toplam_maliyet") <= 0m) return null;
        var kdv = AracKdv(app, a, t.Ondalik("satis_fiyati") - t.Ondalik("indirim"));
        decimal zarar = 0m;
        // Loss counts only when a suggestion was stored, and it is floored at zero: paying less
        // than suggested adds nothing to profit.
        if (t.Bool("takas_var") && !string.IsNullOrEmpty(t.Metin("onerilen_takas_bedeli")))
            zarar = System.Math.Max(0m, t.Ondalik("verilen_takas_bedeli") - t.Ondalik("onerilen_takas_bedeli"));
        // Example: KDV-exclusive price 500000, cost 430000, trade-in loss 10000 gives 60000.
        return Yuvarla(kdv.KdvHaric - a.Ondalik("toplam_maliyet") - zarar, 2);
    }

    /// <summary>Müşteriye gönderilen teklif metni; maliyet ve kâr içermez.</summary>
    public static string TeklifMetni(Uygulama app, Kayit t)
    {
        // A missing car becomes an empty record, so the car line prints blanks instead of failing.
        var a = app.Bul("arac", t.Tam("arac_id")) ?? new Kayit();
        var m = t.Tam("musteri_id") != 0 ? app.Bul("cari", t.Tam("musteri_id")) : null;
        decimal fiyat = t.Ondalik("satis_fiyati") - t.Ondalik("indirim");
        var s = new StringBuilder();
        s.AppendLine(m != null && !string.IsNullOrEmpty(m.Metin("unvan")) ? "Sayın " + m.Metin("unvan") + "," : "Merhaba,");
        s.AppendLine("Araç teklifimiz:");
        // Trim only strips spaces that empty parts leave at the ends; gaps in the middle stay.
        s.AppendLine((a.Metin("plaka") + " " + a.Metin("marka") + " " + a.Metin("model") + " " + a.Metin("paket")).Trim()
                     + " · " + a.Metin("model_yili") + " · " + Tr.SayiBicim(a.Tam("km_guncel"), 0) + " km");
        s.AppendLine("Satış fiyatı: " + Tr.ParaBicim(t.Ondalik("satis_fiyati"), "₺"));
        if (t.Ondalik("indirim") > 0m) s.AppendLine("İndirim: " + Tr.ParaBicim(t.Ondalik("indirim"), "₺"));
        s.AppendLine("Teklif fiyatı: " + Tr.ParaBicim(fiyat, "₺"));
        if (t.Bool("takas_var"))
            s.AppendLine("Takas aracınız (" + (t.Metin("takas_marka") + " " + t.Metin("takas_model") + " " + t.Metin("takas_model_yili")).Trim()
                         + "): " + Tr.ParaBicim(t.Ondalik("verilen_takas_bedeli"), "₺"));
        if (t.Ondalik("pesinat") > 0m) s.AppendLine("Peşinat: " + Tr.ParaBicim(t.Ondalik("pesinat"), "₺"));
        if (t.Ondalik("kredi_tutari") > 0m)
        {
            s.AppendLine("Kredi: " + Tr.ParaBicim(t.Ondalik("kredi_tutari"), "₺")
                         + (string.IsNullOrEmpty(t.Metin("banka")) ? "" : " (" + t.Metin("banka") + ")"));
            // The instalment line is shown only once TeklifOnce has computed a positive amount.
            if (t.Ondalik("aylik_taksit") > 0m)
                s.AppendLine("Taksit: " + t.Tam("vade_ay") + " ay × " + Tr.ParaBicim(t.Ondalik("aylik_taksit"), "₺")
                             + " (aylık %" + Tr.SayiKisa(t.Ondalik("aylik_faiz"), 4) + ", BSMV + KKDF dahil, banka onayına bağlıdır)");
        }
        if (!string.IsNullOrEmpty(t.Metin("gecerlilik_tarihi")))
            s.AppendLine("Teklif " + Tr.TarihBicim(t["gecerlilik_tarihi"]) + " tarihine kadar geçerlidir.");
        string firma = app.Ayar("firma_adi");
        if (!string.IsNullOrEmpty(firma)) s.Append(firma);
        // TrimEnd drops the final line break, which is left over when no company name is set.
        return s.ToString().TrimEnd();
    }

    // ---------------------------------------------------------------- kapora

    /// <summary>
    /// Kapora kaydı öncesi: tutar sıfırdan büyük; yeni kapora yalnız stokta, satılmamış araca; bir araçta tek aktif kapora.
    /// İade edilen kaporanın iade tutarı iade koşulundan yazılır.
    /// </summary>
    public static void KaporaOnce(Kayit k, Kayit eski, Uygulama app)
    {
        long aracId = k.Tam("arac_id");
        // Checked before any defaults, so a zero or negative deposit never reaches the database.
        app.Dogrula(k.Ondalik("tutar") > 0m, "Kapora tutarı sıfırdan büyük olmalı.");
        if (string.IsNullOrEmpty(k.Metin("durum"))) k["durum"] = "aktif";
        if (string.IsNullOrEmpty(k.Metin("tarih"))) k["tarih"] = Bugun();
        var arac = app.Bul("arac", aracId);
        app.Dogrula(arac != null, "Kapora için araç seçin.");
        // The stock check runs only for a new deposit or when the car changes. Re-saving a deposit
        // on a car that is now "kaporali" still passes, because that status is in Stokta too.
        if (eski == null || eski.Tam("arac_id") != aracId)
            app.Dogrula(Stokta.Contains(arac.Metin("durum")) && KesinSatis(app, aracId) == null,
                "Kapora yalnız stoktaki, satılmamış araç için alınır (araç: " + Ad(AracDurum, arac["durum"]) + ").");
        if (k.Metin("durum") == "aktif")
        {
            // The record's own id is excluded, so re-saving the one active deposit does not count
            // against itself.
            long diger = app.Db.DegerTam(
                "SELECT COUNT(*) FROM `kapora` WHERE `arac_id` = ? AND `durum` = 'aktif' AND `id` <> ?", aracId, k.Id);
            app.Dogrula(diger == 0, "Bu araçta aktif bir kapora zaten var.");
        }
        // The refund amount is set only for "iade_edildi" and is cleared for every other status.
        k["iade_tutari"] = k.Metin("durum") == "iade_edildi" ? KaporaIadesi(k) : null;
    }

    // İade koşulu: iade_edilir → tamamı, yarisi_iade → yarısı, yanar → hiç.
    private static decimal KaporaIadesi(Kayit k) => k.Metin("iade_kosulu") switch
    {
        "yanar" => 0m,
        "yarisi_iade" => Yuvarla(k.Ondalik("tutar") / 2m, 2),
        _ => k.Ondalik("tutar"),
    };

    /// <summary>Kapora kasaya / bankaya girer, iadesi çıkar; araç durumu kaporalara uyar. Kayıt değişince satırlar yeniden yazılır.</summary>
    public static void KaporaSonra(Kayit k, Kayit eski, Uygulama app)
    {
        long aracId = k.Tam("arac_id");
        string arac = app.GorunumAdi("arac", aracId);
        string musteri = k.Tam("musteri_id") != 0 ? " · " + app.GorunumAdi("cari", k.Tam("musteri_id")) : "";
        // Remove then write, so editing an amount replaces the row rather than adding one; KasaYaz
        // writes nothing for a zero amount.
        KasaSil(app, "kapora", k.Id);
        KasaYaz(app, "kapora", k.Id, KalemHesabi(k), k.Ondalik("tutar"), k.MetinVeyaNull("tarih"), "Kapora: " + arac + musteri);
        // İade satırı yeniden yazılırken ilk iade tarihi korunur.
        string iadeTarihi = app.Db.DegerMetin(
            "SELECT `tarih` FROM `kasa_hareket` WHERE `kaynak_tur` = 'kapora_iade' AND `kaynak_id` = ? LIMIT 1", k.Id);
        KasaSil(app, "kapora_iade", k.Id);
        decimal iade = k.Metin("durum") == "iade_edildi" ? KaporaIadesi(k) : 0m;
        // The negative amount makes this an outgoing row; a forfeited deposit or one that is not
        // refunded writes nothing.
        KasaYaz(app, "kapora_iade", k.Id, KalemHesabi(k), -iade, iadeTarihi, "Kapora iadesi: " + arac + musteri);
        KaporaAracDurumu(app, aracId);
        // When the deposit moves to another car, the old car is re-evaluated too, so it can leave
        // "kaporali".
        if (eski != null && eski.Tam("arac_id") != 0 && eski.Tam("arac_id") != aracId)
            KaporaAracDurumu(app, eski.Tam("arac_id"));
    }

    /// <summary>Satışa mahsup edilmiş kapora silinmez; silinen kaporanın kasa satırları da gider.</summary>
    public static void KaporaSilOnce(Kayit k, Uygulama app)
    {
        // A deposit is blocked from deletion either by its own status or by any non-cancelled sale
        // that references it.
        bool bagli = k.Metin("durum") == "satisa_mahsup" || app.Db.DegerTam(
            "SELECT COUNT(*) FROM `satis` WHERE `kapora_id` = ? AND `durum` <> 'iptal'", k.Id) > 0;
        if (bagli) throw new Hata("Satışa mahsup edilmiş kapora silinemez; önce satışı iptal edin.");
        KasaSil(app, "kapora", k.Id);
        KasaSil(app, "kapora_iade", k.Id);
    }

    /// <summary>Satılmamış araç aktif kaporası varken "kaporalı", kalmayınca yeniden "satışta" olur.</summary>
    public static void KaporaAracDurumu(Uygulama app, long aracId)
    {
        var arac = app.Bul("arac", aracId);
        if (arac == null) return;
        string durum = arac.Metin("durum");
        bool aktif = app.Db.DegerTam("SELECT COUNT(*) FROM `kapora` WHERE `arac_id` = ? AND `durum` = 'aktif'", aracId) > 0;
        string yeni = durum;
        // Only stock statuses can become "kaporali", and only "kaporali" falls back to "satista";
        // sold or returned cars are never touched.
        if (aktif && Stokta.Contains(durum)) yeni = "kaporali";
        else if (!aktif && durum == "kaporali") yeni = "satista";
        // The car is saved only when its status actually changes.
        if (yeni != durum)
            app.Kaydet("arac", new Kayit { ["durum"] = yeni }, aracId, null, KaydetSecenek.SessizSecenek);
    }

    // ---------------------------------------------------------------- talep eşleştirme

    /// <summary>Bir talep ile bir aracın eşleşmesi: 100 üzerinden puan.</summary>
    public sealed class Eslesme
    {
        public Kayit Kayit { get; init; }
        public int Puan { get; init; }
    }

    /// <summary>Aracın açık taleplerle eşleşmesi; en az puanlılar, iyiden kötüye.</summary>
    public static List<Eslesme> EslesenTalepler(Uygulama app, Kayit arac, int enAz)
    {
        // Rows come newest first. OrderByDescending is a stable sort, so among equal scores newer
        // leads stay ahead.
        return app.Listele("talep", new Kosul { ["durum"] = AcikTalep }, "id DESC")
            .Select(t => new Eslesme { Kayit = t, Puan = EslesmePuani(t, arac) })
            .Where(x => x.Puan >= enAz).OrderByDescending(x => x.Puan).ToList();
    }

    /// <summary>Talebin stoktaki araçlarla eşleşmesi; en az puanlılar, iyiden kötüye.</summary>
    public static List<Eslesme> EslesenAraclar(Uygulama app, Kayit talep, int enAz)
    {
        return app.Listele("arac", new Kosul { ["durum"] = Stokta }, "id DESC")
            .Select(a => new Eslesme { Kayit = a, Puan = EslesmePuani(talep, a) })
            .Where(x => x.Puan >= enAz).OrderByDescending(x => x.Puan).ToList();
    }

    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    private static bool Icerir(string metin, string aranan) =>
        TrKultur.CompareInfo.IndexOf(metin.Trim(), aranan.Trim(), CompareOptions.IgnoreCase) >= 0;

    /// <summary>
    /// Marka 25, model 10, bütçe 25, yıl 15, km 10, yakıt 10, vites 5.
    /// Talebin boş bıraktığı ölçüt tam puan sayılır.
    /// </summary>
    private static int EslesmePuani(Kayit t, Kayit a)
    {
        int puan = 0;
        string marka = t.Metin("marka").Trim();
        // An empty brand on the lead counts as a match and earns the 25 points.
        bool markaUyar = marka.Length == 0 || string.Compare(marka, a.Metin("marka").Trim(), TrKultur, CompareOptions.IgnoreCase) == 0;
        if (markaUyar) puan += 25;
        string model = t.Metin("model").Trim();
        // Model is a substring test and scores only when the brand also matched, unless the lead
        // left the model empty.
        if (model.Length == 0 || (markaUyar && Icerir(a.Metin("model"), model))) puan += 10;

        decimal min = t.Ondalik("butce_min"), max = t.Ondalik("butce_max"), fiyat = a.Ondalik("ilan_fiyati");
        // && binds tighter than ||. With no bounds the full 25 is given. Otherwise the price must
        // be positive, at least min, and at most max when max is set. For example, max 500000 with
        // a price of 450000 scores; a price of 0 does not.
        if (min <= 0m && max <= 0m || fiyat > 0m && fiyat >= min && (max <= 0m || fiyat <= max)) puan += 25;

        long yil = t.Tam("min_model_yili");
        if (yil <= 0 || a.Tam("model_yili") >= yil) puan += 15;
        long km = t.Tam("max_km");
        if (km <= 0 || a.Tam("km_guncel") <= km) puan += 10;
        // Fuel and gearbox are plain exact string comparisons of the stored codes.
        if (string.IsNullOrEmpty(t.Metin("yakit")) || t.Metin("yakit") == a.Metin("yakit")) puan += 10;
        if (string.IsNullOrEmpty(t.Metin("vites")) || t.Metin("vites") == a.Metin("vites")) puan += 5;
        return puan;
    }

    // ---------------------------------------------------------------- paylaşım

    /// <summary>WhatsApp ilan metni: araç, yıl, km, yakıt, vites, renk, boyalı / değişen, ilan fiyatı, ilan metni, firma. Maliyet içermez.</summary>
    public static string PaylasimMetni(Uygulama app, Kayit arac)
    {
        var s = new StringBuilder();
        s.AppendLine((arac.Metin("marka") + " " + arac.Metin("model") + " " + arac.Metin("paket")).Trim());
        var ozellik = new List<string> { arac.Metin("model_yili"),
            Tr.SayiBicim(arac.Tam("km_guncel"), 0) + " km" };
        if (!string.IsNullOrEmpty(arac.Metin("yakit"))) ozellik.Add(Ad(Yakit, arac["yakit"]));
        if (!string.IsNullOrEmpty(arac.Metin("vites"))) ozellik.Add(Ad(Vites, arac["vites"]));
        if (!string.IsNullOrEmpty(arac.Metin("renk"))) ozellik.Add(arac.Metin("renk"));
        // Empty parts such as a missing model year are filtered out, so no stray separators
        // appear.
        s.AppendLine(string.Join(" · ", ozellik.Where(x => !string.IsNullOrWhiteSpace(x))));
        s.AppendLine("Boyalı: " + ParcaAdlari(arac.Metin("boyali_parcalar")));
        s.AppendLine("Değişen: " + ParcaAdlari(arac.Metin("degisen_parcalar")));
        if (arac.Ondalik("ilan_fiyati") > 0m) s.AppendLine("Fiyat: " + Tr.ParaBicim(arac.Ondalik("ilan_fiyati"), "₺"));
        if (!string.IsNullOrWhiteSpace(arac.Metin("ilan_metni"))) s.AppendLine(arac.Metin("ilan_metni").Trim());
        string firma = app.Ayar("firma_adi");
        if (!string.IsNullOrEmpty(firma)) s.Append(firma);
        return s.ToString().TrimEnd();
    }

    /// <summary>wa.me bağlantısı; telefon verilirse uluslararası biçimde (90…), metin URL kodlu.</summary>
    public static string WaUrl(string metin, string telefon = null)
    {
        // Keeps only digits. Example: "0532 123 45 67" → "05321234567" → leading 0 replaced →
        // "905321234567".
        string no = new string((telefon ?? "").Where(char.IsDigit).ToArray());
        // A "00" international prefix is removed before the national-prefix checks.
        if (no.StartsWith("00", StringComparison.Ordinal)) no = no[2..];
        // A leading 0 becomes 90, and a bare 10-digit number gets 90 prepended; other lengths are
        // left as they are.
        if (no.StartsWith('0')) no = "90" + no[1..];
        else if (no.Length == 10) no = "90" + no;
        // The text is percent-encoded; with no phone the link has an empty number part.
        return "https://wa.me/" + no + "?text=" + Uri.EscapeDataString(metin ?? "");
    }
}
