// CY platformunun yerine geçen kısım (stand-in): kabuğun ekranları — pano, sayfa/rapor, varlık listesi, kayıt görünümü.
// Ana pencere (Kabuk) ve ekran görüntüleri (Kabuk.Ekranlar) aynı çizimleri kullanır.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// Çizilmiş bir ekran: başlık, alt başlık, içerik, başlık çubuğundaki eylemler. Form: açıkken duyurularla yeniden çizilmez.
sealed record Gorunum(string Baslik, string AltBaslik, UIElement Icerik, IReadOnlyList<UIElement> Aksiyonlar, bool Form = false);

sealed class Gorunumler
{
    readonly Uygulama app;
    Davranis D => app.Davranis;

    public Gorunumler(Uygulama app) => this.app = app;

    /// Sayfa/rapor/DetayEk/PanoOzel dönüşünü öğeye çevirir.
    static UIElement Oge(object o) => o switch
    {
        null => null,
        UIElement e => e,
        _ => Ui.Yazi(Convert.ToString(o, CultureInfo.CurrentCulture), sarili: true),
    };

    // ---- pano ----

    public Gorunum Pano()
    {
        var kok = Ui.Dikey(16, Ui.Ipucu("Hoş geldiniz, " + app.Kimlik.Kullanici?.Metin("ad") + "."));
        foreach (var (_, fn) in D.PanoOzeller.OrderBy(p => p.Sira))
        {
            var o = Oge(fn(app));
            if (o != null) kok.Children.Add(Ui.Kart(o));
        }
        return new Gorunum("Pano", app.Ayar("firma_adi"), kok, Array.Empty<UIElement>());
    }

    // ---- sayfa ve rapor ----

    public Gorunum Sayfa(string ad, SayfaBaglami b)
    {
        string baslik;
        Func<Uygulama, SayfaBaglami, object> fn;
        if (D.Sayfalar.TryGetValue(ad, out fn)) baslik = app.Sema.Sayfalar.GetValueOrDefault(ad) ?? ad;
        else if (D.Raporlar.TryGetValue(ad, out fn)) baslik = app.Sema.Raporlar.GetValueOrDefault(ad) ?? ad;
        else throw new Hata("Sayfa bulunamadı: " + ad);
        var o = fn(app, b);
        if (o is SayfaIcerigi s) return new Gorunum(baslik, s.AltBaslik, s.Icerik, s.Aksiyonlar);
        return new Gorunum(baslik, null, Oge(o), Array.Empty<UIElement>());
    }

    // ---- liste ----

    /// Listedeki sütunlar: şemada "liste" işaretli alanlar (yoksa ilk beşi) ve sanal alanlar.
    List<(string Ad, string Etiket, bool Sayi)> Sutunlar(VarlikTanimi t)
    {
        var alanlar = t.Alanlar.Values.Where(a => a.Liste).ToList();
        if (alanlar.Count == 0) alanlar = t.Alanlar.Values.Where(a => a.Ad != "parola").Take(5).ToList();
        var s = alanlar.Select(a => (a.Ad, a.Etiket, a.Sayisal || a.Tur == "tam")).ToList();
        foreach (var ad in D.Sanallar.GetValueOrDefault(t.Ad)?.Keys ?? Enumerable.Empty<string>())
            if (s.All(x => x.Ad != ad)) s.Add((ad, Etiket(t, ad), true));
        return s;
    }

    static string Etiket(VarlikTanimi t, string alan)
    {
        if (t.Alanlar.TryGetValue(alan, out var a)) return a.Etiket;
        var m = alan.Replace('_', ' ');
        return m.Length == 0 ? m : char.ToUpper(m[0], CultureInfo.GetCultureInfo("tr-TR")) + m[1..];
    }

    /// Alan değerinin gösterimi: seçim etiketi, ilişkinin görünen adı, para, tarih, evet/hayır.
    internal string Deger(VarlikTanimi t, AlanTanimi a, object v)
    {
        if (Cevir.Bos(v)) return "—";
        if (a == null) return v is decimal or double ? Tr.SayiKisa(v) : Cevir.Metin(v);
        return a.Tur switch
        {
            "para" => Tr.ParaBicim(v, "₺"),
            "ondalik" => Tr.SayiKisa(v),
            "yuzde" => "%" + Tr.SayiKisa(v),
            "tam" => Cevir.Tam(v).ToString(CultureInfo.InvariantCulture),
            "tarih" => Tr.TarihBicim(v),
            "bool" => Cevir.Bool(v) ? "Evet" : "Hayır",
            "iliski" => app.GorunumAdi(a.Hedef, Cevir.Tam(v)),
            _ => app.Goster(t.Ad, a.Ad, v),
        };
    }

    public Gorunum Liste(string varlik, Kosul kosul)
    {
        var t = app.Varlik(varlik);
        if (!app.Kimlik.Izin(varlik, "oku")) throw new Hata(t.Baslik + " için okuma yetkiniz yok.");
        var satirlar = app.ListeGorunumu(varlik, kosul, null, 500);
        var sutunlar = Sutunlar(t);
        var tablo = Ui.Tablo(sutunlar.Select(s => new TabloSutunu(s.Etiket, s.Sayi)),
            satirlar.Select(r => sutunlar.Select(s => (object)Deger(t, t.Alanlar.GetValueOrDefault(s.Ad), r[s.Ad]))),
            satirAc: i => Gezgin.Ac(varlik, satirlar[i].Id),
            satirRengi: i => satirlar[i]["_renk"] as string, kaydir: true);
        var aksiyon = new List<UIElement>();
        if (app.Kimlik.Izin(varlik, "yaz"))
            aksiyon.Add(Ui.Buton("Yeni " + t.Tekil.ToLower(CultureInfo.GetCultureInfo("tr-TR")), "ana", "ekle", () => Gezgin.YeniKayit(varlik)));
        string alt = satirlar.Count + " kayıt" + (kosul is { Count: > 0 } ? " (süzülmüş)" : string.Empty);
        return new Gorunum(t.Baslik, alt, Ui.Kart(tablo), aksiyon);
    }

    // ---- kayıt görünümü ----

    public Gorunum Kayit(string varlik, long id)
    {
        var t = app.Varlik(varlik);
        var k = app.Kimlik.Izin(varlik, "oku")
            ? app.ListeGorunumu(varlik, new Kosul { ["id"] = id }, null, 1).FirstOrDefault()
            : null;
        if (k == null)
            return new Gorunum(t.Tekil, null, Ui.Kart(Ui.Bos("Kayıt bulunamadı ya da görme yetkiniz yok.", "uyari")), Array.Empty<UIElement>());

        var alanlar = t.Alanlar.Values.Where(a => a.Ad != "parola")
            .Select(a => (a.Etiket, (object)Deger(t, a, k[a.Ad]))).ToList();
        foreach (var ad in D.Sanallar.GetValueOrDefault(varlik)?.Keys ?? Enumerable.Empty<string>())
            if (!t.Alanlar.ContainsKey(ad)) alanlar.Add((Etiket(t, ad), Deger(t, null, k[ad])));
        int yari = (alanlar.Count + 1) / 2;
        var kok = Ui.Dikey(16, Ui.Kart(Ui.Izgara(new UIElement[]
        {
            Ui.TanimListesi(alanlar.Take(yari).ToArray()), Ui.TanimListesi(alanlar.Skip(yari).ToArray()),
        }, 2, 24), t.Tekil));

        if (t.Kalemler != null)
        {
            var ka = t.Kalemler.Alanlar.Values.ToList();
            var kalemler = app.Kalemler(varlik, id);
            kok.Children.Add(Ui.Kart(Ui.Tablo(ka.Select(a => new TabloSutunu(a.Etiket, a.Sayisal)),
                kalemler.Select(r => ka.Select(a => (object)Deger(t, a, r[a.Ad]))), bosMetin: "Kalem yok."), t.Kalemler.Baslik));
        }

        foreach (var fn in D.DetayEkleri.GetValueOrDefault(varlik) ?? new())
        {
            var o = Oge(fn(k, app));
            if (o != null) kok.Children.Add(Ui.Kart(o));
        }

        var aksiyon = new List<UIElement>();
        foreach (var b in app.Sema.Belgeler.Values.Where(b => b.Varlik == varlik && D.BelgeYazanlar.ContainsKey(b.Ad)))
        {
            if (D.BelgeKosullari.TryGetValue(b.Ad, out var kosul) && !kosul(k, app)) continue;
            var belge = b.Ad;
            aksiyon.Add(Ui.Buton(b.Baslik, "hayalet", "yazdir", () =>
            {
                string yol = null;
                if (KayitIslemleri.Dene(app, () => yol = BelgeServisi.Belge(app, belge, app.Bul(varlik, id)))) Ileti.Baglanti(yol);
            }));
        }
        if (app.Kimlik.Izin(varlik, "yaz"))
        {
            aksiyon.Add(Ui.Buton("Düzenle", "ikincil", "duzenle", () => Gezgin.FormEylemi?.Invoke(varlik, id, null)));
            aksiyon.Add(Ui.Buton("Sil", "tehlike", "sil", () =>
            {
                if (MessageBox.Show(app.GorunumAdi(varlik, id) + " silinsin mi?", "Sil", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                if (!KayitIslemleri.Dene(app, () => app.Sil(varlik, id))) return;
                app.Bildir("basari", t.Tekil + " silindi.");
                Gezgin.Liste(varlik);
            }));
        }
        return new Gorunum(app.GorunumAdi(varlik, k), t.Tekil, kok, aksiyon);
    }
}
