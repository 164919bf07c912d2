/*
 * Builds the pre-sale check page for a vehicle and writes sales to spreadsheet exports. Ciz reads
 * its inputs from the page context's parameters and builds the form. When a sellable vehicle is
 * chosen, it runs the rule checks and the profit calculation on an unsaved sale record, then shows
 * the results, the partner split and a button that opens a sale record with the same values. The
 * calculate button writes the form values back into the parameters and redraws the page, so every
 * recalculation runs through Ciz again. A second section lists sales waiting for an invoice: Aktar
 * marks the selected ones, and Dosya exports either sale list as a table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static GaleriKar.Gk;

namespace GaleriKar
{
    public static class SatisKontrolSayfasi
    {
        /// <summary>
        /// Ids and numbers written into the page parameters use this culture, so the text stored in
        /// the parameters does not depend on the user's UI culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Keys are the stored sale type codes and values are their labels. Ciz replaces any
        /// parameter that is not a key with "bireysel".
        /// </summary>
        private static readonly Dictionary<string, string> SatisTuru = new Dictionary<string, string>
            { ["bireysel"] = "Bireysel", ["kurumsal"] = "Kurumsal", ["galeriye_toptan"] = "Galeriye toptan" };

        // ============================================================ dosyalar

        public static void KdvDosyasi(Uygulama app, string bas, string bit)
        {
            // Both bounds are inclusive, the rows are sorted by date then id, and at most 5000
            // sales are read.
            Dosya(app, app.Listele("satis",
                new Kosul { ["durum"] = Kesin, ["satis_tarihi >="] = bas, ["satis_tarihi <="] = bit },
                "satis_tarihi ASC, id ASC", 5000), "kdv-ozel-matrah-", "KDV özel matrah");
        }
        /// <summary>
        /// Sales with a final status whose invoice is still "kesilecek", which is the same filter
        /// the page's invoice list uses.
        /// </summary>
        public static void FaturaDosyasi(Uygulama app)
        {
            Dosya(app, app.Listele("satis",
                new Kosul { ["durum"] = Kesin, ["fatura_durumu"] = "kesilecek" },
                "satis_tarihi ASC, id ASC", 5000), "fatura-taslagi-", "Fatura taslağı");
        }
        /// <summary>
        /// Writes one row per sale, with values in the same order as the headers. A missing vehicle
        /// or buyer is replaced by an empty record, so the row is still written with those fields
        /// read from it.
        /// </summary>
        private static void Dosya(Uygulama app, List<Kayit> liste, string onek, string sayfaAdi)
        {
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var basliklar = new[] { "Satış no", "Satış tarihi", "Alıcı", "TCKN/VKN", "Vergi dairesi", "Adres", "İlçe", "İl", "E-posta",
                "Plaka", "Şasi no", "Marka", "Model", "Model yılı", "KDV rejimi", "Satış bedeli (KDV dahil)", "Alış bedeli", "Matrah",
                "KDV oranı", "KDV tutarı", "Konsinye komisyonu", "Fatura no", "Fatura durumu" };
            var satirlar = new List<IReadOnlyList<object>>();
            // Money columns are converted to decimal and written with two decimals in the Turkish
            // culture, e.g. 1234.5 becomes "1234,50".
            string F(object x) => Cevir.Ondalik(x).ToString("0.00", tr);
            foreach (var s in liste)
            {
                // The purchase price column is read from the vehicle record, not from the sale.
                var arac = Arac(app, s.Tam("arac_id")) ?? new Kayit();
                var alici = app.Bul("cari", s.Tam("alici_id")) ?? new Kayit();
                satirlar.Add(new object[]
                {
                    s.Metin("satis_no"), Tr.TarihBicim(s["satis_tarihi"]), alici.Metin("unvan"), alici.Metin("tckn_vkn"),
                    alici.Metin("vergi_dairesi"), alici.Metin("adres"), alici.Metin("ilce"), alici.Metin("il"), alici.Metin("eposta"),
                    arac.Metin("plaka"), arac.Metin("sasi_no"), arac.Metin("marka"), arac.Metin("model"), arac.Metin("model_yili"),
                    Ad(SatisRejim, s["kdv_rejimi"]), F(s["satis_bedeli"]), F(arac["alis_bedeli"]), F(s["ozel_matrah"]),
                    Tr.SayiKisa(s["kdv_orani"], 4), F(s["kdv_tutari"]), F(s["galeri_geliri"]), s.Metin("fatura_no"),
                    app.Goster("satis", "fatura_durumu", s["fatura_durumu"]),
                });
            }
            // An empty list only shows a notice, and no file is produced.
            if (satirlar.Count == 0) { app.Bildir("bilgi", "Dosyaya yazılacak satış yok."); return; }
            // The file name is the prefix followed by today's date text.
            DisaAktar.Tablo(app, onek + Tr.Bugun(), sayfaAdi, basliklar, satirlar);
        }

        /// <summary>Seçili satışları "entegratöre aktarıldı" işaretler.</summary>
        public static int Aktar(Uygulama app, IEnumerable<long> secili)
        {
            // Counts only the sales that were actually updated, which is the number the page
            // reports back to the user.
            int n = 0;
            // All updates run inside one app.Db.Islem call, not one call per sale.
            app.Db.Islem(() =>
            {
                foreach (var id in secili)
                {
                    var s = app.Bul("satis", id);
                    // Skips unknown ids, sales whose status is not in Kesin, and sales not waiting
                    // for an invoice. A sale already marked is therefore not counted again.
                    if (s == null || !Kesin.Contains(s.Metin("durum")) || s.Metin("fatura_durumu") != "kesilecek") continue;
                    // Only fatura_durumu is passed to Kaydet, together with the existing id.
                    app.Kaydet("satis", new Kayit { ["fatura_durumu"] = "entegratore_aktarildi" }, id);
                    n++;
                }
            });
            return n;
        }

        // ============================================================ sayfa

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // Parameters arrive as text and are converted here. A result of 0 means no vehicle is
            // chosen.
            long aracSecim = (long)Sayi(b.Al("arac"));
            var aktifAraclar = app.Listele("arac", new Kosul { ["durum"] = Satilabilir }, "id DESC", 500);
            var secimler = aktifAraclar.ToDictionary(x => x.Id, x => app.GorunumAdi("arac", x) + " · " + Ad(AracDurum, x["durum"]));
            // An id is accepted only if it is among the up to 500 newest sellable vehicles. An id
            // that is no longer sellable gives null, and the page shows the empty prompt.
            var arac = aracSecim != 0 && secimler.ContainsKey(aracSecim) ? Arac(app, aracSecim) : null;
            decimal bedel = Sayi(b.Al("bedel"));
            long km = (long)Sayi(b.Al("km"));
            // Falls back to today when the parameter does not parse. The date field below parses
            // this value exactly as yyyy-MM-dd, so both sources must produce that form.
            var tarih = Alan.TarihCoz(Metin(b.Al("tarih"))) ?? Bugun();
            var tur = Metin(b.Al("tur"));
            if (!SatisTuru.ContainsKey(tur)) tur = "bireysel";
            decimal komisyon = Sayi(b.Al("komisyon"));
            long danisman = (long)Sayi(b.Al("danisman"));
            // An empty or zero price takes the vehicle's listing price. For example, bedel 0 with
            // ilan_fiyati 850000 makes bedel 850000. Km is filled in the same way from km_guncel.
            if (arac != null && bedel <= 0) bedel = arac.Ondalik("ilan_fiyati");
            if (arac != null && km <= 0) km = arac.Tam("km_guncel");

            var aracSec = Ui.AramaliSecim("Araç",
                secimler.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)),
                arac?.Id.ToString(Inv), "— satılacak aracı seçin —");
            var tarihG = Ui.Tarih("Satış tarihi", DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
            // Passing null leaves the input empty instead of showing 0.
            var bedelG = Ui.Para("Satış bedeli (KDV dahil)", bedel > 0 ? bedel : null);
            var kmG = Ui.Sayi("Teslim km", km > 0 ? km : null, 0, "km", en: 0m);
            var turG = Ui.Secim("Satış türü", SatisTuru, tur);
            var komG = Ui.Para("Aracı komisyonu", komisyon > 0 ? komisyon : null);
            var danG = Ui.Secim("Danışman (prim için)",
                app.Db.Satirlar("SELECT `id`, `ad` FROM `sistem_kullanici` WHERE `aktif` = 1 ORDER BY `ad`")
                      .Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("ad"))),
                danisman != 0 ? danisman.ToString(Inv) : null, "—");

            // The button computes nothing itself. It clears all parameters, stores each input's
            // current value as invariant text (null when an input is empty) and calls Yenile,
            // which rebuilds the page through Ciz. Clearing first drops any parameter that is not
            // listed here.
            var hesaplaBtn = Ui.Buton("Kontrol et ve hesapla", "ana", "kalkan", () =>
            {
                b.Parametreler.Clear();
                b.Parametreler["arac"] = aracSec.SeciliDeger;
                b.Parametreler["tarih"] = tarihG.Deger?.ToString("yyyy-MM-dd", Inv);
                b.Parametreler["bedel"] = bedelG.Deger?.ToString(Inv);
                b.Parametreler["km"] = kmG.Deger?.ToString(Inv);
                b.Parametreler["tur"] = turG.SeciliDeger;
                b.Parametreler["komisyon"] = komG.Deger?.ToString(Inv);
                b.Parametreler["danisman"] = danG.SeciliDeger;
                b.Yenile();
            });
            hesaplaBtn.HorizontalAlignment = HorizontalAlignment.Left;

            var govde = Ui.Dikey(16,
                Ui.Kart(Ui.Dikey(10,
                    Ui.Form((aracSec, 8), (tarihG, 4), (bedelG, 3), (kmG, 3), (turG, 3), (komG, 3), (danG, 4)),
                    hesaplaBtn)));

            if (arac == null)
            {
                govde.Children.Add(Ui.Kart(Ui.Bos("Satışa çıkmadan önce mevzuat kilitlerini ve net kârı görmek için aracı seçin.", "kalkan")));
            }
            else
            {
                // A sale record built only for the checks and the calculation. Nothing here is
                // saved.
                var satis = new Kayit
                {
                    ["arac_id"] = arac.Id, ["satis_tarihi"] = tarih, ["teslim_km"] = km, ["satis_bedeli"] = bedel,
                    ["satis_turu"] = tur, ["araci_komisyonu"] = komisyon, ["danisman"] = danisman != 0 ? (object)danisman : null,
                };
                var kurallar = MevzuatKontrol(app, arac, satis);
                // Only rules whose Durum is "kaldi" count as blocking. Other states still appear
                // in the rule table.
                int engel = kurallar.Count(k => k.Durum == "kaldi");
                var hesap = SatisHesapla(app, satis, arac);

                var sonuc = Ui.Dikey(10);
                sonuc.Children.Add(engel > 0
                    ? Ui.Uyari(engel + " kural satışı engelliyor. Geçilebilir kuralları yalnız yönetici, satış kaydında gerekçe yazarak geçebilir.", "hata")
                    : Ui.Uyari("Mevzuat kontrollerinde engel yok.", "basari"));
                sonuc.Children.Add(GkArayuz.KuralTablosu(kurallar));
                govde.Children.Add(Ui.Kart(sonuc, "Mevzuat kontrolü · " + app.GorunumAdi("arac", arac)));

                var istatistikler = Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("KDV", Tr.ParaBicim(hesap["kdv_tutari"]), "fis", "turuncu",
                        Ad(SatisRejim, hesap["kdv_rejimi"]) + " · %" + Tr.SayiKisa(hesap["kdv_orani"], 4)),
                    Ui.Istatistik("Satış (KDV hariç)", Tr.ParaBicim(hesap["satis_kdv_haric"]), "etiket", "mavi"),
                    Ui.Istatistik("Toplam maliyet", Tr.ParaBicim(hesap["toplam_maliyet"]), "hesap", "mor", hesap.Tam("stok_gun") + " gün stokta"),
                    Ui.Istatistik("Net kâr", Tr.ParaBicim(hesap["net_kar"]), "para", hesap.Ondalik("net_kar") >= 0 ? "yesil" : "kirmizi", "%" + Tr.SayiKisa(hesap["kar_yuzde"], 4)),
                }, 4);
                // The footer's net profit is taken from hesap, not summed from the rows above it.
                var tablo = Ui.Tablo(new[]
                {
                    new TabloSutunu("Kalem", false, "*", 0, true),
                    new TabloSutunu("Tutar", true, "Auto", 0, false),
                }, new List<object[]>
                {
                    new object[] { "Satış bedeli (KDV dahil)", Tr.ParaBicim(bedel) },
                    new object[] { "Alış bedeli", Tr.ParaBicim(arac["alis_bedeli"]) },
                    new object[] { hesap.Metin("kdv_rejimi") == "ozel_matrah" ? "Özel matrah: (satış − alış) / (1 + %" + Tr.SayiKisa(hesap["kdv_orani"], 4) + ")" : "Matrah", Tr.ParaBicim(hesap["ozel_matrah"]) },
                    new object[] { "KDV", "− " + Tr.ParaBicim(hesap["kdv_tutari"]) },
                    new object[] { "Toplam maliyet (alış + indirilemeyen KDV + masraflar)", "− " + Tr.ParaBicim(hesap["toplam_maliyet"]) },
                    new object[] { "Aracı komisyonu", "− " + Tr.ParaBicim(komisyon) },
                    new object[] { "Danışman primi", "− " + Tr.ParaBicim(hesap["danisman_primi"]) },
                    new object[] { "Bağlı sermaye maliyeti (" + hesap.Tam("stok_gun") + " gün)", "− " + Tr.ParaBicim(hesap["sermaye_maliyeti"]) },
                    new object[] { "Satış sonrası masraf", "− " + Tr.ParaBicim(hesap["satis_sonrasi_masraf"]) },
                }, new object[] { Ui.Kalin("Net kâr"), Ui.Kalin(Tr.ParaBicim(hesap["net_kar"])) });

                var hesapKutusu = Ui.Dikey(12, istatistikler, tablo);
                // The commission, its KDV and the owner's payout are shown only for the
                // konsinye_komisyon regime.
                if (hesap.Metin("kdv_rejimi") == "konsinye_komisyon")
                    hesapKutusu.Children.Add(Ui.TanimListesi(
                        ("Galeri geliri (komisyon, KDV dahil)", Tr.ParaBicim(hesap["galeri_geliri"])),
                        ("Komisyon KDV'si", Tr.ParaBicim(hesap["komisyon_kdv"])),
                        ("Sahibine ödenecek", Ui.Kalin(Tr.ParaBicim(hesap["sahibe_odenecek"])))));

                var ortaklar = app.Db.Satirlar("SELECT * FROM `arac_ortak` WHERE `arac_id` = ?", arac.Id);
                if (ortaklar.Count > 0)
                {
                    // Partners share net profit plus capital cost, because the capital cost is
                    // added back. For example, net 40000 and capital cost 5000 give 45000 to
                    // distribute.
                    decimal dagitilan = hesap.Ondalik("net_kar") + hesap.Ondalik("sermaye_maliyeti");
                    hesapKutusu.Children.Add(Ui.UstBaslik("Ortak dağılımı"));
                    hesapKutusu.Children.Add(Ui.Tablo(new[]
                    {
                        new TabloSutunu("Ortak", false, "*", 0, false), new TabloSutunu("Pay", true, "Auto", 0, false),
                        new TabloSutunu("Sermaye", true, "Auto", 0, false), new TabloSutunu("Kâr / zarar payı", true, "Auto", 0, false),
                        new TabloSutunu("Hesaplaşmada ödenecek", true, "Auto", 0, false),
                    }, ortaklar.Select(o =>
                    {
                        // Each partner's share is rounded to two decimals. For example, 30% of
                        // 45000 is 13500. The settlement column is contribution + expenses paid +
                        // share − amount already paid, e.g. 200000 + 3000 + 13500 − 0 = 216500.
                        decimal pay = Yuvarla(dagitilan * o.Ondalik("pay_yuzde") / 100m, 2);
                        return new object[]
                        {
                            !Cevir.Bos(o["ortak_id"]) ? app.GorunumAdi("cari", o.Tam("ortak_id")) : "Galeri (kendi payı)",
                            "%" + Tr.SayiKisa(o["pay_yuzde"], 4), Tr.ParaBicim(o["sermaye_katkisi"]), Tr.ParaBicim(pay),
                            Tr.ParaBicim(o.Ondalik("sermaye_katkisi") + o.Ondalik("odedigi_masraf") + pay - o.Ondalik("odenen_tutar")),
                        };
                    }).ToList()));
                    hesapKutusu.Children.Add(Ui.Ipucu("Ortaklara dağıtılan kâr = net kâr + sermaye maliyeti (faiz maliyeti ortaklara dağıtılmaz)."));
                }

                // Opens a new sale form filled with the current values. A zero commission or
                // advisor is passed as null.
                var kaydetBtn = Ui.Buton("Bu koşullarla satış kaydı aç", "ana", "onay", () =>
                    Gezgin.YeniKayit("satis", new
                    {
                        arac_id = arac.Id, satis_bedeli = bedel, teslim_km = km, satis_tarihi = tarih, satis_turu = tur,
                        araci_komisyonu = komisyon > 0 ? (decimal?)komisyon : null,
                        danisman = danisman != 0 ? (long?)danisman : null,
                    }));
                kaydetBtn.HorizontalAlignment = HorizontalAlignment.Left;
                // The button is added only when the user has write permission on satis.
                if (app.Kimlik.Izin("satis", "yaz")) hesapKutusu.Children.Add(kaydetBtn);

                govde.Children.Add(Ui.Kart(hesapKutusu, "Kâr hesabı"));
            }

            // ------------------------------------------------- fatura hazırlanacaklar

            var kesilecek = app.Listele("satis", new Kosul { ["durum"] = Kesin, ["fatura_durumu"] = "kesilecek" }, "satis_tarihi ASC", 500);
            // Each row's checkbox is collected here, and its Tag holds the sale id that the mark
            // button reads back.
            var secimKutulari = new List<CheckBox>();
            var satirlar = kesilecek.Select(s =>
            {
                var kutu = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = s.Id };
                secimKutulari.Add(kutu);
                return new object[] { kutu, s.Metin("satis_no"), Tr.TarihBicim(s["satis_tarihi"]), app.GorunumAdi("cari", s.Tam("alici_id")),
                    app.GorunumAdi("arac", s.Tam("arac_id")), Ad(SatisRejim, s["kdv_rejimi"]), Tr.ParaBicim(s["satis_bedeli"]), Tr.ParaBicim(s["kdv_tutari"]) };
            }).ToList();
            // A row click opens the sale by its index in kesilecek, so the rows must stay in the
            // same order as that list.
            var faturaTablosu = Ui.Tablo(new[]
            {
                new TabloSutunu("", false, "34", 0, false), new TabloSutunu("Satış", false, "Auto", 0, false),
                new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Alıcı", false, "1.4*", 0, false),
                new TabloSutunu("Araç", false, "1.8*", 0, false), new TabloSutunu("Rejim", false, "1.4*", 0, true),
                new TabloSutunu("Bedel", true, "Auto", 0, false),
                new TabloSutunu("KDV", true, "Auto", 0, false),
            }, satirlar, null, i => Gezgin.Ac("satis", kesilecek[i].Id), "Kesilecek fatura yok.", true, null, true);
            var tabloKutusu = Ui.Dikey(10, faturaTablosu);
            if (satirlar.Count > 0)
            {
                var aktarBtn = Ui.Buton("Seçilileri \"Entegratöre aktarıldı\" işaretle", "ikincil", "gonder", () =>
                {
                    // Collects the ids of the checked rows only. With nothing checked, the list is
                    // empty and Aktar returns 0.
                    var ids = secimKutulari.Where(c => c.IsChecked == true).Select(c => (long)c.Tag).ToList();
                    int n = 0;
                    // If Dene reports failure, the handler returns without a notice or a refresh.
                    if (!KayitIslemleri.Dene(app, () => n = Aktar(app, ids))) return;
                    app.Bildir(n > 0 ? "basari" : "uyari", n > 0
                        ? n + " satış \"Entegratöre aktarıldı\" olarak işaretlendi. Fatura numarasını satış kaydına yazıp durumu \"Kesildi\" yapın."
                        : "Seçili satış yok.");
                    // Redrawing reruns the "kesilecek" query, so marked sales drop out of the
                    // list.
                    KayitIslemleri.Duyur("satis", 0); b.Yenile();
                });
                aktarBtn.HorizontalAlignment = HorizontalAlignment.Left;
                tabloKutusu.Children.Add(aktarBtn);
            }
            govde.Children.Add(Ui.Kart(tabloKutusu, "Kesilecek faturalar", Ui.Buton("Fatura taslağı (Excel)", "hayalet", "indir", () => FaturaDosyasi(app))));
            govde.Children.Add(Ui.Ipucu("Program e-Fatura / e-Arşiv göndermez: dosya entegratör ya da muhasebe programına aktarılacak fatura verisini (alıcı, araç, matrah, KDV) içerir. Özel matrahlı satışta faturaya matrah ve hesaplanan KDV ayrıca yazılır."));

            // The header action exports KDV rows from the start of the month to today.
            return new SayfaIcerigi(govde) { Aksiyonlar = { Ui.Buton("KDV dökümü (Excel)", "hayalet", "indir", () => KdvDosyasi(app, Tr.AyBasi(), Bugun())) } };
        }
    }
}
