// CY platformunun yerine geçen kısım (stand-in): kabuğun genel kayıt formu — şema alanları, varsayılanlar, ödeme kalemleri.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// Çoklu seçim (virgüllü kod listesi) için onay kutuları.
sealed class CokluSecimAlani : GirdiAlani
{
    readonly List<(string Kod, CheckBox Kutu)> kutular = new();

    public CokluSecimAlani(string etiket, Dictionary<string, string> secenekler, string deger, bool zorunlu)
        : base(etiket, zorunlu, null)
    {
        var secili = (deger ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var w = new WrapPanel();
        foreach (var (kod, ad) in secenekler)
        {
            var k = new CheckBox { Content = ad, IsChecked = secili.Contains(kod), Margin = new Thickness(0, 2, 12, 2) };
            kutular.Add((kod, k));
            w.Children.Add(k);
        }
        Yerlestir(w);
    }

    public string Deger => string.Join(",", kutular.Where(k => k.Kutu.IsChecked == true).Select(k => k.Kod));
}

/// Bir varlığın yeni/düzenleme formu. Kaydet: app.Kaydet (kalemlerle); hatalar alanların altında ve formun başında.
sealed class KayitFormu
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly Uygulama app;
    readonly string varlik;
    readonly long? id;
    readonly VarlikTanimi t;
    readonly Dictionary<string, (GirdiAlani Alan, Func<object> Oku)> alanlar = new();
    readonly Kayit gizli = new();
    readonly StackPanel hatalar = Ui.Dikey(6);
    readonly StackPanel kalemPaneli = Ui.Dikey(8);
    readonly List<Dictionary<string, (GirdiAlani Alan, Func<object> Oku)>> kalemSatirlari = new();

    public KayitFormu(Uygulama app, string varlik, long? id, object varsayilan)
    {
        this.app = app;
        this.varlik = varlik;
        this.id = id;
        t = app.Varlik(varlik);
        var deger = id is { } i ? app.Bul(varlik, i) ?? throw new Hata("Kayıt bulunamadı.") : app.YeniKayitVarsayilan(varlik, varsayilan);
        Icerik = Olustur(deger);
        // Girişi olmayan varsayılanlar (şemada olmayan ya da salt okunur alanlar) kayda ve kancalara gider.
        if (id == null)
            foreach (var kv in deger.Where(kv => !alanlar.ContainsKey(kv.Key) && kv.Key != "id")) gizli[kv.Key] = kv.Value;
    }

    public UIElement Icerik { get; }

    /// Alan türüne göre giriş denetimi ve okuyucusu.
    (GirdiAlani Alan, Func<object> Oku) Girdi(AlanTanimi a, object v)
    {
        string metin = Cevir.Bos(v) ? null : Cevir.Metin(v);
        decimal? sayi = Cevir.Bos(v) ? null : Cevir.Ondalik(v);
        switch (a.Tur)
        {
            case "uzun_metin":
            {
                var m = new MetinAlani(a.Etiket, metin, null, a.Zorunlu, null, true);
                return (m, () => Bos(m.Deger));
            }
            case "tam":
            {
                var m = Ui.Metin(a.Etiket, Cevir.Bos(v) ? null : Cevir.Tam(v).ToString(Inv), null, a.Zorunlu);
                return (m, () => decimal.TryParse(m.Deger, NumberStyles.Number, Cevir.TrSayi, out var d) ? (long)d : null);
            }
            case "ondalik":
            case "yuzde":
            {
                var s = Ui.Sayi(a.Etiket, sayi, 4, a.Tur == "yuzde" ? "%" : null, a.Zorunlu);
                s.SabitBasamak = false;
                return (s, () => s.Deger);
            }
            case "para":
            {
                var s = Ui.Para(a.Etiket, sayi, a.Zorunlu);
                return (s, () => s.Deger);
            }
            case "tarih":
            {
                var tarih = Alan.TarihCoz(metin);
                var s = Ui.Tarih(a.Etiket, tarih == null ? null : DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv), a.Zorunlu);
                return (s, () => s.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "bool":
            {
                var s = Ui.OnayKutusu(a.Etiket, Cevir.Bool(v));
                return (s, () => s.Deger ? 1L : 0L);
            }
            case "secim":
            {
                var s = Ui.Secim(a.Etiket, a.Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), metin, "—", a.Zorunlu);
                return (s, () => s.SeciliDeger);
            }
            case "coklu_secim":
            {
                var s = new CokluSecimAlani(a.Etiket, a.Secenekler, metin, a.Zorunlu);
                return (s, () => Bos(s.Deger));
            }
            case "iliski":
            {
                var ogeler = app.Listele(a.Hedef, null, null, 2000)
                    .Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(a.Hedef, r)));
                var s = Ui.AramaliSecim(a.Etiket, ogeler, Cevir.Bos(v) ? null : Cevir.Tam(v).ToString(Inv), "—");
                return (s, () => s.SeciliDeger is { } k ? long.Parse(k, Inv) : null);
            }
            default:
            {
                var m = Ui.Metin(a.Etiket, a.Ad == "parola" ? null : metin, null, a.Zorunlu && a.Ad != "parola");
                return (m, () => Bos(m.Deger));
            }
        }
    }

    static string Bos(string s) => string.IsNullOrEmpty(s) ? null : s;

    static bool Genis(AlanTanimi a) => a.Tur is "uzun_metin" or "coklu_secim";

    UIElement Olustur(Kayit deger)
    {
        var ogeler = new List<(UIElement, int)>();
        foreach (var a in t.Alanlar.Values.Where(a => !a.SaltOkunur && a.Tur != "numara"))
        {
            var g = Girdi(a, deger[a.Ad]);
            alanlar[a.Ad] = g;
            ogeler.Add((g.Alan, Genis(a) ? 12 : 4));
        }
        var kok = Ui.Dikey(16, hatalar, Ui.Kart(Ui.Form(ogeler.ToArray()), t.Tekil));
        if (t.Kalemler != null)
        {
            foreach (var k in id is { } i ? app.Kalemler(varlik, i) : new List<Kayit>()) KalemEkle(k);
            var ekle = Ui.Buton("Kalem ekle", "hayalet", "ekle", () => KalemEkle(new Kayit()));
            kok.Children.Add(Ui.Kart(Ui.Dikey(8, kalemPaneli, ekle), t.Kalemler.Baslik));
        }
        return kok;
    }

    void KalemEkle(Kayit k)
    {
        var satir = new Dictionary<string, (GirdiAlani, Func<object>)>();
        var ogeler = new List<(UIElement, int)>();
        foreach (var a in t.Kalemler.Alanlar.Values.Where(a => !a.SaltOkunur && a.Tur != "numara"))
        {
            var g = Girdi(a, k[a.Ad]);
            satir[a.Ad] = g;
            ogeler.Add((g.Alan, Genis(a) ? 12 : 3));
        }
        Border kap = null;
        var sil = Ui.Buton("Kalemi çıkar", "baglanti", "sil", () =>
        {
            kalemSatirlari.Remove(satir);
            kalemPaneli.Children.Remove(kap);
        });
        kap = new Border
        {
            BorderBrush = Ui.Renk("gri"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 6),
            Child = Ui.Dikey(4, Ui.Form(ogeler.ToArray()), sil),
        };
        kalemSatirlari.Add(satir);
        kalemPaneli.Children.Add(kap);
    }

    /// Formu kaydeder; başarıda id, hatada null (hatalar gösterilir).
    public long? Kaydet()
    {
        hatalar.Children.Clear();
        foreach (var g in alanlar.Values) g.Alan.HataGoster(null);
        var k = new Kayit(gizli);
        foreach (var (ad, g) in alanlar)
        {
            var v = g.Oku();
            if (ad == "parola" && v == null) continue;   // boş parola: değişmez
            k[ad] = v;
        }
        List<Kayit> kalemler = t.Kalemler == null ? null
            : kalemSatirlari.Select(s => new Kayit(s.ToDictionary(kv => kv.Key, kv => kv.Value.Oku()))).ToList();
        try
        {
            return app.Kaydet(varlik, k, id, kalemler);
        }
        catch (DogrulamaHatasi h)
        {
            foreach (var (alan, mesaj) in h.Hatalar)
                if (alanlar.TryGetValue(alan, out var g)) g.Alan.HataGoster(mesaj);
            hatalar.Children.Add(Ui.Uyari(h.Message, "hata"));
        }
        catch (Hata h)
        {
            hatalar.Children.Add(Ui.Uyari(h.Message, "hata"));
        }
        return null;
    }
}
