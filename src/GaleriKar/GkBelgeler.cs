/*
 * Builds three printable documents for a used-car dealership: a sale contract, a sale offer sheet
 * and a deposit receipt. Each public method takes a BelgeYazici, a source record and the Uygulama,
 * then looks up the linked car and customer records by id. It writes boxes, tables, notes and
 * signature lines in a fixed order, and that order is the printed layout. Text taken from records
 * goes through K, while values from the Tr formatting helpers are inserted as they are.
 */
using CY.Belge;
using CY.Veri;

namespace GaleriKar;

/// <summary>
/// İkinci el araç galerisine özel belgeler.
/// </summary>
public static class GkBelgeler
{
    /// <summary>
    /// Null becomes an empty string before BelgeBicim.Kacis, so callers can pass missing fields
    /// directly.
    /// </summary>
    static string K(string metin) => BelgeBicim.Kacis(metin ?? string.Empty);
    /// <summary>
    /// The asterisks are added after K runs, so only the inner text goes through Kacis and the
    /// markers stay intact as bold markup. The offer price below uses the same pattern inline.
    /// </summary>
    static string Kalin(string metin) => "**" + K(metin) + "**";

    /// <summary>Satış sözleşmesi — 2.el araç satış sözleşmesi.</summary>
    public static void SatisSozlesmesi(BelgeYazici b, Kayit s, Uygulama app)
    {
        // When the car or buyer id finds nothing, an empty Kayit takes its place so the document
        // still renders instead of hitting a null reference.
        var a = app.Bul("arac", s.Tam("arac_id")) ?? new Kayit();
        var m = app.Bul("cari", s.Tam("alici_id")) ?? new Kayit();
        // The expertise summary is fetched only when the car record actually loaded (Count > 0).
        // Otherwise eks stays null, and the section below shows either the exemption note or
        // nothing.
        Kayit? eks = a.Count > 0 ? Gk.SatisEkspertizi(app, a, s) : null;
        var kalemler = app.Kalemler("satis", s.Id);
        // Promissory-note installments for this sale, sorted by due date ascending and capped at
        // 100 rows.
        var senetler = app.Listele("senet_taksit", new Kosul { ["satis_id"] = s.Id }, "vade_tarihi ASC", 100);
        var firma = app.Ayar("firma_adi", null) ?? string.Empty;
        string yetki = Gk.Metin(app.SektorAyar("yetki_belge_no", string.Empty));
        // Trimming spaces and slashes cleans up partial addresses: with only il "Ankara", " /
        // Ankara" becomes "Ankara", and with both empty the result is an empty string.
        var ilceIl = (m.Metin("ilce") + " / " + m.Metin("il")).Trim(' ', '/');

        // Seller details go in the left column and buyer details in the right, side by side.
        b.IkiSutun(sol => sol.Kutu("Satıcı", k => k.TanimTablosu(
                ("Ünvan", K(firma)),
                ("Yetki belgesi no", yetki.Length > 0 ? K(yetki) : "—"),
                ("Sözleşme no", K(s.Metin("satis_no"))),
                ("Sözleşme tarihi", Tr.TarihBicim(s["satis_tarihi"])))),
            sag => sag.Kutu("Alıcı", k => k.TanimTablosu(
                ("Ad soyad / ünvan", K(m.Metin("unvan"))),
                ("TCKN / VKN", K(m.Metin("tckn_vkn"))),
                ("Adres", K((m.Metin("adres") + " " + ilceIl).Trim())),
                ("Telefon", K(m.Metin("telefon"))))));

        b.Kutu("Araç", k =>
        {
            // The left table holds identity data and the right holds condition data. Tramer shows
            // "Yok" unless tramer_tutari is greater than zero.
            k.IkiSutun(
                sol => sol.TanimTablosu(
                    ("Plaka", Kalin(a.Metin("plaka"))),
                    ("Marka / model", K((a.Metin("marka") + " " + a.Metin("model") + " " + a.Metin("paket")).Trim())),
                    ("Model yılı", a.Metin("model_yili")),
                    ("Şasi no", K(a.Metin("sasi_no"))),
                    ("Yakıt / vites", Gk.Ad(Gk.Yakit, a["yakit"]) + " / " + Gk.Ad(Gk.Vites, a["vites"])),
                    ("Renk", K(a.Metin("renk")))),
                sag => sag.TanimTablosu(
                    ("Teslim km", Tr.SayiBicim(s.Tam("teslim_km"), 0) + " km"),
                    ("İlk tescil", Tr.TarihBicim(a["ilk_tescil_tarihi"])),
                    ("Boyalı parçalar", Gk.ParcaAdlari(a["boyali_parcalar"])),
                    ("Değişen parçalar", Gk.ParcaAdlari(a["degisen_parcalar"])),
                    ("Tramer kaydı", a.Ondalik("tramer_tutari") > 0 ? Tr.ParaBicim(a["tramer_tutari"]) : "Yok"),
                    ("Anahtar sayısı", a.Metin("anahtar_sayisi"))));
        });

        // There are three outcomes: the expertise summary when a report was found, an exemption
        // note when the sale is flagged ekspertiz_muaf, and no section otherwise.
        if (eks is not null)
        {
            // The firm name is looked up only when firma_id is non-empty, so GorunumAdi is never
            // called with a blank id.
            string firmaAdi = !Cevir.Bos(eks["firma_id"])
                ? app.GorunumAdi("cari", eks.Tam("firma_id")) : string.Empty;
            // An empty or null rapor_no falls back to "#" plus the record id. For example, record
            // 42 prints "#42 · <date>".
            string? no = eks.MetinVeyaNull("rapor_no");
            b.Kutu("Satış öncesi ekspertiz raporu özeti", k => k.TanimTablosu(
                ("Rapor no / tarih", K((string.IsNullOrEmpty(no) ? "#" + eks.Id : no) + " · " + Tr.TarihBicim(eks["rapor_tarihi"]))),
                ("Ekspertiz firması", K(firmaAdi + (eks.Bool("tse_belgeli") ? " (TSE hizmet yeterlilik belgeli)" : string.Empty))),
                ("Rapordaki km", eks.Tam("km") > 0 ? Tr.SayiBicim(eks.Tam("km"), 0) + " km" : "—"),
                ("Boyalı / lokal boyalı", Gk.ParcaAdlari(eks["boyali_parcalar"]) + " / " + Gk.ParcaAdlari(eks["lokal_boyali_parcalar"])),
                ("Değişen", Gk.ParcaAdlari(eks["degisen_parcalar"])),
                ("Tespit edilen kusurlar", Cevir.Bos(eks["mekanik_notlar"]) ? "Yok" : K(eks.Metin("mekanik_notlar")))));
        }
        else if (s.Bool("ekspertiz_muaf"))
        {
            // The stored age and delivery km are interpolated as they are, and this note appears
            // only when no expertise record exists.
            b.Not("Araç " + s.Tam("arac_yasi") + " yaşında ve/veya " + Tr.SayiBicim(s.Tam("teslim_km"), 0)
                  + " km olduğundan satış öncesi ekspertiz raporu zorunluluğu kapsamı dışındadır.");
        }

        b.Kutu("Bedel ve ödeme", k =>
        {
            // Each payment line becomes four cells. For odeme_turu "senet", the description is
            // prefixed with the count and first due date, so 6 installments give "6 senet, ilk
            // vade <date> " followed by aciklama, trimmed.
            var satirlar = kalemler.Select(x => (IReadOnlyList<string>)new[]
            {
                Gk.Ad(Gk.SatisOdeme, x["odeme_turu"], x.Metin("odeme_turu")),
                Tr.TarihBicim(x["tarih"]),
                K(((x.Metin("odeme_turu") == "senet"
                    ? x.Tam("taksit_sayisi") + " senet, ilk vade " + Tr.TarihBicim(x["ilk_vade"]) + " " : string.Empty)
                   + x.Metin("aciklama")).Trim()),
                Tr.ParaBicim(x["tutar"])
            }).ToList();
            // A single placeholder row keeps the table from printing with a header only.
            if (satirlar.Count == 0) satirlar.Add(new[] { "Ödeme kalemi girilmemiş.", string.Empty, string.Empty, string.Empty });
            // Index 3 right-aligns the amount column.
            k.Tablo(new[] { "Ödeme şekli", "Tarih", "Açıklama", "Tutar" }, satirlar, sagHizali: new[] { 3 });
            var toplamlar = new List<(string, string)> { ("Satış bedeli (KDV dahil)", Tr.ParaBicim(s["satis_bedeli"])) };
            // The remaining balance appears only above 0.01, so leftovers of a cent or less are
            // not printed.
            if (s.Ondalik("kalan") > 0.01m) toplamlar.Add(("Kalan", Tr.ParaBicim(s["kalan"])));
            k.Toplamlar(toplamlar);
            // The total is repeated in words, computed from the decimal satis_bedeli.
            k.Paragraf("Yazıyla: " + Tr.Yaziyla(s.Ondalik("satis_bedeli")));
        });

        // The payment plan box is written only when installment rows exist.
        if (senetler.Count > 0)
        {
            b.Kutu("Senet / çek ödeme planı", k => k.Tablo(
                new[] { "Sıra", "No", "Vade", "Tutar" },
                senetler.Select(n => (IReadOnlyList<string>)new[]
                {
                    n.Metin("sira_no"), K(n.Metin("senet_no")), Tr.TarihBicim(n["vade_tarihi"]), Tr.ParaBicim(n["tutar"])
                }).ToList(), sagHizali: new[] { 3 }));
        }

        // 3 months and 5000 km are the defaults passed to Gk.AyarTam.
        long garantiAy = Gk.AyarTam(app, "garanti_ay", 3);
        long garantiKm = Gk.AyarTam(app, "garanti_km", 5000);
        // Which text appears depends only on garanti_kapsaminda. The end date and end km are read
        // from the sale record, not computed from garantiAy or garantiKm.
        b.Kutu("Garanti", k => k.Paragraf(s.Bool("garanti_kapsaminda")
            ? "Satıcı; aracın motor, şanzıman, tork konvertörü, diferansiyel ve elektrik sistemini "
              + $"teslimden itibaren {garantiAy} ay ya da {Tr.SayiBicim(garantiKm, 0)} km (hangisi önce dolarsa; "
              + $"bitiş: **{Tr.TarihBicim(s["garanti_bitis_tarihi"])}** / **{Tr.SayiBicim(s.Tam("garanti_bitis_km"), 0)} km**) süreyle "
              + "garanti eder. Ekspertiz raporunda yazılı kusurlar, kullanıcı hatası, kaza ve olağan aşınmadan doğan "
              + "arızalar garanti kapsamı dışındadır."
            : "Araç, yaşı / kilometresi ya da satış türü nedeniyle yasal garanti kapsamı dışındadır.",
            hiza: Hiza.Iki));

        // The yevmiye number gets a "· " prefix only when present, and Trim drops the leading
        // space when noter_adi is empty.
        string noter = (s.Metin("noter_adi") + " " + (Cevir.Bos(s["noter_yevmiye_no"]) ? string.Empty : "· " + s.Metin("noter_yevmiye_no"))).Trim();
        // If teslim_tarihi is empty, the sale date is printed as the delivery date.
        b.Kutu("Teslim ve devir", k => k.TanimTablosu(
            ("Teslim tarihi", Tr.TarihBicim(Cevir.Bos(s["teslim_tarihi"]) ? s["satis_tarihi"] : s["teslim_tarihi"])),
            ("Noter / yevmiye", noter.Length > 0 ? K(noter) : "—"),
            ("Noter tarihi", Tr.TarihBicim(s["noter_tarihi"])),
            ("Noter güvenli ödeme", s.Bool("guvenli_odeme") ? "Evet" : "Hayır")));

        // Fixed contract clauses, separated by newline characters inside a single note.
        b.Not("1. Alıcı aracı görmüş, denemiş ve satış öncesi ekspertiz raporunu okumuştur.\n"
            + "2. Mülkiyet devri noter satış senedi ile yapılır; ödeme planındaki peşin ödemeler yapılmadan araç teslim edilmez.\n"
            + "3. Teslimden sonraki trafik cezası, köprü / otoyol geçişi ve vergi yükümlülükleri alıcıya aittir.\n"
            + "4. 6502 sayılı Tüketicinin Korunması Hakkında Kanun ve ikinci el motorlu kara taşıtı ticaretine ilişkin "
            + "mevzuat hükümleri saklıdır. Uyuşmazlıklarda tüketici hakem heyetleri ve tüketici mahkemeleri yetkilidir.");
        // The seller signs under the firm name setting and the buyer under the customer's title.
        b.Imzalar(new Imza("Satıcı", firma), new Imza("Alıcı", m.Metin("unvan")));
    }

    /// <summary>Satış teklifi fişi.</summary>
    public static void TeklifFoyu(BelgeYazici b, Kayit t, Uygulama app)
    {
        // As in the contract, missing car or customer records are replaced by empty ones.
        var a = app.Bul("arac", t.Tam("arac_id")) ?? new Kayit();
        var m = app.Bul("cari", t.Tam("musteri_id")) ?? new Kayit();
        // The offer price is list price minus discount; for example 500000 − 20000 = 480000,
        // printed in bold below.
        decimal fiyat = t.Ondalik("satis_fiyati") - t.Ondalik("indirim");

        b.IkiSutun(
            sol => sol.Kutu("Müşteri", k => k.TanimTablosu(
                ("Ad soyad / ünvan", K(m.Metin("unvan"))),
                ("Telefon", K(m.Metin("telefon"))),
                ("Teklif no", K(t.Metin("teklif_no"))),
                ("Tarih / geçerlilik", Tr.TarihBicim(t["tarih"]) + " – " + Tr.TarihBicim(t["gecerlilik_tarihi"])))),
            sag => sag.Kutu("Araç", k => k.TanimTablosu(
                ("Plaka", Kalin(a.Metin("plaka"))),
                ("Marka / model", K((a.Metin("marka") + " " + a.Metin("model") + " " + a.Metin("paket")).Trim())),
                ("Model yılı / km", a.Metin("model_yili") + " · " + Tr.SayiBicim(a.Tam("km_guncel"), 0) + " km"),
                ("Yakıt / vites", Gk.Ad(Gk.Yakit, a["yakit"]) + " / " + Gk.Ad(Gk.Vites, a["vites"])))));

        var satir = new List<(string, string)>
        {
            ("Satış fiyatı (KDV dahil)", Tr.ParaBicim(t["satis_fiyati"])),
            ("İndirim", Tr.ParaBicim(t["indirim"])),
            ("Teklif fiyatı", "**" + Tr.ParaBicim(fiyat) + "**")
        };
        // Trade-in rows are added only when takas_var is set. The km segment is omitted when
        // takas_km is zero or negative.
        if (t.Bool("takas_var"))
        {
            satir.Add(("Takas aracı", K((t.Metin("takas_marka") + " " + t.Metin("takas_model") + " " + t.Metin("takas_model_yili")
                     + " · " + t.Metin("takas_plaka")
                     + (t.Tam("takas_km") > 0 ? " · " + Tr.SayiBicim(t.Tam("takas_km"), 0) + " km" : string.Empty)).Trim())));
            satir.Add(("Takas değeri", Tr.ParaBicim(t["verilen_takas_bedeli"])));
        }
        satir.Add(("Peşinat", Tr.ParaBicim(t["pesinat"])));
        // Loan rows appear only for a positive kredi_tutari. Empty bank, installment or total
        // fields print "—" rather than a formatted zero.
        if (t.Ondalik("kredi_tutari") > 0)
        {
            satir.Add(("Kredi tutarı", Tr.ParaBicim(t["kredi_tutari"])));
            satir.Add(("Banka / faiz / vade", K((Cevir.Bos(t["banka"]) ? "—" : t.Metin("banka"))
                      + " · aylık %" + Tr.SayiKisa(t["aylik_faiz"], 4) + " · " + t.Tam("vade_ay") + " ay")));
            satir.Add(("Aylık taksit (BSMV + KKDF dahil)", "**" + (Cevir.Bos(t["aylik_taksit"]) ? "—" : Tr.ParaBicim(t["aylik_taksit"])) + "**"));
            satir.Add(("Toplam geri ödeme (tahsis dahil)", Cevir.Bos(t["toplam_geri_odeme"]) ? "—" : Tr.ParaBicim(t["toplam_geri_odeme"])));
        }
        // The accumulated rows are converted to an array for TanimTablosu, in the order they were
        // added.
        b.Kutu("Teklif", k => k.TanimTablosu(satir.ToArray()));
        b.Not("Bu teklif " + Tr.TarihBicim(t["gecerlilik_tarihi"]) + " tarihine kadar geçerlidir. Kredi tutarı, faiz ve "
            + "taksitler bankanın onayına bağlıdır; taksit BSMV ve KKDF dahil tahmini hesaptır. Takas değeri, takas "
            + "aracının teslimde ekspertiz sonucuyla teyit edilmesi koşuluyla verilmiştir.");
        // The consultant's name is resolved only when danisman is set; otherwise the signature
        // line is left unnamed.
        b.Imzalar(new Imza("Satış danışmanı", Cevir.Bos(t["danisman"]) ? string.Empty : app.KullaniciAdi(t.Tam("danisman"))),
                  new Imza("Müşteri", m.Metin("unvan")));
    }

    /// <summary>Kapora makbuzu — alınan kapora bedeli.</summary>
    public static void KaporaBelgesi(BelgeYazici b, Kayit k, Uygulama app)
    {
        var a = app.Bul("arac", k.Tam("arac_id")) ?? new Kayit();
        var m = app.Bul("cari", k.Tam("musteri_id")) ?? new Kayit();
        // Maps the iade_kosulu code to a refund sentence. An unrecognised or empty code adds no
        // sentence to the note.
        var iade = new Dictionary<string, string>
        {
            ["iade_edilir"] = "Satış gerçekleşmezse kapora alıcıya iade edilir.",
            ["yanar"] = "Alıcı vazgeçerse kapora iade edilmez.",
            ["yarisi_iade"] = "Alıcı vazgeçerse kaporanın yarısı iade edilir."
        };

        b.IkiSutun(
            sol => sol.Kutu("Alıcı", x => x.TanimTablosu(
                ("Ad soyad / ünvan", K(m.Metin("unvan"))),
                ("TCKN / VKN", K(m.Metin("tckn_vkn"))),
                ("Telefon", K(m.Metin("telefon"))))),
            sag => sag.Kutu("Araç", x => x.TanimTablosu(
                ("Plaka", K(a.Metin("plaka"))),
                ("Marka / model", K((a.Metin("marka") + " " + a.Metin("model") + " " + a.Metin("paket")).Trim())),
                ("Model yılı", a.Metin("model_yili")),
                ("Şasi no", K(a.Metin("sasi_no")))))
        );

        // The deposit amount is printed in bold with its written-out form in parentheses.
        b.Kutu("Kapora", x => x.TanimTablosu(
            ("Belge no", K(k.Metin("kapora_no"))),
            ("Tarih", Tr.TarihBicim(k["tarih"])),
            ("Kapora tutarı", "**" + Tr.ParaBicim(k["tutar"]) + "** (" + Tr.Yaziyla(k.Ondalik("tutar")) + ")"),
            ("Ödeme şekli", app.Goster("kapora", "odeme_turu", k["odeme_turu"])),
            ("Anlaşılan satış fiyatı", Cevir.Bos(k["anlasilan_fiyat"]) ? "—" : Tr.ParaBicim(k["anlasilan_fiyat"])),
            ("Geçerlilik tarihi", Tr.TarihBicim(k["gecerlilik_tarihi"]))));
        // The refund sentence sits between two fixed sentences, and TryGetValue lets an unknown
        // code produce an empty string.
        b.Not("Yukarıda bilgileri yazılı araç için belirtilen tutar kapora olarak alınmıştır. Kapora satış bedelinden "
            + "mahsup edilir. " + (iade.TryGetValue(k.Metin("iade_kosulu"), out var d) ? d : string.Empty)
            + " Geçerlilik tarihine kadar satış sözleşmesi yapılmazsa araç yeniden satışa çıkarılabilir.");
        // The gallery signs under the firma_adi setting, or an empty name when that setting
        // returns null.
        b.Imzalar(new Imza("Teslim eden (alıcı)", m.Metin("unvan")),
                  new Imza("Teslim alan (galeri)", app.Ayar("firma_adi", null) ?? string.Empty));
    }
}
