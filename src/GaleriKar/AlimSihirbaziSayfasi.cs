/*
 * Runs a single-page vehicle purchase wizard in which Ciz draws the form and Isle checks and saves
 * it, both working on the same string-keyed field dictionary. Ciz keeps form state in
 * b.Parametreler entries prefixed "f." and hands the latest Sonuc to the next render through b.Ek.
 * Isle layers the input over Varsayilanlar, runs duplicate, partner and payment checks, and
 * computes the summary figures. For any islem other than "kaydet" it returns at that point. On
 * "kaydet" it adds required-field checks, then writes the seller, arac, arac_alis with payments,
 * and arac_ortak rows from one callback passed to app.Db.Islem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace GaleriKar;

/// <summary>
/// Alınan araç sihirbazı. Mükerrer plaka / şasi kontrolü, e-Devlet borç-rehin sorgusu işareti, rehin / haciz uyarısı,
/// KDV'li / KDV'siz / özel matrah rejimi, noter ücreti ve ödeme kalemleri — hepsi tek işlemde araç, alış, ödeme ve
/// ortak kayıtlarına yansır. Ortaklı alım opsiyoneldir; en fazla alış fiyatı (geri hesap) gösterilir.
/// </summary>
public static class AlimSihirbaziSayfasi
{
    /// <summary>
    /// Each call builds a new dictionary, so callers can overwrite keys freely. Isle and Ciz both
    /// start from it, so a key the input lacks keeps its value here; for example, noter_ucreti
    /// stays "2850" unless the form sends another value.
    /// </summary>
    public static Dictionary<string, string> Varsayilanlar() => new()
    {
        ["alis_tarihi"] = Gk.Bugun(),
        ["arac_sinifi"] = "binek",
        ["kdv_rejimi"] = "kdvsiz_bireysel",
        ["alis_turu"] = "bireysel",
        ["borclar_kimde"] = "borc_yok",
        ["rehin_haciz"] = "yok",
        ["odeme1_tur"] = "havale_eft",
        ["odeme1_hesap"] = "banka_1",
        ["odeme2_tur"] = "nakit",
        ["odeme2_hesap"] = "kasa",
        ["noter_ucreti"] = "2850",
    };

    /// <summary>
    /// Gk.AlisRejim without the "konsinye" key. Isle uses it to validate kdv_rejimi and Ciz uses it
    /// to fill the selector, so the accepted values and the offered values match.
    /// </summary>
    private static Dictionary<string, string> AlisRejim() => Gk.AlisRejim.Where(kv => kv.Key != "konsinye").ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Up to 200 cari rows whose tur is "ortak", ordered by unvan and keyed by Id. Isle uses it to
    /// ignore partner ids outside the list, and Ciz uses it to decide whether the partner card is
    /// drawn.
    /// </summary>
    private static Dictionary<long, string> Ortaklar(Uygulama app) => app
        .Listele("cari", new Kosul { ["tur"] = "ortak" }, "unvan ASC", 200)
        .ToDictionary(c => c.Id, c => c.Metin("unvan"));

    /// <summary>
    /// Formdan gelen tek bir girdiyi hem önizlemede hem kayıtta aynı biçimde çözer; hatalar (mükerrer, zorunlu alan, ödeme
    /// toplamı) listelenir. <paramref name="islem"/> "kaydet" ise geçerli bulunan araç önce kaydedilir, sonra alış ve
    /// ortak(lar) buna bağlanır.
    /// </summary>
    public static Sonuc Isle(Uygulama app, IReadOnlyDictionary<string, string> girdi, string islem)
    {
        // Input values replace defaults key by key, after passing through Gk.Metin. Any key
        // missing from girdi keeps its default.
        var f = Varsayilanlar();
        foreach (var kv in girdi)
        {
            f[kv.Key] = Gk.Metin(kv.Value);
        }

        // A missing key reads as an empty string, so D of an absent field gets whatever Gk.Sayi
        // returns for empty text.
        string L(string k) => f.TryGetValue(k, out var v) ? v : string.Empty;
        decimal D(string k) => Gk.Sayi(L(k));

        var r = new Sonuc();
        var ortaklar = Ortaklar(app);
        var rejimler = AlisRejim();

        // Spaces are removed and the text is upper-cased; the query also strips spaces from stored
        // plaka values with REPLACE, so "16 abc 123" is compared as "16ABC123". Only the newest
        // matching row, the one with the highest id, is examined.
        var plaka = L("plaka").Replace(" ", string.Empty).ToUpperInvariant();
        if (plaka.Length > 0)
        {
            var mevcut = app.Db.Satir(
                "SELECT `id`, `durum` FROM `arac` WHERE REPLACE(`plaka`, ' ', '') = ? ORDER BY `id` DESC LIMIT 1",
                plaka
            );
            // A match whose durum is neither satildi nor sahibine_iade is an error and blocks
            // saving. A sold or returned match gives only a warning. Both messages carry the
            // record id, so IletiKutusu adds a link to it.
            if (mevcut is not null && mevcut.Metin("durum") is not ("satildi" or "sahibine_iade"))
            {
                r.Hatalar.Add(new Ileti("Bu plaka stokta kayıtlı: " + app.GorunumAdi("arac", mevcut.Id) + " (mükerrer kayıt).", mevcut.Id));
            }
            else if (mevcut is not null)
            {
                r.Uyarilar.Add(new Ileti("Bu plaka daha önce galeriden geçmiş: " + app.GorunumAdi("arac", mevcut.Id) + ".", mevcut.Id));
            }
        }

        // The length check and the duplicate query run independently, so a wrong-length chassis
        // number can add both errors. Unlike plaka, a previously sold or returned match adds no
        // warning, and the SQL compares sasi_no without stripping spaces from the stored value.
        var sasi = L("sasi_no").Replace(" ", string.Empty).ToUpperInvariant();
        if (sasi.Length > 0)
        {
            if (sasi.Length != 17)
            {
                r.Hatalar.Add(new Ileti("Şasi numarası 17 karakter olmalı (girilen " + sasi.Length + ")."));
            }

            var mevcut = app.Db.Satir("SELECT `id`, `durum` FROM `arac` WHERE `sasi_no` = ? ORDER BY `id` DESC LIMIT 1", sasi);
            if (mevcut is not null && mevcut.Metin("durum") is not ("satildi" or "sahibine_iade"))
            {
                r.Hatalar.Add(new Ileti("Bu şasi numarası kayıtlı: " + app.GorunumAdi("arac", mevcut.Id) + ".", mevcut.Id));
            }
        }

        // Unknown values fall back to kdvsiz_bireysel and binek. These checked values, not the raw
        // input, are the ones used in the calculations and saved.
        var rejim = rejimler.ContainsKey(L("kdv_rejimi")) ? L("kdv_rejimi") : "kdvsiz_bireysel";
        var sinif = Gk.Sinif.ContainsKey(L("arac_sinifi")) ? L("arac_sinifi") : "binek";
        var beklenen = D("beklenen_satis");
        var masraf = D("tahmini_masraf");
        var kar = D("hedef_kar");
        var alis = D("alis_bedeli");
        // fatura_kdv counts only under kdvli_faturali and is zero in every other regime, even when
        // the field is filled.
        var faturaKdv = rejim == "kdvli_faturali" ? D("fatura_kdv") : 0m;
        var noter = D("noter_ucreti");
        // The three debts always add up to borcToplam, but they count as a cost only when
        // borclar_kimde is galeri_ustlendi.
        var borcToplam = D("mtv_borcu") + D("trafik_cezasi") + D("hgs_borcu");
        var borcUstlenen = L("borclar_kimde") == "galeri_ustlendi" ? borcToplam : 0m;

        // MaxAlis is computed only when an expected sale price is given. Costs are passed as one
        // sum: masraf 10000, noter 2850 and assumed debts of 1500 arrive as 14350.
        r.Oran = Gk.RejimOrani(app, rejim, sinif);
        r.MaxAlis = beklenen > 0
            ? Gk.MaxAlis(beklenen, kar, masraf + noter + borcUstlenen, rejim, r.Oran)
            : null;
        // The sale side goes through Gk.RejimSat(rejim) and KdvHesapla. The profit is the
        // VAT-exclusive sale minus purchase and costs, rounded to 2 places: with KdvHaric 500000,
        // alis 450000, masraf 20000, noter 2850 and no assumed debt, the result is 27150.
        if (beklenen > 0 && alis > 0)
        {
            var kdv = Gk.KdvHesapla(app, Gk.RejimSat(rejim), sinif, beklenen, alis, 0);
            r.KarBuFiyat = Gk.Yuvarla(kdv.KdvHaric - alis - masraf - noter - borcUstlenen, 2);
        }

        // Odenecek is only alis plus faturaKdv. Noter fees and debts are not part of the amount
        // the payment lines are compared against.
        r.Odeme = D("odeme1_tutar") + D("odeme2_tutar");
        r.Odenecek = alis + faturaKdv;

        // Ortaklar
        var ortakSatir = new Dictionary<long, (decimal, decimal)>();
        // Three fixed partner slots. A slot is skipped silently when its id is 0, its pay is not
        // positive, or the id is not among the listed partners. The (long) cast drops any fraction
        // of the id.
        foreach (var i in new[] { 1, 2, 3 })
        {
            var id = (long)Gk.Sayi(L("ortak" + i + "_id"));
            var pay = D("ortak" + i + "_pay");
            if (id == 0 || pay <= 0 || !ortaklar.ContainsKey(id))
            {
                continue;
            }

            // A repeated partner adds an error, and its pay is not added to OrtakPay, so the total
            // reflects only the first occurrence.
            if (ortakSatir.ContainsKey(id))
            {
                r.Hatalar.Add(new Ileti("Aynı ortak iki kez seçilmiş."));
                continue;
            }

            ortakSatir[id] = (pay, D("ortak" + i + "_sermaye"));
            r.OrtakPay += pay;
        }

        // The small tolerance lets rounded shares pass: 60 + 40.0005 totals 100.0005 and is
        // accepted, while 60 + 41 is an error.
        if (r.OrtakPay > 100.001m)
        {
            r.Hatalar.Add(new Ileti("Ortak payları toplamı %100'ü aşıyor (%" + Tr.SayiKisa(r.OrtakPay) + ")."));
        }

        // Uyarılar
        var rehin = L("rehin_haciz");
        // Only a warning; saving still goes ahead with a rehinli or hacizli vehicle.
        if (rehin is "rehinli" or "hacizli")
        {
            r.Uyarilar.Add(new Ileti("Araçta rehin / haciz var: kapatma tutarını ödeme kalemine \"Rehin / kredi kapatma\" olarak ekleyin; kapatılınca araç kartında \"Kapatıldı\" seçin."));
        }

        // The checkbox writes "1" or empty text, so an unticked box reads as zero here.
        if (Gk.Sayi(L("borc_sorgu_yapildi")) == 0)
        {
            r.Uyarilar.Add(new Ileti("e-Devlet borç / rehin sorgusu işaretlenmedi."));
        }

        // Warns with the amount of the excess: with maxAlis 400000 and alis 415000, the message
        // reports 15000.
        if (r.MaxAlis is { } maxAlis && alis > 0 && alis > maxAlis)
        {
            r.Uyarilar.Add(new Ileti("Alış bedeli, hedef kâra göre en fazla alış fiyatını " + Tr.ParaBicim(alis - maxAlis) + " aşıyor."));
        }

        // Paying more than one cent above Odenecek is an error. Paying less is only a warning, and
        // only when alis is positive: alis 300000 with payments of 250000 reports 50000 unpaid.
        if (r.Odeme > r.Odenecek + 0.01m)
        {
            r.Hatalar.Add(new Ileti("Ödeme kalemleri (" + Tr.ParaBicim(r.Odeme) + ") ödenecek tutarı (" + Tr.ParaBicim(r.Odenecek) + ") aşıyor."));
        }
        else if (alis > 0 && r.Odenecek - r.Odeme > 0.01m)
        {
            r.Uyarilar.Add(new Ileti("Ödenmeyen " + Tr.ParaBicim(r.Odenecek - r.Odeme) + " kalıyor; alış \"Ödeme bekliyor\" olarak açılır."));
        }

        // A preview stops here, so the required-field errors below never appear while the form is
        // still being filled in.
        if (islem != "kaydet")
        {
            return r;
        }

        // These checks only test for empty text; model_yili is not checked as a number here and is
        // later cast from D.
        foreach (var (ad, etiket) in new[] { ("plaka", "Plaka"), ("marka", "Marka"), ("model", "Model"), ("model_yili", "Model yılı") })
        {
            if (L(ad).Length == 0)
            {
                r.Hatalar.Add(new Ileti(etiket + " zorunlu."));
            }
        }

        // Either an existing seller id or a new seller name is enough.
        if (Gk.Sayi(L("satici_id")) == 0 && L("yeni_satici").Length == 0)
        {
            r.Hatalar.Add(new Ileti("Satıcıyı seçin ya da yeni satıcı adını yazın."));
        }

        if (alis <= 0)
        {
            r.Hatalar.Add(new Ileti("Alış bedelini girin."));
        }

        // Errors from every stage (duplicates, partners, payments, required fields) are counted
        // together, and any one of them prevents all writes.
        if (r.Hatalar.Count > 0)
        {
            return r;
        }

        // Write order matters: the seller id and r.AracId must exist before arac_alis and
        // arac_ortak rows reference them. The whole sequence runs as the callback passed to
        // app.Db.Islem.
        void Kaydet()
        {
            // With no selected id, a new cari row with tur "satici" is created. Empty phone and
            // TCKN/VKN are stored as null.
            var saticiId = (long)Gk.Sayi(L("satici_id"));
            if (saticiId == 0)
            {
                saticiId = app.Kaydet("cari", new Kayit
                {
                    ["unvan"] = L("yeni_satici"),
                    ["tur"] = "satici",
                    ["telefon"] = L("yeni_satici_tel").Length > 0 ? L("yeni_satici_tel") : null,
                    ["tckn_vkn"] = L("yeni_satici_tckn").Length > 0 ? L("yeni_satici_tckn") : null,
                }, null, null, KaydetSecenek.SessizSecenek);
            }

            // A date that Alan.TarihCoz cannot read falls back to today. The same tarih is used
            // for the vehicle, the purchase, the noter date and every payment line.
            var tarih = Alan.TarihCoz(L("alis_tarihi")) ?? Gk.Bugun();
            // plaka is stored as typed, not in the space-stripped upper-case form used for the
            // duplicate query. km fills both km_alis and km_guncel. mulkiyet becomes "ortak" as
            // soon as one partner slot is valid. The vehicle starts with durum alim_asamasinda,
            // and beklenen becomes ilan_fiyati when non-zero.
            r.AracId = app.Kaydet("arac", new Kayit
            {
                ["plaka"] = L("plaka"),
                ["sasi_no"] = L("sasi_no").Length > 0 ? L("sasi_no") : null,
                ["marka"] = L("marka"),
                ["model"] = L("model"),
                ["paket"] = L("paket").Length > 0 ? L("paket") : null,
                ["model_yili"] = (long)D("model_yili"),
                ["arac_sinifi"] = sinif,
                ["yakit"] = Gk.Yakit.ContainsKey(L("yakit")) ? L("yakit") : null,
                ["vites"] = Gk.Vites.ContainsKey(L("vites")) ? L("vites") : null,
                ["renk"] = L("renk").Length > 0 ? L("renk") : null,
                ["km_alis"] = (long)D("km"),
                ["km_guncel"] = (long)D("km"),
                ["ilk_tescil_tarihi"] = Alan.TarihCoz(L("ilk_tescil_tarihi")),
                ["muayene_bitis"] = Alan.TarihCoz(L("muayene_bitis")),
                ["rehin_haciz"] = RehinSecenek.ContainsKey(L("rehin_haciz")) ? L("rehin_haciz") : "yok",
                ["tramer_tutari"] = D("tramer_tutari") != 0 ? D("tramer_tutari") : null,
                ["mulkiyet"] = ortakSatir.Count > 0 ? "ortak" : "galeri",
                ["durum"] = "alim_asamasinda",
                ["konum"] = "galeri",
                ["alis_tarihi"] = tarih,
                ["ilan_fiyati"] = beklenen != 0 ? beklenen : null,
                ["sorumlu"] = app.Kimlik.Kullanici?.Id,
            }, null, null, KaydetSecenek.SessizSecenek);

            // Only payment slots with a positive amount become rows. An account outside
            // Gk.Hesaplar is stored as null. The list goes to app.Kaydet as the last argument of
            // the arac_alis call.
            var odemeler = new List<Kayit>();
            foreach (var i in new[] { 1, 2 })
            {
                if (D("odeme" + i + "_tutar") <= 0)
                {
                    continue;
                }

                odemeler.Add(new Kayit
                {
                    ["odeme_turu"] = L("odeme" + i + "_tur"),
                    ["tutar"] = D("odeme" + i + "_tutar"),
                    ["tarih"] = tarih,
                    ["hesap"] = Gk.Hesaplar.ContainsKey(L("odeme" + i + "_hesap")) ? L("odeme" + i + "_hesap") : null,
                });
            }

            // The raw debt amounts are stored whoever bears them; only the cost calculations above
            // depend on borclar_kimde. The note gets the maximum purchase price appended only when
            // one was computed.
            app.Kaydet("arac_alis", new Kayit
            {
                ["arac_id"] = r.AracId,
                ["satici_id"] = saticiId,
                ["alis_tarihi"] = tarih,
                ["alis_turu"] = L("alis_turu").Length > 0 ? L("alis_turu") : "bireysel",
                ["kdv_rejimi"] = rejim,
                ["alis_bedeli"] = alis,
                ["fatura_kdv"] = faturaKdv,
                ["kdv_indirilebilir"] = 1,
                ["noter_ucreti"] = noter,
                ["noter_tarihi"] = tarih,
                ["borc_sorgu_yapildi"] = (long)Gk.Sayi(L("borc_sorgu_yapildi")),
                ["mtv_borcu"] = D("mtv_borcu"),
                ["trafik_cezasi"] = D("trafik_cezasi"),
                ["hgs_borcu"] = D("hgs_borcu"),
                ["rehin_kapatma_tutari"] = D("rehin_kapatma_tutari"),
                ["borclar_kimde"] = L("borclar_kimde").Length > 0 ? L("borclar_kimde") : "borc_yok",
                ["durum"] = "tamamlandi",
                ["aciklama"] = "Alım sihirbazıyla girildi." + (r.MaxAlis is { } m ? " En fazla alış fiyatı: " + Tr.ParaBicim(m) + "." : string.Empty),
            }, null, odemeler);

            // Each valid partner gets a row with sermaye_kasaya 1, and their capital is summed for
            // the remainder row below.
            var ortakSermayesi = 0m;
            foreach (var (id, (pay, sermaye)) in ortakSatir)
            {
                app.Kaydet("arac_ortak", new Kayit
                {
                    ["arac_id"] = r.AracId,
                    ["ortak_id"] = id,
                    ["pay_yuzde"] = pay,
                    ["sermaye_katkisi"] = sermaye,
                    ["sermaye_kasaya"] = 1,
                });
                ortakSermayesi += sermaye;
            }

            // When partner shares total under 99.999, a row with null ortak_id holds the rest. For
            // example, partners at 40 and 25 leave 35; with Odenecek 500000 and partner capital
            // 300000, its sermaye_katkisi is 200000, floored at zero.
            if (ortakSatir.Count > 0 && r.OrtakPay < 99.999m)
            {
                app.Kaydet("arac_ortak", new Kayit
                {
                    ["arac_id"] = r.AracId,
                    ["ortak_id"] = null,
                    ["pay_yuzde"] = Gk.Yuvarla(100m - r.OrtakPay, 2),
                    ["sermaye_katkisi"] = Math.Max(0m, r.Odenecek - ortakSermayesi),
                    ["sermaye_kasaya"] = 0,
                    ["not"] = "Galerinin payı",
                });
            }
        }

        // On DogrulamaHatasi or Hata, AracId is reset to 0 so the caller treats the save as
        // failed. Validation entries appear as "key: value". Other exception types are not caught
        // here.
        try
        {
            app.Db.Islem(Kaydet);
        }
        catch (DogrulamaHatasi ex)
        {
            r.AracId = 0;
            foreach (var hata in ex.Hatalar)
            {
                r.Hatalar.Add(new Ileti(hata.Key + ": " + hata.Value));
            }
        }
        catch (Hata ex)
        {
            r.AracId = 0;
            r.Hatalar.Add(new Ileti(ex.Message));
        }

        return r;
    }

    // ------------------------------------------------------------------------------------------------------
    // Çizim
    // ------------------------------------------------------------------------------------------------------

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The form is rebuilt from "f."-prefixed parameters with the prefix cut off, and null
        // values become empty text. parDoldu records whether any such entry existed.
        var f = Varsayilanlar();
        var parDoldu = false;
        foreach (var kv in b.Parametreler.Where(kv => kv.Key.StartsWith("f.", StringComparison.Ordinal)))
        {
            f[kv.Key[2..]] = kv.Value ?? string.Empty;
            parDoldu = true;
        }

        string L(string k) => f.TryGetValue(k, out var v) ? v : string.Empty;

        // A Sonuc left in b.Ek by Calistir is shown once and then cleared. Without one, saved
        // parameters are recalculated with "hesapla", which never writes.
        var sonuc = b.Ek as Sonuc ?? (parDoldu ? Isle(app, f, "hesapla") : null);
        b.Ek = null;

        // Each helper below registers a reader under the same key it reads from f, so form.Oku()
        // returns a dictionary in exactly the shape Isle expects.
        var form = new FormDurumu();

        UIElement Metin(string ad, string etiket, bool zorunlu = false, string yer = null, string yardim = null)
        {
            var alan = Ui.Metin(etiket, L(ad), yer, zorunlu, yardim);
            form.Okuyucular[ad] = () => alan.Deger;
            return alan;
        }

        // An empty stored value shows a blank box instead of a number. The reader writes the value
        // back in invariant culture, or as empty text when the box is blank.
        UIElement Sayi(string ad, string etiket, bool zorunlu = false, string yardim = null, int basamak = 0)
        {
            var deger = Gk.Sayi(L(ad));
            var alan = Ui.Sayi(etiket, L(ad).Length > 0 ? deger : null, basamak, null, zorunlu, yardim, null, 0);
            alan.SabitBasamak = false;
            form.Okuyucular[ad] = () => alan.Deger is { } m ? m.ToString(Inv) : string.Empty;
            return alan;
        }

        // Money fields follow the same rule as Sayi: blank when empty, written back in invariant
        // culture.
        UIElement Para(string ad, string etiket, bool zorunlu = false, string yardim = null)
        {
            var alan = Ui.Para(etiket, L(ad).Length > 0 ? Gk.Sayi(L(ad)) : null, zorunlu, yardim);
            form.Okuyucular[ad] = () => alan.Deger is { } m ? m.ToString(Inv) : string.Empty;
            return alan;
        }

        UIElement Tarih(string ad, string etiket, string yardim = null)
        {
            var deger = Alan.TarihCoz(L(ad));
            // ParseExact expects Alan.TarihCoz to return yyyy-MM-dd text. The reader writes the
            // date back in that same form.
            var alan = Ui.Tarih(etiket, deger is null ? null : DateTime.ParseExact(deger, "yyyy-MM-dd", Inv), false, yardim);
            form.Okuyucular[ad] = () => alan.Deger?.ToString("yyyy-MM-dd", Inv) ?? string.Empty;
            return alan;
        }

        UIElement Secim(string ad, string etiket, IEnumerable<KeyValuePair<string, string>> secenek, string bos = null)
        {
            var alan = Ui.Secim(etiket, secenek, L(ad).Length > 0 ? L(ad) : null, bos);
            form.Okuyucular[ad] = () => alan.SeciliDeger ?? string.Empty;
            return alan;
        }

        // Matches Isle's check, which reads "1" as ticked and empty text as not ticked.
        UIElement Onay(string ad, string etiket)
        {
            var alan = Ui.OnayKutusu(etiket, L(ad) == "1");
            form.Okuyucular[ad] = () => alan.Deger ? "1" : string.Empty;
            return alan;
        }

        // All cari rows are offered as sellers, not just satici ones; any other type gets its
        // display name in brackets after the unvan.
        SecimOgesi SaticiOge(Kayit c) => new(
            c.Id.ToString(Inv),
            c.Metin("unvan") + (c.Metin("tur") != "satici" ? " (" + app.Goster("cari", "tur", c["tur"]) + ")" : string.Empty)
        );

        // Up to 1000 cari rows ordered by unvan. A blank satici_id leaves nothing selected.
        var satici = Ui.AramaliSecim(
            "Satıcı",
            app.Listele("cari", new Kosul(), "unvan ASC", 1000).Select(SaticiOge),
            L("satici_id").Length > 0 ? L("satici_id") : null,
            "— listede yoksa aşağıya yazın —"
        );
        form.Okuyucular["satici_id"] = () => satici.SeciliDeger ?? string.Empty;

        // Registers its reader on the FormDurumu passed in. The placeholder shows the first 3
        // Gk.Markalar entries and the hint shows the first 8.
        UIElement MarkaGirdisi(FormDurumu fd, string deger)
        {
            var alan = Ui.Metin(
                "Marka",
                deger,
                "ör. " + string.Join(", ", Gk.Markalar.Take(3)),
                true,
                "Öneriler: " + string.Join(", ", Gk.Markalar.Take(8)) + "…"
            );
            fd.Okuyucular["marka"] = () => alan.Deger;
            return alan;
        }

        // ---- İçerik --------------------------------------------------------------------------------------
        var icerik = Ui.Dikey(16);

        // Errors are added before warnings. Each box gets a link when the message carries a record
        // id.
        if (sonuc is not null)
        {
            foreach (var i in sonuc.Hatalar)
            {
                icerik.Children.Add(IletiKutusu(i, "hata"));
            }

            foreach (var i in sonuc.Uyarilar)
            {
                icerik.Children.Add(IletiKutusu(i, "uyari"));
            }

            // A missing MaxAlis or KarBuFiyat shows "—". The profit colour treats a missing value
            // as 0 through GetValueOrDefault, so it shows green.
            var ozet = new List<UIElement>
            {
                Ui.Istatistik(
                    "En fazla alış fiyatı",
                    sonuc.MaxAlis is { } m ? Tr.ParaBicim(sonuc.MaxAlis) : "—",
                    "hedef",
                    "mor",
                    "Hedef kâr ve tahmini masraf korunarak (%" + Tr.SayiKisa(sonuc.Oran) + ")"
                ),
                Ui.Istatistik(
                    "Bu fiyattan alınırsa beklenen kâr",
                    sonuc.KarBuFiyat is { } k ? Tr.ParaBicim(sonuc.KarBuFiyat) : "—",
                    "para",
                    sonuc.KarBuFiyat.GetValueOrDefault() >= 0 ? "yesil" : "kirmizi",
                    "KDV sonrası, masraf / noter / üstlenilen borç düşülmüş"
                ),
                Ui.Istatistik("Ödenecek / ödeme", Tr.ParaBicim(sonuc.Odenecek), "cuzdan", "mavi", "Ödeme kalemleri: " + Tr.ParaBicim(sonuc.Odeme)),
            };
            // The partner figure appears only when some share is counted, and the galeri share
            // shown never drops below zero.
            if (sonuc.OrtakPay > 0)
            {
                ozet.Add(Ui.Istatistik(
                    "Ortak payları",
                    "%" + Tr.SayiKisa(sonuc.OrtakPay),
                    "kullanicilar",
                    "turuncu",
                    "Galerinin payı: %" + Tr.SayiKisa(Math.Max(0m, 100m - sonuc.OrtakPay))
                ));
            }

            icerik.Children.Add(Ui.Kart(
                Ui.Dikey(
                    10,
                    Ui.DengeliIzgara(ozet, ozet.Count, 16, 220),
                    Ui.Ipucu(
                        "Özel matrah rejiminde en fazla alış = beklenen satış − (hedef kâr + masraf) × (1 + oran). " +
                        "KDV'li faturalı alımda = beklenen satış / (1 + oran) − hedef kâr − masraf (KDV hariç alış). Galericiden özel matrahlı alımda tam bedel üzerinden indirimli oran."
                    )
                ),
                "Hesap sonucu"
            ));
        }

        // Field keys here must match the keys Isle reads; a renamed key would quietly fall back to
        // defaults or empty text.
        icerik.Children.Add(Ui.Kart(
            Ui.Form(
                (Metin("plaka", "Plaka", true, "16 ABC 123"), AlanGenisligi.UcteBir),
                (Metin("sasi_no", "Şasi no (VIN)", false, null, "17 karakter"), AlanGenisligi.UcteBir),
                (MarkaGirdisi(form, L("marka")), AlanGenisligi.UcteBir),
                (Metin("model", "Model", true, "ör. Egea 1.4 Fire"), AlanGenisligi.UcteBir),
                (Metin("paket", "Paket / donanım"), AlanGenisligi.UcteBir),
                (Metin("model_yili", "Model yılı", true, "ör. 2021"), AlanGenisligi.UcteBir),
                (Secim("arac_sinifi", "Araç sınıfı", Gk.Sinif), AlanGenisligi.Ceyrek),
                (Secim("yakit", "Yakıt", Gk.Yakit, "—"), AlanGenisligi.Ceyrek),
                (Secim("vites", "Vites", Gk.Vites, "—"), AlanGenisligi.Ceyrek),
                (Metin("renk", "Renk"), AlanGenisligi.Ceyrek),
                (Sayi("km", "Km"), AlanGenisligi.Ceyrek),
                (Tarih("ilk_tescil_tarihi", "İlk tescil tarihi", "6 ay kısıtı için"), AlanGenisligi.Ceyrek),
                (Tarih("muayene_bitis", "Muayene bitişi"), AlanGenisligi.Ceyrek),
                (Para("tramer_tutari", "Tramer kaydı"), AlanGenisligi.Ceyrek)
            ),
            "Araç bilgileri"
        ));

        icerik.Children.Add(Ui.Kart(
            Ui.Form(
                (Para("beklenen_satis", "Beklenen satış fiyatı", false, "İlan fiyatı olarak da yazılır."), AlanGenisligi.UcteBir),
                (Para("tahmini_masraf", "Tahmini hazırlık masrafı"), AlanGenisligi.UcteBir),
                (Para("hedef_kar", "Hedef kâr"), AlanGenisligi.UcteBir)
            ),
            "Geri hesaplı alış fiyatı"
        ));

        icerik.Children.Add(Ui.Kart(
            Ui.Form(
                (satici, AlanGenisligi.UcteBir),
                (Metin("yeni_satici", "Yeni satıcı ad soyad / ünvan"), AlanGenisligi.UcteBir),
                (Metin("yeni_satici_tel", "Yeni satıcı telefonu"), AlanGenisligi.Ceyrek),
                (Metin("yeni_satici_tckn", "TCKN / VKN"), AlanGenisligi.Ceyrek),
                (Tarih("alis_tarihi", "Alış tarihi"), AlanGenisligi.Ceyrek),
                (Secim("alis_turu", "Alış türü", AlisTuru), AlanGenisligi.Ceyrek),
                (Secim("kdv_rejimi", "KDV rejimi", AlisRejim()), AlanGenisligi.Yari),
                (Para("alis_bedeli", "Alış bedeli", true, "KDV'li faturada KDV hariç"), AlanGenisligi.Ceyrek),
                (Para("fatura_kdv", "Fatura KDV'si", false, "Yalnız KDV'li faturalı alımda"), AlanGenisligi.Ceyrek),
                (Para("noter_ucreti", "Noter ücreti"), AlanGenisligi.Ceyrek)
            ),
            "Satıcı ve alış"
        ));

        icerik.Children.Add(Ui.Kart(
            Ui.Form(
                (Onay("borc_sorgu_yapildi", "e-Devlet borç / rehin sorgusu yapıldı"), AlanGenisligi.Yari),
                (Secim("rehin_haciz", "Rehin / haciz", RehinSecenek), AlanGenisligi.Ceyrek),
                (Secim("borclar_kimde", "Araç borçları", BorcSecenek), AlanGenisligi.Ceyrek),
                (Para("mtv_borcu", "MTV borcu"), AlanGenisligi.Ceyrek),
                (Para("trafik_cezasi", "Trafik cezası"), AlanGenisligi.Ceyrek),
                (Para("hgs_borcu", "HGS / OGS borcu"), AlanGenisligi.Ceyrek),
                (Para("rehin_kapatma_tutari", "Rehin kapatma tutarı"), AlanGenisligi.Ceyrek)
            ),
            "Borç ve rehin kontrol listesi"
        ));

        // Slots 1 and 2 produce odemeN_tur, odemeN_tutar and odemeN_hesap, the same keys Isle
        // loops over.
        var odemeAlanlar = new List<(UIElement, AlanGenisligi)>();
        foreach (var i in new[] { 1, 2 })
        {
            odemeAlanlar.Add((Secim("odeme" + i + "_tur", "Ödeme " + i, OdemeTur), AlanGenisligi.UcteBir));
            odemeAlanlar.Add((Para("odeme" + i + "_tutar", "Tutar"), AlanGenisligi.UcteBir));
            odemeAlanlar.Add((Secim("odeme" + i + "_hesap", "Hesap", Gk.Hesaplar, "—"), AlanGenisligi.UcteBir));
        }

        icerik.Children.Add(Ui.Kart(
            Ui.Dikey(
                8,
                Ui.Form(odemeAlanlar.ToArray()),
                Ui.Ipucu("Nakit, havale, kart ve rehin kapatma ödemeleri kasadan / bankadan düşer; çek ve senet vadesinde ödenir.")
            ),
            "Ödeme kalemleri"
        ));

        // The partner list is queried again here, separately from the query Isle runs. The card is
        // drawn only when at least one partner cari exists.
        var ortaklar = Ortaklar(app);
        if (ortaklar.Count > 0)
        {
            var secenek = ortaklar.Select(kv => new KeyValuePair<string, string>(kv.Key.ToString(Inv), kv.Value)).ToList();
            var ortakAlan = new List<(UIElement, AlanGenisligi)>();
            foreach (var i in new[] { 1, 2, 3 })
            {
                ortakAlan.Add((Secim("ortak" + i + "_id", "Ortak " + i, secenek, "—"), AlanGenisligi.UcteBir));
                ortakAlan.Add((Sayi("ortak" + i + "_pay", "Pay (%)", false, null, 2), AlanGenisligi.UcteBir));
                ortakAlan.Add((Para("ortak" + i + "_sermaye", "Sermaye katkısı"), AlanGenisligi.UcteBir));
            }

            icerik.Children.Add(Ui.Kart(
                Ui.Dikey(
                    8,
                    Ui.Form(ortakAlan.ToArray()),
                    Ui.Ipucu("Kalan pay galerinin payı olarak eklenir; paylar toplamı %100 olur. Ortak sermayesi kasaya giriş olarak yazılır.")
                ),
                "Ortaklı alım (isteğe bağlı)"
            ));
        }

        // The current form values replace every "f." parameter, so a refresh redraws what was
        // typed. After a successful save those parameters are removed, the change to "arac" is
        // announced, and the new vehicle opens. Otherwise the result goes into b.Ek and Yenile
        // redraws the page, where Ciz reads and clears it.
        void Calistir(string islem)
        {
            var veri = form.Oku();
            foreach (var k in b.Parametreler.Keys.Where(k => k.StartsWith("f.", StringComparison.Ordinal)).ToList())
            {
                b.Parametreler.Remove(k);
            }

            foreach (var kv in veri)
            {
                b.Parametreler["f." + kv.Key] = kv.Value;
            }

            var s = Isle(app, veri, islem);
            if (islem == "kaydet" && s.AracId > 0)
            {
                app.Bildir("basari", "Araç kartı ve alış kaydı oluşturuldu; araç \"Hazırlıkta\". Masraf ve ekspertiz kayıtlarını araç kartından ekleyebilirsiniz.");
                foreach (var k in b.Parametreler.Keys.Where(k => k.StartsWith("f.", StringComparison.Ordinal)).ToList())
                {
                    b.Parametreler.Remove(k);
                }

                KayitIslemleri.Duyur("arac");
                Gezgin.Ac("arac", s.AracId);
                return;
            }

            b.Ek = s;
            b.Yenile();
        }

        icerik.Children.Add(GkArayuz.Dugmeler(
            Ui.Buton("Hesapla ve kontrol et", "ikincil", "hesap", () => Calistir("hesapla")),
            Ui.Buton("Aracı ve alışı kaydet", "ana", "kaydet", () => Calistir("kaydet"))
        ));

        return new SayfaIcerigi(icerik, null)
        {
            AltBaslik = "Mükerrer kontrol · en fazla alış fiyatı · tek işlemde araç, alış, ödeme ve ortak kaydı",
        };
    }

    /// <summary>
    /// Messages without a record id are plain boxes; those with one get a "Kaydı aç" link that
    /// opens that arac.
    /// </summary>
    private static UIElement IletiKutusu(Ileti i, string tur)
    {
        if (i.AracId is not { } id)
        {
            return Ui.Uyari(i.Mesaj, tur);
        }

        var dugme = Ui.Buton("Kaydı aç", "baglanti", null, () => Gezgin.Ac("arac", id));
        return Ui.Dikey(4, Ui.Uyari(i.Mesaj, tur), dugme);
    }

    /// <summary>
    /// Used so numbers and dates are written and parsed the same way regardless of the user's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Its keys are stored as odeme_turu; rehin_kapatma is the option the rehin warning in Isle
    /// refers to by its label.
    /// </summary>
    public static readonly Dictionary<string, string> OdemeTur = new()
    {
        ["nakit"] = "Nakit",
        ["havale_eft"] = "Havale / EFT",
        ["kredi_karti"] = "Kredi kartı",
        ["cek"] = "Çek",
        ["senet"] = "Senet",
        ["rehin_kapatma"] = "Rehin / kredi kapatma",
    };

    private static readonly Dictionary<string, string> AlisTuru = new()
    {
        ["bireysel"] = "Bireyselden",
        ["galeriden"] = "Galeriden",
        ["kurumsal_filo"] = "Kurumsal / filo",
        ["leasing"] = "Leasing",
        ["ihale"] = "İhale",
    };

    /// <summary>
    /// Fills the selector and also checks the value on save, where an unknown key is stored as
    /// "yok".
    /// </summary>
    private static readonly Dictionary<string, string> RehinSecenek = new()
    {
        ["yok"] = "Yok",
        ["rehinli"] = "Rehinli",
        ["hacizli"] = "Hacizli",
        ["kapatildi"] = "Kapatıldı",
    };

    /// <summary>
    /// Of these options, only galeri_ustlendi changes the figures Isle computes.
    /// </summary>
    private static readonly Dictionary<string, string> BorcSecenek = new()
    {
        ["borc_yok"] = "Borç yok",
        ["saticidan_dusuldu"] = "Satıcının ödemesinden düşüldü",
        ["galeri_ustlendi"] = "Galeri üstlendi (masraf)",
        ["satici_odedi"] = "Satıcı ödedi",
    };

    /// <summary>
    /// AracId is set only for messages about an existing vehicle, such as a duplicate match, so a
    /// link can be shown.
    /// </summary>
    public sealed record Ileti(string Mesaj, long? AracId = null);

    /// <summary>
    /// Hatalar block saving and Uyarilar do not. AracId stays 0 unless a save completed without a
    /// caught exception.
    /// </summary>
    public sealed class Sonuc
    {
        public List<Ileti> Hatalar { get; } = [];
        public List<Ileti> Uyarilar { get; } = [];
        public decimal? MaxAlis { get; set; }
        public decimal? KarBuFiyat { get; set; }
        public decimal Oran { get; set; }
        public decimal Odenecek { get; set; }
        public decimal Odeme { get; set; }
        public decimal OrtakPay { get; set; }
        public long AracId { get; set; }
    }

    private sealed class FormDurumu
    {
        public readonly Dictionary<string, Func<string>> Okuyucular = [];

        /// <summary>
        /// Each reader is called at this moment, so the result holds the controls' current values,
        /// not those present when the form was drawn.
        /// </summary>
        public Dictionary<string, string> Oku() => Okuyucular.ToDictionary(kv => kv.Key, kv => kv.Value());
    }
}
