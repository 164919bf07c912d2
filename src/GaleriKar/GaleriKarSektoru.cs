/*
 * Plugs the used-car dealer sector into the ArayuzSektoru host. It supplies fixed branding texts
 * and builds screen scenarios from live database rows. Its Davranislar override registers every
 * hook for the sector's tables: virtual fields, before and after save or delete handlers, list
 * filters, row colours and detail add-ons. It then wires the reports, custom pages, documents,
 * demo data and tests. Most hooks only forward the record and the app to a Gk, GkArayuz,
 * GkRaporlar or GkBelgeler method, so the behaviour behind them lives in those calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace GaleriKar
{
    /// <summary>
    /// GaleriKâr: Oto Galeri (İkinci El Araç) sektörü.
    /// Özel ekranlar koddan çiziliyor: stok panosu, alış sihirbazı, satış
    /// kontrol ve ortak hesaplaşma.
    /// </summary>
    public sealed class GaleriKarSektoru : ArayuzSektoru
    {
        public override string GirisBasligi
            => "Her aracın gerçek net kârı, mevzuat kilitleri ve tahsilatı tek ekranda.";
        public override string FirmaEtiketi => "Galeri";
        public override string FirmaOrnegi => "Örn. Kervan Otomotiv İkinci El Araç Tic. Ltd. Şti.";
        public override string DemoFirmaAdi => "Kervan Otomotiv İkinci El Araç Tic. Ltd. Şti.";

        /// <summary>
        /// Each GirisMaddeleri entry holds a key before the pipe and the visible text after it, so
        /// a new entry must keep that shape.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad = "GaleriKâr",
            AsciiAd = "GaleriKar",
            UrunKodu = "GK",
            Sektor = "Oto Galeri (İkinci El Araç Ticareti)",
            Slogan = "Araç başı gerçek net kâr, özel matrah KDV ve mevzuat kilitleri",
            Renk = "#9f1239",
            Ikon = "arac",
            Surum = "1.0.0",
            GirisMaddeleri = new[]
            {
                "arac|Araç kartı, alış, noter, ekspertiz ve masraftan gerçek maliyet",
                "hesap|KDV özel matrahı, sermaye maliyeti ve prim düşülmüş net kâr",
                "kalkan|6 ay / 6.000 km kısıtı ve satış öncesi ekspertiz kilidi",
                "whatsapp|Takas ve kredi teklifi; maliyetsiz WhatsApp paylaşımı",
                "kullanicilar|Ortak payları, kâr dağıtımı, senet ve vadeli alacak takibi"
            }
        };

        // -------------------- Ekran senaryoları --------------------

        /// <summary>Satıştaki ve konsinye araç, en çok ortaklığı olan cari,
        /// alım sihirbazı hesabı, son kesin satış ve kabul edilmiş teklif
        /// üzerinden ekran senaryoları.</summary>
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            // Picks the lowest-id car with status "satista"; when no such car exists this scenario
            // is skipped, not emitted with a null id.
            var arac = app.Listele("arac", new Kosul { ["durum"] = "satista" },
                "id ASC", 1).FirstOrDefault();
            if (arac != null)
                yield return new EkranSenaryosu("sayfa-satis-kontrol-arac", "s:satis-kontrol",
                    new { arac = arac.Id });
            // Consigned cars are matched against Gk.Satilabilir rather than a single status. The
            // scenario also passes a fixed bedel of 1,690,000, so the page opens with a price
            // already filled in.
            var konsinye = app.Listele("arac", new Kosul
            {
                ["mulkiyet"] = "konsinye",
                ["durum"] = Gk.Satilabilir
            }, "id ASC", 1).FirstOrDefault();
            if (konsinye != null)
                yield return new EkranSenaryosu("sayfa-satis-kontrol-konsinye", "s:satis-kontrol",
                    new { arac = konsinye.Id, bedel = 1690000 });
            // Groups arac_ortak rows by partner and takes the partner with the most rows. A result
            // of 0 is treated as no partner, and the scenario is skipped.
            long ortakId = app.Db.DegerTam("SELECT `ortak_id` FROM `arac_ortak` WHERE `ortak_id` IS NOT NULL GROUP BY `ortak_id` ORDER BY COUNT(*) DESC LIMIT 1");
            if (ortakId != 0)
                yield return new EkranSenaryosu("sayfa-ortak-hesaplasma-ortak", "s:ortak-hesaplasma",
                    new { ortak = ortakId });
            // Always emitted, even on an empty database, because it needs no stored rows. Sample
            // form: sale 1,000,000 minus purchase 900,000 minus expense 20,000 leaves 80,000
            // before the 2,850 notary fee, against a 50,000 target. Only 850,000 of the purchase
            // is entered as the first payment.
            yield return new EkranSenaryosu("sayfa-alim-sihirbazi-hesap", "s:alim-sihirbazi",
                new Dictionary<string, string>
                {
                    ["f.plaka"] = "16 KRV 482",
                    ["f.marka"] = "Renault",
                    ["f.model"] = "Megane 1.3 TCe",
                    ["f.model_yili"] = "2021",
                    ["f.km"] = "61000",
                    ["f.ilk_tescil_tarihi"] = "2021-04-01",
                    ["f.alis_bedeli"] = "900000",
                    ["f.beklenen_satis"] = "1000000",
                    ["f.tahmini_masraf"] = "20000",
                    ["f.hedef_kar"] = "50000",
                    ["f.noter_ucreti"] = "2850",
                    ["f.odeme1_tur"] = "havale_eft",
                    ["f.odeme1_tutar"] = "850000",
                    ["f.odeme1_hesap"] = "banka_1",
                    ["f.borc_sorgu_yapildi"] = "1"
                });
            // Newest sale by satis_tarihi among the statuses in Gk.Kesin, opened in view mode by
            // id.
            var satis = app.Listele("satis", new Kosul { ["durum"] = Gk.Kesin },
                "satis_tarihi DESC", 1).FirstOrDefault();
            if (satis != null)
                yield return new EkranSenaryosu("liste-satis-son", "v:satis", satis.Id);
            // Highest-id accepted offer; ordering by id, not by a date, picks the most recently
            // inserted one.
            var teklif = app.Listele("teklif", new Kosul { ["durum"] = "kabul" },
                "id DESC", 1).FirstOrDefault();
            if (teklif != null)
                yield return new EkranSenaryosu("liste-teklif-kabul", "v:teklif", teklif.Id);
        }

        // -------------------- Davranışlar --------------------

        public override void Davranislar(Davranis d)
        {
            // ---------- Hesap alanları ----------
            d.Sanal("arac", "stok_gun", (k, app) => Gk.StokGun(k));

            // ---------- Araç: kaydet/sil öncesi ve sonrası ----------
            d.KaydetOnce("arac", (a, eski, app, kalemler) => Gk.AracOnce(a, eski, app));
            // After each car save, the saved car's id is handed to Gk.AracYenile.
            d.KaydetSonra("arac", (a, eski, app, kalemler) => Gk.AracYenile(app, a.Id));
            d.SilOnce("arac", (a, app) => Gk.AracSilOnce(a, app));
            d.DetayEk("arac", (a, app) => GkArayuz.AracDetay(a, app));

            // ---------- Liste koşulları ve satır renkleri ----------
            d.ListeKosul("arac", app => Gk.OrtakKosul(app, "id", "arac"));
            // A car whose status is outside Gk.Stokta is always grey. In-stock cars get the colour
            // for their stock-day count, except that "yesil" is mapped to null so healthy stock
            // keeps the default row style.
            d.SatirRengi("arac", (k, app) =>
            {
                if (!Gk.Stokta.Contains(k.Metin("durum"))) return "gri";
                string renk = Gk.StokRenk(app, Gk.StokGun(k));
                return renk == "yesil" ? null : renk;
            });
            d.ListeKosul("arac_maliyet", app => Gk.OrtakKosul(app, "arac_id", "arac"));

            // ---------- Satıcı / bayi cari ----------
            d.Sanal("cari", "acik_alacak", (k, app) =>
            {
                // Unauthorised users get null here, so Gk.CariAlacak runs only when Gk.Yetkili
                // passes.
                return Gk.Yetkili(app) ? Gk.CariAlacak(app, k.Id) : (object)null;
            });
            d.DetayEk("cari", (c, app) => GkArayuz.CariDetay(c, app));
            d.SatirRengi("cari", (k, app) => k.Bool("kara_liste") ? "kirmizi" : null);

            // ---------- Alış faturası ----------
            d.KaydetOnce("arac_alis", (a, eski, app, kalemler) => Gk.AlisOnce(a, eski, app, kalemler));
            d.KaydetSonra("arac_alis", (a, eski, app, kalemler) => Gk.AlisSonra(a, eski, app));
            d.SilOnce("arac_alis", (a, app) => Gk.AlisSil(a, app));
            // The deleted purchase row still carries its arac_id after deletion, and that id is
            // passed on so the car is notified. Masraf and ekspertiz deletions below follow the
            // same pattern.
            d.SilSonra("arac_alis", (a, app) => Gk.AracDegisti(app, a.Tam("arac_id")));
            d.SatirRengi("arac_alis", (k, app) => k.Metin("durum") == "odeme_bekliyor"
                ? "sari" : k.Metin("durum") == "iptal" ? "gri" : null);

            // ---------- Masraflar ----------
            d.KaydetSonra("arac_masraf", (m, eski, app, kalemler) => Gk.MasrafSonra(m, eski, app));
            d.SilOnce("arac_masraf", (m, app) => Gk.MasrafSilOnce(m, app));
            d.SilSonra("arac_masraf", (m, app) => Gk.AracDegisti(app, m.Tam("arac_id")));
            d.ListeKosul("arac_masraf", app => Gk.OrtakKosul(app, "arac_id", "arac"));
            // An unpaid ("veresiye") expense shows yellow even when it is also after-sale, because
            // that check comes first.
            d.SatirRengi("arac_masraf", (k, app) =>
            {
                if (k.Metin("odeme_durumu") == "veresiye") return "sari";
                return k.Bool("satis_sonrasi") ? "mavi" : null;
            });

            // ---------- Ortaklar ----------
            d.KaydetOnce("arac_ortak", (o, eski, app, kalemler) => Gk.OrtakOnce(o, eski, app));
            d.KaydetSonra("arac_ortak", (o, eski, app, kalemler) => Gk.OrtakSonra(o, eski, app));
            d.SilOnce("arac_ortak", (o, app) => Gk.OrtakSilOnce(o, app));
            d.SilSonra("arac_ortak", (o, app) => Gk.OrtakYenile(app, o.Tam("arac_id")));
            d.ListeKosul("arac_ortak", app => Gk.OrtakKosul(app, "ortak_id", "cari"));

            // ---------- Ekspertiz ----------
            d.KaydetSonra("ekspertiz", (e, eski, app, kalemler) => Gk.EkspertizSonra(e, eski, app));
            d.SilOnce("ekspertiz", (e, app) => Gk.EkspertizSilOnce(e, app));
            d.SilSonra("ekspertiz", (e, app) => Gk.AracDegisti(app, e.Tam("arac_id")));
            d.ListeKosul("ekspertiz", app => Gk.OrtakKosul(app, "arac_id", "arac"));

            // ---------- Müşteri talepleri ----------
            d.DetayEk("talep", (t, app) => GkArayuz.TalepDetay(t, app));
            d.SatirRengi("talep", (k, app) =>
            {
                // An open request whose next-call date is today or earlier turns yellow. Empty
                // dates are excluded first. The ordinal string comparison orders dates correctly
                // only when both values share the same year-first, fixed-width form.
                if (Gk.AcikTalep.Contains(k.Metin("durum")) &&
                    !Cevir.Bos(k["sonraki_arama"]) &&
                    string.CompareOrdinal(k.Metin("sonraki_arama"), Tr.Bugun()) <= 0)
                    return "sari";
                // Closed requests, whether lost or returned to sale, are greyed out. Every other
                // request keeps the default style.
                return (k.Metin("durum") is "kaybedildi" or "satisa_dondu")
                    ? "gri" : null;
            });

            // ---------- Teklif ----------
            d.Varsayilan("teklif", "takas_kdv_orani",
                app => app.SektorAyar("ozel_matrah_orani_binek", 20));
            d.KaydetOnce("teklif", (t, eski, app, kalemler) => Gk.TeklifOnce(t, eski, app));
            d.KaydetSonra("teklif", (t, eski, app, kalemler) => Gk.TeklifSonra(t, eski, app));
            d.DetayEk("teklif", (t, app) => GkArayuz.TeklifDetay(t, app));
            d.SatirRengi("teklif", (k, app) =>
            {
                // The "is ... or ..." pattern applies to durum only. Yellow needs both a
                // credit-limit warning and a prepared or sent offer; rejected or expired offers
                // are grey.
                if (!Cevir.Bos(k["kredi_limit_uyarisi"]) &&
                    k.Metin("durum") is "hazirlandi" or "gonderildi") return "sari";
                return k.Metin("durum") is "red" or "suresi_doldu" ? "gri" : null;
            });

            // ---------- Kapora ----------
            d.Varsayilan("kapora", "gecerlilik_tarihi",
                app => Tr.TarihEkle(Tr.Bugun(),
                    (int)Gk.AyarTam(app, "kapora_gecerlilik_gun", 7), "day"));
            d.KaydetOnce("kapora", (k, eski, app, kalemler) => Gk.KaporaOnce(k, eski, app));
            d.KaydetSonra("kapora", (k, eski, app, kalemler) => Gk.KaporaSonra(k, eski, app));
            d.SilOnce("kapora", (k, app) => Gk.KaporaSilOnce(k, app));
            // After a deposit is deleted, its arac_id goes to Gk.KaporaAracDurumu, so the car is
            // revisited once the row is gone.
            d.SilSonra("kapora", (k, app) => Gk.KaporaAracDurumu(app, k.Tam("arac_id")));
            d.SatirRengi("kapora", (k, app) =>
            {
                // The comparison is strict, so an active deposit expiring today is not yet red;
                // red starts the day after. Returned or forfeited deposits are grey.
                if (k.Metin("durum") == "aktif" && !Cevir.Bos(k["gecerlilik_tarihi"]) &&
                    string.CompareOrdinal(k.Metin("gecerlilik_tarihi"), Tr.Bugun()) < 0)
                    return "kirmizi";
                return (k.Metin("durum") is "iade_edildi" or "yandi") ? "gri" : null;
            });

            // ---------- Satış ----------
            d.KaydetOnce("satis", (s, eski, app, kalemler) => Gk.SatisOnce(s, eski, app, kalemler));
            d.KaydetSonra("satis", (s, eski, app, kalemler) => Gk.SatisSonra(s, eski, app));
            d.SilOnce("satis", (s, app) => Gk.SatisSil(s, app));
            d.DetayEk("satis", (s, app) => GkArayuz.SatisDetay(s, app));
            // The checks are ordered: pending payment wins, then cancelled or draft, and only then
            // a loss. A sale with net_kar exactly 0 is not red.
            d.SatirRengi("satis", (k, app) =>
            {
                if (k.Metin("durum") == "odeme_bekliyor") return "sari";
                if (k.Metin("durum") is "iptal" or "taslak") return "gri";
                return k.Ondalik("net_kar") < 0m ? "kirmizi" : null;
            });

            // ---------- Senet ve taksit ----------
            d.Sanal("senet_taksit", "gecikme_gun",
                (k, app) => k.Ondalik("kalan") > 0.009m
                    ? Math.Max(0, Gk.GunFark(k["vade_tarihi"], Gk.Bugun())) : 0);
            d.KaydetOnce("senet_taksit", (n, eski, app, kalemler) => Gk.SenetOnce(n, eski, app));
            d.KaydetSonra("senet_taksit", (n, eski, app, kalemler) => Gk.SenetSonra(n, eski, app));
            d.SilOnce("senet_taksit", (n, app) => Gk.SenetSilOnce(n, app));
            // Paid instalments are grey regardless of date. An unpaid one turns red only when its
            // due date is strictly before today, using the same 0.009 tolerance as gecikme_gun.
            d.SatirRengi("senet_taksit", (k, app) =>
            {
                if (k.Metin("durum") == "odendi") return "gri";
                return (k.Ondalik("kalan") > 0.009m && string.CompareOrdinal(k.Metin("vade_tarihi"), Tr.Bugun()) < 0)
                    ? "kirmizi" : null;
            });

            // ---------- Kasa hareketi ----------
            d.KaydetOnce("kasa_hareket", (k, eski, app, kalemler) => Gk.KasaOnce(k, eski, app));
            // The cash-movement delete hook passes only the row to Gk.KasaSilOnce, not the app.
            d.SilOnce("kasa_hareket", (k, app) => Gk.KasaSilOnce(k));
            d.SatirRengi("kasa_hareket", (k, app) => k.Metin("yon") == "giris" ? "yesil" : null);

            // ---------- Pano widget'ı ----------
            d.PanoOzel(5, GkArayuz.PanoStok);

            // ---------- Raporlar ----------
            d.Rapor("arac-kar-zarar", GkRaporlar.KarZarar);
            d.Rapor("stok-yaslanma", GkRaporlar.StokYaslanma);
            d.Rapor("kdv-dokumu", GkRaporlar.KdvDokumu);
            d.Rapor("vadeli-alacak", GkRaporlar.VadeliAlacak);

            // ---------- Özel ekranlar ----------
            d.Sayfa("stok-panosu", StokPanosuSayfasi.Ciz);
            d.Sayfa("alim-sihirbazi", AlimSihirbaziSayfasi.Ciz);
            d.Sayfa("satis-kontrol", SatisKontrolSayfasi.Ciz);
            d.Sayfa("ortak-hesaplasma", OrtakHesaplasmaSayfasi.Ciz);

            // ---------- Belgeler ----------
            d.BelgeKosulu("satis-sozlesmesi", (k, app) => Gk.Kesin.Contains(k.Metin("durum")));
            d.BelgeYaz("satis-sozlesmesi", (yazici, k, app) => GkBelgeler.SatisSozlesmesi(yazici, k, app));
            d.BelgeYaz("teklif-foyu", (yazici, k, app) => GkBelgeler.TeklifFoyu(yazici, k, app));
            d.BelgeYaz("kapora-belgesi", (yazici, k, app) => GkBelgeler.KaporaBelgesi(yazici, k, app));

            // ---------- Demo ve testler ----------
            d.Demo(GkDemo.Yukle);
            GkTestler.Kaydet(d);
        }
    }
}
