using CY.Veri;

namespace GaleriKar;

// Ortaklı araçlar: pay satırları, kâr payı dağıtımı, bakiye ve hesaplaşma.
public static partial class Gk
{
    /// <summary>Ortak payı kaydı öncesi: bir aracın payları toplamı %100'ü aşamaz; hesaplaşılmış satır değişmez.
    /// Durum ve bakiye OrtakSonra → OrtakYenile'de yazılır.</summary>
    public static void OrtakOnce(Kayit o, Kayit eski, Uygulama app)
    {
        // A settled row is frozen; only unsettled rows can change.
        if (eski != null && eski.Metin("hesaplasma_durumu") == "hesaplasildi")
            throw new Hata("Hesaplaşılmış ortak payı değiştirilemez.");
        decimal pay = o.Ondalik("pay_yuzde");
        // Excludes the row itself, so editing a share does not count its old value twice.
        decimal diger = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`pay_yuzde`),0) FROM `arac_ortak` WHERE `arac_id` = ? AND `id` <> ?", o.Tam("arac_id"), o.Id);
        // The 0.001 tolerance matches the wizard's check.
        if (diger + pay > 100.001m)
            throw new Hata("Ortak payları toplamı %100'ü aşıyor (%" + Tr.SayiKisa(diger + pay, 2)
                           + "). Bu araçta kalan pay: %" + Tr.SayiKisa(System.Math.Max(0m, 100m - diger), 2) + ".");
    }

    /// <summary>Ortak payı kaydı sonrası: kasaya giren sermaye, aracın mülkiyeti ve payların yeniden hesabı.</summary>
    public static void OrtakSonra(Kayit o, Kayit eski, Uygulama app)
    {
        long aracId = o.Tam("arac_id");
        // The previous capital entry is removed before it is rewritten, so changing the amount or
        // the flag never doubles it.
        KasaSil(app, "ortak_sermaye", o.Id);
        // Sermaye aracın alışını finanse eder: alış tarihinde bankaya girer.
        if (o.Bool("sermaye_kasaya") && o.Tam("ortak_id") != 0)
            KasaYaz(app, "ortak_sermaye", o.Id, "banka_1", o.Ondalik("sermaye_katkisi"), app.Bul("arac", aracId)?.MetinVeyaNull("alis_tarihi"),
                "Ortak sermayesi: " + app.GorunumAdi("cari", o.Tam("ortak_id")) + " · " + app.GorunumAdi("arac", aracId));
        // If the row moved to another car, that car is refreshed too, so its balances and
        // ownership no longer include this row.
        OrtakYenile(app, aracId);
        if (eski != null && eski.Tam("arac_id") != 0 && eski.Tam("arac_id") != aracId)
            OrtakYenile(app, eski.Tam("arac_id"));
    }

    /// <summary>Hesaplaşılmış, ödeme yapılmış ya da satılmış araca ait pay satırı silinmez; sermaye hareketi satırla gider.</summary>
    public static void OrtakSilOnce(Kayit o, Uygulama app)
    {
        // A paid amount within 0.009 of zero counts as unpaid.
        if (o.Metin("hesaplasma_durumu") == "hesaplasildi" || System.Math.Abs(o.Ondalik("odenen_tutar")) > 0.009m)
            throw new Hata("Hesaplaşılmış ortak payı silinemez: ortağa ödeme / tahsilat yapılmış.");
        if (KesinSatis(app, o.Tam("arac_id")) != null)
            throw new Hata("Satılmış aracın ortak payı silinemez: kâr / zarar payı bu satışa göre dağıtıldı.");
        KasaSil(app, "ortak_sermaye", o.Id);
    }

    /// <summary>
    /// Aracın pay satırlarını yeniden hesaplar: ortağın ödediği masraf, kesin satıştan kâr / zarar payı
    /// ((net kâr + sermaye maliyeti) × pay) ve bakiye (sermaye + masraf + kâr payı − ödenen). Aracın mülkiyeti
    /// pay satırı varken "ortak", kalmayınca "galeri" olur.
    /// </summary>
    public static void OrtakYenile(Uygulama app, long aracId)
    {
        if (aracId == 0) return;
        var arac = app.Bul("arac", aracId);
        if (arac == null) return;
        var satirlar = app.Db.Satirlar("SELECT * FROM `arac_ortak` WHERE `arac_id` = ? ORDER BY `id` ASC", aracId);
        var satis = KesinSatis(app, aracId);
        // Only a final sale distributes anything. Example: net profit 40000 + capital cost 5000 =
        // 45000, and a 25% share gives 11250.
        decimal dagitilan = satis == null ? 0m : satis.Ondalik("net_kar") + satis.Ondalik("sermaye_maliyeti");
        foreach (var o in satirlar)
        {
            // A row without a partner id has no partner-paid expenses.
            decimal masraf = o.Tam("ortak_id") == 0 ? 0m : app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`tutar`),0) FROM `arac_masraf` WHERE `arac_id` = ? AND `odeyen` = 'ortak' AND `odeyen_ortak_id` = ?",
                aracId, o.Tam("ortak_id"));
            decimal kar = satis == null ? 0m : Yuvarla(dagitilan * o.Ondalik("pay_yuzde") / 100m, 2);
            // Example: capital 200000 + expenses 3000 + profit 11250 − paid 0 = 214250.
            decimal bakiye = Yuvarla(o.Ondalik("sermaye_katkisi") + masraf + kar - o.Ondalik("odenen_tutar"), 2);
            string durum = o.Metin("hesaplasma_durumu");
            // Hesaplaşmadan sonra değişen bakiye (satış sonrası masraf, iptal) yeniden hesaplaşmaya açılır.
            if (durum == "hesaplasildi" && System.Math.Abs(bakiye) > 0.009m) durum = "acik";
            // A row with no status is treated as open.
            if (string.IsNullOrEmpty(durum)) durum = "acik";
            app.Db.Calistir(
                "UPDATE `arac_ortak` SET `odedigi_masraf` = ?, `kar_payi` = ?, `bakiye` = ?, `hesaplasma_durumu` = ? WHERE `id` = ?",
                (double)masraf, (double)kar, (double)bakiye, durum, o.Id);
        }
        string mulkiyet = arac.Metin("mulkiyet");
        // Consignment ownership is never overwritten. Ownership falls back to "galeri" only when
        // it was "ortak".
        string yeni = satirlar.Count > 0
            ? (mulkiyet == "konsinye" ? mulkiyet : "ortak")
            : (mulkiyet == "ortak" ? "galeri" : mulkiyet);
        if (yeni != mulkiyet)
            app.Kaydet("arac", new Kayit { ["mulkiyet"] = yeni }, aracId, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Pay satırının bakiyesini kasadan / bankadan öder (pozitif) ya da ortaktan tahsil eder (negatif),
    /// satırı "hesaplaşıldı" yapar; ödenen tutarı döner. Satırı sayfa seçer (ortağın açık satırı, satılmış araç).
    /// </summary>
    public static decimal OrtakHesaplas(Uygulama app, long satirId, string hesap, string tarih)
    {
        // A positive balance is paid out as a negative cash entry and a negative one is collected.
        // Example: 214250 → −214250 posted, paid +214250, balance 0.
        decimal tutar = 0m;
        app.Db.Islem(() =>
        {
            var o = app.Bul("arac_ortak", satirId);
            tutar = o.Ondalik("bakiye");
            KasaYaz(app, "ortak_odeme", satirId, hesap, -tutar, tarih, (tutar > 0m ? "Ortağa ödeme: " : "Ortaktan tahsilat: ")
                + app.GorunumAdi("cari", o.Tam("ortak_id")) + " · " + app.GorunumAdi("arac", o.Tam("arac_id")));
            app.Db.Calistir(
                "UPDATE `arac_ortak` SET `odenen_tutar` = ?, `bakiye` = 0, `hesaplasma_durumu` = 'hesaplasildi' WHERE `id` = ?",
                (double)(o.Ondalik("odenen_tutar") + tutar), satirId);
        });
        return tutar;
    }

    /// <summary>Oturumdaki kullanıcının ortak cari hesapları (cari.kullanici_hesabi).</summary>
    public static List<long> OrtakCariler(Uygulama app)
    {
        // Without a signed-in user the list is empty.
        long kullanici = app.Kimlik.Kullanici?.Id ?? 0;
        if (kullanici == 0) return new List<long>();
        return app.Db.Satirlar("SELECT `id` FROM `cari` WHERE `kullanici_hesabi` = ? ORDER BY `id` ASC", kullanici)
            .Select(c => c.Id).ToList();
    }

    /// <summary>
    /// Ortak rolü listelerde yalnız kendi araçlarını ve pay satırlarını görür: <paramref name="varlik"/> "cari" ise
    /// alan kendi cari hesaplarından biri, "arac" ise alan kendi payı olan araçlardan biri olmalı.
    /// Başka roller için koşul yok (null).
    /// </summary>
    public static Kosul OrtakKosul(Uygulama app, string alan, string varlik)
    {
        // Roles other than "ortak" get no filter.
        if (app.Kimlik.Rol != "ortak") return null;
        var cariler = OrtakCariler(app);
        IEnumerable<long> idler = cariler;
        if (varlik == "arac")
        {
            // The ids are numeric values, joined directly into the IN list.
            idler = cariler.Count == 0 ? new List<long>() : app.Db.Satirlar(
                "SELECT DISTINCT `arac_id` FROM `arac_ortak` WHERE `ortak_id` IN ("
                + string.Join(",", cariler) + ")")
                .Select(r => r.Tam("arac_id")).ToList();
        }
        var liste = idler.Select(i => i.ToString(Inv)).ToList();
        if (liste.Count == 0) liste.Add("0");   // hiçbir kayıt eşleşmesin
        return new Kosul { [alan] = liste };
    }
}
